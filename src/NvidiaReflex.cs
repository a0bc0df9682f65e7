using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using BepInEx.Configuration;

namespace ResponsiveInput
{
    /// <summary>
    /// NVIDIA Reflex low latency mode. Instead of letting the game's frames queue up several
    /// ahead of your graphics card, the driver holds each one back so it is only produced just
    /// before the card can take it, which is what cuts the delay. The twin of AmdAntiLag, which
    /// does the same on AMD's driver.
    /// </summary>
    internal static class NvidiaReflex
    {
        private const int NvidiaVendorId = 0x10DE;
        /// <summary>
        /// GetModuleHandle only finds a module already loaded into the process; it never loads one.
        /// </summary>
        private const string DriverModule = "nvapi64.dll";
        private const string QueryEntryPoint = "nvapi_QueryInterface";

        // NVAPI exports only its query function; every other function is found by these ids.
        private const uint InitializeId = 0x0150E828;
        private const uint SetSleepModeId = 0xAC1CA9E0;
        private const uint SleepId = 0x852CD1D2;

        /// <summary>
        /// Byte layout of NV_SET_SLEEP_MODE_PARAMS version 1. The version word carries the size in
        /// its low half and the version above it, so the driver knows which layout it was given.
        /// The boost byte at 5 stays zero: it only holds the card's clocks up, at a cost in power.
        /// Bytes 6 and 7 are padding and the rest is reserved, all zero.
        /// </summary>
        private const int ParamsSize = 44;
        private const int ParamsVersion = 1;
        private const int VersionShift = 16;
        private const int VersionWord = ParamsSize | (ParamsVersion << VersionShift);
        private const int VersionOffset = 0;
        private const int LowLatencyOffset = 4;
        private const int IntervalOffset = 8;

        private const byte LowLatencyOn = 1;
        private const byte LowLatencyOff = 0;

        // A minimum frame interval of 0 means no cap.
        private const int NoInterval = 0;

        // Slot of GetDevice in ID3D11Resource's table of methods, after IUnknown's three.
        private const int GetDeviceSlot = 3;

        // The smallest texture; it is only made to reach the device.
        private const int TextureSize = 1;

        private const int Succeeded = 0;

        // No frame handled yet.
        private const int NoFrame = -1;

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr GetModuleHandle(string name);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr QueryInterface(uint id);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Initialize();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SetSleepMode(IntPtr device, IntPtr parameters);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Sleep(IntPtr device);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void GetDevice(IntPtr self, out IntPtr device);

        private static ConfigEntry<bool> enabled;
        private static IntPtr device = IntPtr.Zero;
        private static string unavailable;
        private static SetSleepMode setSleepMode;
        private static Sleep sleep;
        private static bool started;
        private static bool applied;
        private static int appliedInterval;
        private static int lastFrame = NoFrame;

        internal static readonly DriverWait Wait = new DriverWait();

        internal static bool Working
        {
            get { return applied; }
        }

        internal static void BindSettings(ConfigFile config)
        {
            enabled = config.Bind(ResponsiveInputPlugin.Section, "NvidiaReflex", false,
                "Turns on NVIDIA Reflex: it keeps the game from running ahead of your graphics card so "
                + "what you press shows up as soon as possible. Needs an NVIDIA graphics card (GeForce GTX "
                + "900 series or newer) and DirectX 11, the game's default. On anything else it turns "
                + "itself off.");

            // A machine failing these is marked unavailable before any attempt. It is logged only
            // if the setting asks for Reflex.
            unavailable = UnsupportedReason();
            if (unavailable != null && enabled.Value)
            {
                ResponsiveInputPlugin.Log.LogInfo("NVIDIA Reflex is off: " + unavailable + ".");
            }
        }

        internal static void GameChanged()
        {
            // Keeps any reason already recorded. Once a reason is recorded Sync no longer runs, so
            // Reflex already applied is switched off in the driver here.
            if (unavailable == null && applied)
            {
                Send(false, NoInterval);
                TurnOff("the game has changed");
            }
            else if (unavailable == null)
            {
                unavailable = "the game has changed";
            }
        }

        /// <summary>
        /// Everything this can check without talking to the driver, so a machine that could never
        /// run it is recorded up front rather than after a failed attempt.
        /// </summary>
        private static string UnsupportedReason()
        {
            if (UnityEngine.Application.platform != UnityEngine.RuntimePlatform.WindowsPlayer)
            {
                return "Windows only";
            }

            if (UnityEngine.SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Direct3D11)
            {
                return "needs DirectX 11";
            }

            if (UnityEngine.SystemInfo.graphicsDeviceVendorID != NvidiaVendorId)
            {
                return "needs an NVIDIA graphics card";
            }

            return null;
        }

        internal static void Sync()
        {
            if (unavailable != null)
            {
                return;
            }

            // AllOff switches it off without touching the setting.
            bool wanted = enabled.Value && !Monitor.AllOff;
            int interval = wanted ? DriverCap.IntervalMicroseconds : NoInterval;
            // Sync runs every frame, so the driver is only called when the wanted state or
            // interval changes.
            if (wanted == applied && interval == appliedInterval)
            {
                return;
            }

            // Never started and not wanted: no need to start the driver just to switch it off.
            if (!wanted && !applied)
            {
                return;
            }

            try
            {
                if (!started && !Start())
                {
                    return;
                }

                if (!Send(wanted, interval))
                {
                    TurnOff("not supported by this graphics card or driver");
                    return;
                }

                // Recorded only after the driver accepts, so Working reflects the driver's state.
                applied = wanted;
                appliedInterval = interval;
                ResponsiveInputPlugin.Log.LogInfo(applied
                    ? "NVIDIA Reflex is on: the driver accepted it."
                    : "NVIDIA Reflex is off.");
            }
            catch (Exception error)
            {
                // Any interop failure switches it off for the rest of the run.
                TurnOff("it failed: " + error.Message);
            }
        }

        internal static string Status
        {
            get
            {
                if (unavailable != null)
                {
                    return "off - " + unavailable;
                }

                return applied
                    ? "on  - driver accepted it, waited " + Wait.Describe()
                    : "off";
            }
        }

        /// <summary>
        /// Lets the driver pace the frame at the moment the game reads input, once per frame,
        /// and records how long it waited.
        /// </summary>
        internal static void BeforeInput()
        {
            // Once per frame, even if the input method runs more than once in it. applied is only
            // ever set after Start found sleep.
            if (!applied || UnityEngine.Time.frameCount == lastFrame)
            {
                return;
            }

            lastFrame = UnityEngine.Time.frameCount;
            long before = Stopwatch.GetTimestamp();
            sleep(device);
            // Time spent inside the call, in Stopwatch ticks, is the wait the driver added.
            Wait.Add(Stopwatch.GetTimestamp() - before);
        }

        private static bool Start()
        {
            // Set before any check, so a failed start is never retried.
            started = true;
            IntPtr module = GetModuleHandle(DriverModule);
            IntPtr query = module != IntPtr.Zero ? GetProcAddress(module, QueryEntryPoint) : IntPtr.Zero;
            if (query == IntPtr.Zero)
            {
                TurnOff("NVIDIA driver not found");
                return false;
            }

            // A driver without one of these gives a null pointer for it.
            QueryInterface lookup = Marshal.GetDelegateForFunctionPointer<QueryInterface>(query);
            IntPtr initialize = lookup(InitializeId);
            IntPtr setMode = lookup(SetSleepModeId);
            IntPtr sleepCall = lookup(SleepId);
            if (initialize == IntPtr.Zero || setMode == IntPtr.Zero || sleepCall == IntPtr.Zero)
            {
                TurnOff("NVIDIA driver too old");
                return false;
            }

            if (Marshal.GetDelegateForFunctionPointer<Initialize>(initialize)() != Succeeded)
            {
                TurnOff("NVIDIA driver refused to start");
                return false;
            }

            // Reflex works on the game's own Direct3D 11 device. Unity doesn't hand that out, but
            // every texture lives on it: a texture's native pointer is an ID3D11Resource, whose
            // GetDevice gives the device.
            UnityEngine.Texture2D texture = new UnityEngine.Texture2D(TextureSize, TextureSize);
            IntPtr resource = texture.GetNativeTexturePtr();
            if (resource != IntPtr.Zero)
            {
                Marshal.GetDelegateForFunctionPointer<GetDevice>(VirtualMethod(resource, GetDeviceSlot))(
                    resource, out device);
            }

            // GetDevice adds a reference of its own to the device, so the device outlives the
            // texture. That reference is kept for the run, as the game keeps its device.
            UnityEngine.Object.Destroy(texture);
            if (device == IntPtr.Zero)
            {
                TurnOff("the game's DirectX 11 device was not found");
                return false;
            }

            // Read once and kept for every frame.
            setSleepMode = Marshal.GetDelegateForFunctionPointer<SetSleepMode>(setMode);
            sleep = Marshal.GetDelegateForFunctionPointer<Sleep>(sleepCall);
            return true;
        }

        private static bool Send(bool lowLatency, int interval)
        {
            IntPtr parameters = Marshal.AllocHGlobal(ParamsSize);
            try
            {
                // AllocHGlobal does not clear memory, so every byte is zeroed first. Padding,
                // boost and the reserved bytes then read as zero.
                for (int offset = 0; offset < ParamsSize; offset++)
                {
                    Marshal.WriteByte(parameters, offset, 0);
                }

                Marshal.WriteInt32(parameters, VersionOffset, VersionWord);
                Marshal.WriteByte(parameters, LowLatencyOffset, lowLatency ? LowLatencyOn : LowLatencyOff);
                Marshal.WriteInt32(parameters, IntervalOffset, interval);
                return setSleepMode(device, parameters) == Succeeded;
            }
            finally
            {
                // The driver reads the block during the call, so it lives only for the call.
                Marshal.FreeHGlobal(parameters);
            }
        }

        private static IntPtr VirtualMethod(IntPtr instance, int slot)
        {
            // The first word of the object points to its method table. slot times pointer size
            // reaches that entry.
            return Marshal.ReadIntPtr(Marshal.ReadIntPtr(instance), slot * IntPtr.Size);
        }

        private static void TurnOff(string reason)
        {
            // Final for the run: with unavailable set, Sync returns early and never tries again,
            // and with applied cleared BeforeInput no longer calls the driver.
            unavailable = reason;
            applied = false;
            ResponsiveInputPlugin.Log.LogWarning("NVIDIA Reflex is off: " + reason + ".");
        }
    }
}

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using BepInEx.Configuration;

namespace ResponsiveInput
{
    /// <summary>
    /// AMD Radeon Anti-Lag 2, AMD's answer to NVIDIA Reflex. The driver paces the game much
    /// like Reflex does: instead of letting its frames queue up several ahead of your
    /// graphics card, it holds them back so each frame is only produced just before it's shown,
    /// which is what cuts the delay. Available on AMD's own driver (AMD Software 24.6.1 and
    /// later) on Radeon RX 5000 and newer.
    /// </summary>
    internal static class AmdAntiLag
    {
        private const int AmdVendorId = 0x1002;
        /// <summary>
        /// GetModuleHandle only finds a module already loaded into the process; it never loads one.
        /// </summary>
        private const string DriverModule = "amdxx64.dll";
        private const string CreateEntryPoint = "AmdDxExtCreate11";

        // The interface id passed to the driver to ask for Anti-Lag 2.
        private const ulong AntiLagRequest = 13778779262078472358UL;

        // Passed to the driver along with its length.
        private const string ControlString = "delag_next_osd_supported_in_dxxp = 1";

        /// <summary>
        /// Byte layout of the block UpdateState takes. The pointer at 16 fills eight bytes in a
        /// 64-bit process and ends where the length at 24 begins. Bytes 12 to 15 stay zero.
        /// </summary>
        private const int DataSize = 32;
        private const int DataVersion = 1;
        private const int SizeOffset = 0;
        private const int VersionOffset = 4;
        private const int ModeOffset = 8;
        private const int ControlOffset = 16;
        private const int ControlLengthOffset = 24;
        private const int MaxFpsOffset = 28;

        // The modes the driver takes.
        private const int ModeEnabled = 1;
        private const int ModeDisabled = 2;

        private const int NoFrameCap = 0;

        // Slots of Release and UpdateState in the interface's table of methods.
        private const int ReleaseSlot = 1;
        private const int UpdateSlot = 3;

        private const int Succeeded = 0;
        private const int NothingChanged = 1;

        // No frame handled yet.
        private const int NoFrame = -1;

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr GetModuleHandle(string name);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Create(IntPtr device, IntPtr antiLag);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate uint Release(IntPtr self);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int UpdateState(IntPtr self, IntPtr data);

        private static ConfigEntry<bool> enabled;
        private static IntPtr antiLag = IntPtr.Zero;
        private static string unavailable;
        private static UpdateState update;
        private static bool started;
        private static bool applied;
        private static int appliedCap;
        private static int lastFrame = NoFrame;

        internal static readonly DriverWait Wait = new DriverWait();

        internal static bool Working
        {
            get { return applied; }
        }

        internal static void BindSettings(ConfigFile config)
        {
            enabled = config.Bind(ResponsiveInputPlugin.Section, "AmdAntiLag2", false,
                "Turns on AMD Radeon Anti-Lag 2, AMD's version of NVIDIA Reflex: it keeps the game from "
                + "running ahead of your graphics card so what you press shows up as soon as possible. "
                + "Needs a Radeon RX 5000 series or newer, AMD Software 24.6.1 or newer, and DirectX 11, "
                + "the game's default. On anything else it turns itself off.");

            // A machine failing these is marked unavailable before any attempt. It is logged only
            // if the setting asks for Anti-Lag 2.
            unavailable = UnsupportedReason();
            if (unavailable != null && enabled.Value)
            {
                ResponsiveInputPlugin.Log.LogInfo("AMD Anti-Lag 2 is off: " + unavailable + ".");
            }
        }

        internal static void GameChanged()
        {
            // Keeps any reason already recorded. Once a reason is recorded Sync no longer runs, so
            // Anti-Lag 2 already applied is switched off in the driver and released here.
            if (unavailable == null && applied)
            {
                Send(ModeDisabled, NoFrameCap);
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

            if (UnityEngine.SystemInfo.graphicsDeviceVendorID != AmdVendorId)
            {
                return "needs an AMD graphics card";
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
            int cap = wanted ? DriverCap.Fps : NoFrameCap;
            // Sync runs every frame, so the driver is only called when the wanted state or cap
            // changes.
            if (wanted == applied && cap == appliedCap)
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

                if (!Send(wanted ? ModeEnabled : ModeDisabled, cap))
                {
                    TurnOff("not supported by this graphics card or driver");
                    return;
                }

                // Recorded only after the driver accepts, so Working reflects the driver's state.
                applied = wanted;
                appliedCap = cap;
                ResponsiveInputPlugin.Log.LogInfo(applied
                    ? "AMD Anti-Lag 2 is on: the driver accepted it."
                    : "AMD Anti-Lag 2 is off.");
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
            // Once per frame, even if the input method runs more than once in it. A null data
            // block is the per-frame pacing call.
            if (!applied || update == null || UnityEngine.Time.frameCount == lastFrame)
            {
                return;
            }

            lastFrame = UnityEngine.Time.frameCount;
            long before = Stopwatch.GetTimestamp();
            update(antiLag, IntPtr.Zero);
            // Time spent inside the call, in Stopwatch ticks, is the wait the driver added.
            Wait.Add(Stopwatch.GetTimestamp() - before);
        }

        private static bool Start()
        {
            // Set before any check, so a failed start is never retried.
            started = true;
            IntPtr module = GetModuleHandle(DriverModule);
            IntPtr create = module != IntPtr.Zero ? GetProcAddress(module, CreateEntryPoint) : IntPtr.Zero;
            if (create == IntPtr.Zero)
            {
                TurnOff("AMD driver not found");
                return false;
            }

            // The interface id goes in first; the create entry point overwrites it with the
            // interface it returns. A null or unchanged value means the driver gave none.
            IntPtr iid = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                Marshal.WriteInt64(iid, unchecked((long)AntiLagRequest));
                Create startup = Marshal.GetDelegateForFunctionPointer<Create>(create);
                int result = startup(IntPtr.Zero, iid);
                IntPtr instance = Marshal.ReadIntPtr(iid);
                if (result != Succeeded || instance == IntPtr.Zero
                    || instance == unchecked((IntPtr)(long)AntiLagRequest))
                {
                    TurnOff("AMD driver too old or graphics card not supported");
                    return false;
                }

                antiLag = instance;
            }
            finally
            {
                Marshal.FreeHGlobal(iid);
            }

            // Read from the method table once and kept for every frame.
            update = Marshal.GetDelegateForFunctionPointer<UpdateState>(VirtualMethod(antiLag, UpdateSlot));
            return true;
        }

        /// <summary>
        /// UpdateState returns the driver's own status code; 0 and 1 both mean it accepted
        /// the change (1 is just that it made none), anything else is a refusal.
        /// </summary>
        private static bool Send(int mode, int cap)
        {
            IntPtr control = Marshal.StringToHGlobalAnsi(ControlString);
            IntPtr data = Marshal.AllocHGlobal(DataSize);
            try
            {
                // AllocHGlobal does not clear memory, so every byte is zeroed first. Padding and
                // unused fields then read as zero.
                for (int offset = 0; offset < DataSize; offset++)
                {
                    Marshal.WriteByte(data, offset, 0);
                }

                Marshal.WriteInt32(data, SizeOffset, DataSize);
                Marshal.WriteInt32(data, VersionOffset, DataVersion);
                Marshal.WriteInt32(data, ModeOffset, mode);
                Marshal.WriteIntPtr(data, ControlOffset, control);
                // Length in characters, which for this ANSI text equals bytes, without the
                // terminator.
                Marshal.WriteInt32(data, ControlLengthOffset, ControlString.Length);
                Marshal.WriteInt32(data, MaxFpsOffset, cap);

                int result = update(antiLag, data);
                return result == Succeeded || result == NothingChanged;
            }
            finally
            {
                Marshal.FreeHGlobal(data);
                // Both blocks live only for the duration of the call.
                Marshal.FreeHGlobal(control);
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
            // Final for the run: with unavailable set, Sync returns early and never tries again.
            unavailable = reason;
            applied = false;
            if (antiLag != IntPtr.Zero)
            {
                // Release runs once, before the pointer is cleared. Clearing update stops
                // BeforeInput calling into the released object.
                Marshal.GetDelegateForFunctionPointer<Release>(VirtualMethod(antiLag, ReleaseSlot))(antiLag);
                antiLag = IntPtr.Zero;
                update = null;
            }

            ResponsiveInputPlugin.Log.LogWarning("AMD Anti-Lag 2 is off: " + reason + ".");
        }
    }
}

/*
 * Keeps the Windows display topology (PC-only, duplicate, extend or second-screen-only) in line
 * with a configured mode, and turns monitors off and on by a time schedule. Initialize registers a
 * native callback for console display state changes, reads the mode from the app states, applies
 * it, and starts a 30-second check timer that re-applies the mode when the live topology drifts.
 * TrySetProjectionMode changes the mode at runtime and hands it to that same timer.
 * SetAutoPowerSchedule starts a one-minute timer that blanks displays after the off time once
 * input has been idle for five minutes, and wakes them at the on time. Both timers are one-shot
 * and are restarted at the end of their handlers, and _displayOn is shared between the OS
 * callback, those handlers and the on/off helpers.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using Microsoft.Extensions.Logging;
using ValviNex.Models;

namespace ValviNex.Services
{
    public class DisplayService : IDisposable
    {
        private readonly AppStaticsService _appStaticsService;
        private readonly ILogger<DisplayService> _logger;
        /// <summary>
        /// One-shot 30-second timer that drives OnDisplayModeCheckTick. It is created lazily by
        /// StartDisplayModeTimers and only when a non-default mode is set.
        /// </summary>
        private System.Timers.Timer _displayModeCheckTimer;
        /// <summary>
        /// One-shot one-minute timer that drives OnPowerManagementTick. It is created on the first
        /// SetAutoPowerSchedule call.
        /// </summary>
        private System.Timers.Timer _powerManagementTimer;
        /// <summary>
        /// Mode that drift checks enforce. It is either lower-cased from config (e.g. "pconly") or
        /// camel-cased from TrySetProjectionMode (e.g. "pcOnly"), and consumers lower-case it
        /// before matching. "default" or blank means no enforcement.
        /// </summary>
        private string _displayMode;
        /// <summary>
        /// Both schedule times are null when no schedule is active. They are cleared together by
        /// EnsureDisplayOn and when the on time is reached.
        /// </summary>
        private DateTime? _scheduledOffTime;
        private DateTime? _scheduledOnTime;

        // OS power state notification
        private IntPtr _powerNotificationHandle;
        /// <summary>
        /// Holds the delegate passed to native code so the garbage collector cannot collect it
        /// while Windows still holds the function pointer.
        /// </summary>
        private DeviceNotifyCallbackRoutine _powerSettingCallback;

        private static Guid GUID_CONSOLE_DISPLAY_STATE =
            new Guid("6fe69556-704a-47a0-8f24-c28d936fda47");

        // SetDisplayConfig topology flags (Windows Vista+).
        private const uint SDC_TOPOLOGY_INTERNAL = 0x00000001; // PC-only
        private const uint SDC_TOPOLOGY_CLONE = 0x00000002;    // Duplicate
        private const uint SDC_TOPOLOGY_EXTEND = 0x00000004;   // Extend
        private const uint SDC_TOPOLOGY_EXTERNAL = 0x00000008; // Second-screen only
        private const uint SDC_APPLY = 0x00000080;
        private const uint SDC_SAVE_TO_DATABASE = 0x00000200;
        private const uint SDC_ALLOW_CHANGES = 0x00000400;
        /// <summary>
        /// Query flag under which QueryDisplayConfig reports the active topology identifier that
        /// the DISPLAYCONFIG_TOPOLOGY_* constants below are compared against.
        /// </summary>
        private const uint QDC_DATABASE_CURRENT = 0x00000004;
        private const uint DISPLAYCONFIG_TOPOLOGY_INTERNAL = 0x00000001;
        private const uint DISPLAYCONFIG_TOPOLOGY_CLONE = 0x00000002;
        private const uint DISPLAYCONFIG_TOPOLOGY_EXTEND = 0x00000004;
        private const uint DISPLAYCONFIG_TOPOLOGY_EXTERNAL = 0x00000008;

        [DllImport("user32.dll", EntryPoint = "RegisterPowerSettingNotification", SetLastError = true)]
        private static extern IntPtr RegisterPowerSettingNotification(
            ref DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS hRecipient,
            ref Guid PowerSettingGuid,
            uint Flags);

        [DllImport("user32.dll", EntryPoint = "UnregisterPowerSettingNotification", SetLastError = true)]
        private static extern bool UnregisterPowerSettingNotification(IntPtr Handle);
        [DllImport("user32.dll", EntryPoint = "SetDisplayConfig")]
        private static extern int SetDisplayConfig(
            uint numPathArrayElements,
            IntPtr pathArray,
            uint numModeInfoArrayElements,
            IntPtr modeInfoArray,
            uint flags);

        [DllImport("user32.dll", EntryPoint = "QueryDisplayConfig")]
        private static extern int QueryDisplayConfig(
            uint flags,
            ref uint numPathArrayElements,
            IntPtr pathArray,
            ref uint numModeInfoArrayElements,
            IntPtr modeInfoArray,
            out uint currentTopologyId);

        [DllImport("user32.dll", EntryPoint = "GetDisplayConfigBufferSizes")]
        private static extern int GetDisplayConfigBufferSizes(
            uint flags,
            out uint numPathArrayElements,
            out uint numModeInfoArrayElements);
        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "mouse_event")]
        private static extern void mouse_event(uint dwFlags, int dx, int dy, uint dwData, IntPtr dwExtraInfo);
        [DllImport("user32.dll", EntryPoint = "GetLastInputInfo")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
        [DllImport("kernel32.dll", EntryPoint = "GetTickCount")]
        private static extern uint GetTickCount();

        /// <summary>
        /// Broadcasting WM_SYSCOMMAND with SC_MONITORPOWER asks the system to change monitor power:
        /// 2 switches it off, and -1 switches it on.
        /// </summary>
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);
        private const uint WM_SYSCOMMAND = 0x0112;
        private const int SC_MONITORPOWER = 0xF170;
        private const int MONITOR_OFF = 2;
        private const int MONITOR_ON = -1;
        private const uint GracePeriodMs = 300000; // 5 minutes
        private const uint DEVICE_NOTIFY_CALLBACK = 0x00000002;
        private const uint PBT_POWERSETTINGCHANGE = 0x8013;
        private const uint MOUSEEVENTF_MOVE = 0x0001;
        /// <summary>
        /// Per-element byte sizes used to size the unmanaged buffers that QueryDisplayConfig fills
        /// with path and mode records.
        /// </summary>
        private const int DISPLAYCONFIG_PATH_INFO_SIZE = 72;
        private const int DISPLAYCONFIG_MODE_INFO_SIZE = 64;

        /// <summary>
        /// Assumed true at start. It is updated both by OS notifications and by
        /// TurnOffDisplay/TurnOnDisplay, and the power tick uses it to avoid repeating an off or on
        /// request.
        /// </summary>
        private bool _displayOn = true;

        private delegate uint DeviceNotifyCallbackRoutine(IntPtr Context, uint Type, IntPtr Setting);

        [StructLayout(LayoutKind.Sequential)]
        private struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
        {
            /// <summary>
            /// Sequential layout matters here: native code reads the callback pointer and then the
            /// context from this struct.
            /// </summary>
            public DeviceNotifyCallbackRoutine Callback;
            public IntPtr Context;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            /// <summary>
            /// cbSize must be set to the struct size before calling GetLastInputInfo. dwTime
            /// receives the tick count of the last input event.
            /// </summary>
            public uint cbSize;
            public uint dwTime;
        }

        public DisplayService(ILogger<DisplayService> logger, AppStaticsService appStaticsService)
        {
            _logger = logger;
            _appStaticsService = appStaticsService;
        }

        /// <summary>
        /// Can be called more than once (Reset calls it). The check timer is stopped first, and
        /// registration is skipped when a handle already exists, so repeated calls do not stack
        /// subscriptions.
        /// </summary>
        public void Initialize()
        {
            _displayModeCheckTimer?.Stop();

            if (_powerNotificationHandle == IntPtr.Zero)
            {
                // The delegate is stored in a field before marshalling so it stays reachable for
                // as long as the registration lives.
                _powerSettingCallback = PowerSettingCallback;
                var subscribeParams = new DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
                {
                    Callback = _powerSettingCallback,
                    Context = IntPtr.Zero
                };
                _powerNotificationHandle = RegisterPowerSettingNotification(
                    ref subscribeParams, ref GUID_CONSOLE_DISPLAY_STATE, DEVICE_NOTIFY_CALLBACK);

                // A failed registration is only logged. Scheduling still works, but _displayOn
                // then changes only through this class's own on/off calls.
                if (_powerNotificationHandle == IntPtr.Zero)
                {
                    _logger.LogWarning($"DisplayService: Failed to register power setting notification. Error: {Marshal.GetLastWin32Error()}");
                }
                else
                {
                    _logger.LogInformation("DisplayService: Registered for OS display power notifications.");
                }
            }

            // Order matters: the mode must be read before it is applied, and
            // StartDisplayModeTimers only starts the check timer when the mode read here is not
            // "default".
            ReadDisplaModeConfig();
            ApplyDisplayModeIfNeeded();
            StartDisplayModeTimers();
        }

        public void Reset()
        {
            Initialize();
        }

        /// <summary>
        /// Builds a layout of physical displays normalised to a zero origin. Example: displays at
        /// left -1920 (1920x1080) and at left 0 (2560x1440) give left=-1920 and right=2560, so the
        /// total size is 4480x1440, and they come back as display 1 at x=0 and display 2 at x=1920.
        /// </summary>
        public DisplayConfigurationResponse GetDisplayConfiguration()
        {
            // Sorting by left, then top, then name fixes the order, and therefore the 1-based
            // numbers assigned below.
            var displays = ScreenCapture.GetPhysicalDisplayBounds()
                .OrderBy(display => display.Bounds.Left)
                .ThenBy(display => display.Bounds.Top)
                .ThenBy(display => display.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Bounds are widened to long so that adding width or height to a far coordinate cannot
            // overflow int. With no displays, all four edges are 0 and the total size is 0x0.
            var left = displays.Length == 0 ? 0L : displays.Min(display => (long)display.Bounds.Left);
            var top = displays.Length == 0 ? 0L : displays.Min(display => (long)display.Bounds.Top);
            var right = displays.Length == 0 ? 0L : displays.Max(display => (long)display.Bounds.Left + display.Bounds.Width);
            var bottom = displays.Length == 0 ? 0L : displays.Max(display => (long)display.Bounds.Top + display.Bounds.Height);
            var normalizedDisplays = displays
                .Select((display, index) => new DisplayInfoResponse(
                    index + 1,
                    display.Bounds.Left - left,
                    display.Bounds.Top - top,
                    display.Bounds.Width,
                    display.Bounds.Height))
                .ToArray();
            // Reads the configured mode without touching the live topology. Only the four listed
            // names are reported, matched case-insensitively; anything else, including a missing
            // key, yields "non".
            var configuredMode = _appStaticsService.AppStates != null &&
                                 _appStaticsService.AppStates.TryGetValue("displayMode", out var mode)
                ? mode?.Trim()
                : null;

            var currentMode = new[] { "extend", "duplicate", "primary", "secondary" }
                .FirstOrDefault(candidate =>
                    string.Equals(candidate, configuredMode, StringComparison.OrdinalIgnoreCase)) ?? "non";

            return new DisplayConfigurationResponse(currentMode, right - left, bottom - top, normalizedDisplays);
        }

        /// <summary>
        /// Returns the live topology as "pcOnly", "duplicate", "extend" or "secondScreenOnly", or
        /// null when the query fails or reports another identifier.
        /// </summary>
        public string GetCurrentProjectionMode()
        {
            return TryGetCurrentDisplayMode(out var displayMode)
                ? displayMode
                : null;
        }

        /// <summary>
        /// Accepts several aliases per mode. Note that "primary" maps to pcOnly here, while
        /// ApplyDisplayMode maps "primary" from config to extend. On success the camel-cased name
        /// is returned and becomes the mode enforced by the check timer.
        /// </summary>
        public bool TrySetProjectionMode(string requestedMode, out string normalizedMode, out string error)
        {
            normalizedMode = null;
            error = null;

            // Null or unknown input falls to default and returns false with an error message,
            // before any native call is made.
            switch (requestedMode?.Trim().ToLowerInvariant())
            {
                case "pconly":
                case "pc-only":
                case "primary":
                case "internal":
                    normalizedMode = "pcOnly";
                    break;
                case "duplicate":
                case "clone":
                    normalizedMode = "duplicate";
                    break;
                case "extend":
                    normalizedMode = "extend";
                    break;
                case "external":
                case "secondary":
                case "secondscreenonly":
                case "second-screen-only":
                    normalizedMode = "secondScreenOnly";
                    break;
                default:
                    error = "Unsupported projection mode. Use pcOnly, duplicate, extend, or secondScreenOnly.";
                    return false;
            }

            // The fallback of 0 cannot be reached, because the switch above only produces these
            // four names.
            var topologyFlag = normalizedMode switch
            {
                "pcOnly" => SDC_TOPOLOGY_INTERNAL | SDC_APPLY,
                "duplicate" => SDC_TOPOLOGY_CLONE | SDC_APPLY,
                "extend" => SDC_TOPOLOGY_EXTEND | SDC_APPLY,
                "secondScreenOnly" => SDC_TOPOLOGY_EXTERNAL | SDC_APPLY,
                _ => 0u,
            };

            try
            {
                // Apply immediately without persisting to the OS database.
                var result = SetDisplayConfig(
                    0,
                    IntPtr.Zero,
                    0,
                    IntPtr.Zero,
                    topologyFlag);
                // SetDisplayConfig returns 0 on success. Any other value is passed back in the
                // error text, and the stored mode stays unchanged.
                if (result != 0)
                {
                    error = $"Windows could not apply the projection mode (result {result}).";
                    _logger.LogWarning("DisplayService: SetDisplayConfig for {Mode} returned {Result}.", normalizedMode, result);
                    return false;
                }

                // From here on, a drift check re-applies this mode. For example, "pcOnly" is
                // lower-cased to "pconly" in both ApplyDisplayMode and IsCurrentTopologyCorrect.
                _displayMode = normalizedMode;
                StartDisplayModeTimers();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DisplayService: exception applying projection mode {Mode}.", normalizedMode);
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Two-step query: first ask for the buffer sizes, then allocate unmanaged buffers and
        /// fetch the configuration. Only the topology identifier is used; the path and mode records
        /// are discarded.
        /// </summary>
        private bool TryGetCurrentDisplayMode(out string displayMode)
        {
            displayMode = null;
            var result = GetDisplayConfigBufferSizes(QDC_DATABASE_CURRENT, out var pathCount, out var modeCount);
            // Guards the multiplications below. For example, int.MaxValue / 72 is 29826161, so any
            // larger path count would overflow the byte size. Zero counts are treated as failures
            // as well.
            if (result != 0 || pathCount == 0 || modeCount == 0 ||
                pathCount > int.MaxValue / DISPLAYCONFIG_PATH_INFO_SIZE ||
                modeCount > int.MaxValue / DISPLAYCONFIG_MODE_INFO_SIZE)
            {
                _logger.LogWarning("DisplayService: could not determine current display topology. Buffer size query returned {Result}.", result);
                return false;
            }

            var pathBuffer = IntPtr.Zero;
            var modeBuffer = IntPtr.Zero;
            try
            {
                pathBuffer = Marshal.AllocHGlobal(checked((int)pathCount * DISPLAYCONFIG_PATH_INFO_SIZE));
                modeBuffer = Marshal.AllocHGlobal(checked((int)modeCount * DISPLAYCONFIG_MODE_INFO_SIZE));
                // The counts are passed by ref because the call may lower them to the number of
                // entries it actually wrote.
                result = QueryDisplayConfig(QDC_DATABASE_CURRENT, ref pathCount, pathBuffer, ref modeCount, modeBuffer, out var topologyId);
                if (result != 0)
                {
                    _logger.LogWarning("DisplayService: current display topology query returned {Result}.", result);
                    return false;
                }

                displayMode = topologyId switch
                {
                    DISPLAYCONFIG_TOPOLOGY_INTERNAL => "pcOnly",
                    DISPLAYCONFIG_TOPOLOGY_CLONE => "duplicate",
                    DISPLAYCONFIG_TOPOLOGY_EXTEND => "extend",
                    DISPLAYCONFIG_TOPOLOGY_EXTERNAL => "secondScreenOnly",
                    _ => null,
                };
                // An unrecognised identifier leaves displayMode null and makes the method return
                // false.
                return displayMode != null;
            }
            finally
            {
                // Each buffer is freed only if it was allocated, since an allocation failure can
                // leave one or both still IntPtr.Zero.
                if (pathBuffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(pathBuffer);
                if (modeBuffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(modeBuffer);
            }
        }

        /// <summary>
        /// Unregisters the OS callback before disposing the timers. Clearing the handle makes a
        /// second Dispose skip the unregister call.
        /// </summary>
        public void Dispose()
        {
            if (_powerNotificationHandle != IntPtr.Zero)
            {
                UnregisterPowerSettingNotification(_powerNotificationHandle);
                _powerNotificationHandle = IntPtr.Zero;
            }
            _displayModeCheckTimer?.Dispose();
            _powerManagementTimer?.Dispose();
        }

        /// <summary>
        /// Runs on a thread chosen by the OS, so _displayOn may change concurrently with the timer
        /// handlers. States other than 0 (off) and 1 (on) leave the flag unchanged.
        /// </summary>
        private uint PowerSettingCallback(IntPtr context, uint type, IntPtr setting)
        {
            if (type == PBT_POWERSETTINGCHANGE && setting != IntPtr.Zero)
            {
                // Offset 20 skips the 16-byte GUID and the 4-byte data length in the
                // POWERBROADCAST_SETTING structure, reaching the first data value.
                var displayState = Marshal.ReadInt32(setting, 20);
                if (displayState == 0)
                {
                    _logger.LogInformation("DisplayService: OS reported display turned OFF.");
                    _displayOn = false;
                }
                else if (displayState == 1)
                {
                    _logger.LogInformation("DisplayService: OS reported display turned ON.");
                    _displayOn = true;
                }
            }
            return 0;
        }

        private void ReadDisplaModeConfig()
        {
            // Lower-cases the config value, so "Extend" becomes "extend". A missing key or a null
            // value becomes "default", which disables applying and drift checks.
            _displayMode = _appStaticsService.AppStates.ContainsKey("displayMode")
                ? _appStaticsService.AppStates["displayMode"]?.Trim().ToLower() ?? "default"
                : "default";
        }

        /// <summary>
        /// Applies the mode once at startup. Names that ApplyDisplayMode does not map are silently
        /// ignored.
        /// </summary>
        private void ApplyDisplayModeIfNeeded()
        {
            if (string.IsNullOrWhiteSpace(_displayMode) || _displayMode == "default")
                return;
            ApplyDisplayMode(_displayMode);
        }

        /// <summary>
        /// Only fills schedule times that are currently unset, so calling again while a schedule is
        /// active does not move it. Call EnsureDisplayOn first to replace a schedule.
        /// </summary>
        public void SetAutoPowerSchedule(DateTime onTime, DateTime offTime)
        {
            if (!_scheduledOnTime.HasValue)
                _scheduledOnTime = onTime;
            if (!_scheduledOffTime.HasValue)
                _scheduledOffTime = offTime;

            if (_powerManagementTimer == null)
            {
                _powerManagementTimer = new System.Timers.Timer(60000) { AutoReset = false };
                _powerManagementTimer.Elapsed += OnPowerManagementTick;
            }
            // Checking Enabled avoids restarting a pending countdown on repeated calls.
            if (!_powerManagementTimer.Enabled)
                _powerManagementTimer.Start();
        }

        /// <summary>
        /// Cancels any schedule and stops the power timer, then wakes the display only if it is
        /// believed to be off.
        /// </summary>
        public void EnsureDisplayOn()
        {
            _scheduledOffTime = null;
            _scheduledOnTime = null;
            _powerManagementTimer?.Stop();
            if (!_displayOn)
                TurnOnDisplay();
        }

        /// <summary>
        /// Starting an already-created one-shot timer restarts its 30-second countdown. With a
        /// "default" or blank mode, nothing is started, and an existing timer stays as it was.
        /// </summary>
        private void StartDisplayModeTimers()
        {
            if (!string.IsNullOrWhiteSpace(_displayMode) && _displayMode != "default")
            {
                if (_displayModeCheckTimer == null)
                {
                    _displayModeCheckTimer = new System.Timers.Timer(30000) { AutoReset = false };
                    _displayModeCheckTimer.Elapsed += OnDisplayModeCheckTick;
                }
                _displayModeCheckTimer.Start();
            }
        }

        /// <summary>
        /// Re-checks the mode on each tick because it can change at runtime. Any exception is
        /// logged so that the restart at the end still runs.
        /// </summary>
        private void OnDisplayModeCheckTick(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_displayMode) && _displayMode != "default")
                {
                    if (!IsCurrentTopologyCorrect(_displayMode))
                    {
                        _logger.LogInformation($"DisplayService: topology drift for '{_displayMode}', re-applying.");
                        ApplyDisplayMode(_displayMode);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DisplayService: error in display mode check tick.");
            }
            // The restart happens after the work, so with AutoReset off the next check starts 30
            // seconds after this one finishes.
            _displayModeCheckTimer?.Start();
        }

        /// <summary>
        /// The off branch takes priority. When the off time has passed and the display is on, the
        /// on-time branch is not evaluated on that tick, even if the user is not yet idle.
        /// </summary>
        private void OnPowerManagementTick(object sender, ElapsedEventArgs e)
        {
            try
            {
                var now = DateTime.Now;

                if (_scheduledOffTime.HasValue && now >= _scheduledOffTime.Value && _displayOn)
                {
                    // Idle means no keyboard or mouse input for at least GracePeriodMs. A user who
                    // is still active postpones the off request to a later tick.
                    var idleMs = GetIdleTimeMs();
                    if (idleMs >= GracePeriodMs)
                        TurnOffDisplay();
                    // else: not idle yet, will check again on next tick
                }
                else if (_scheduledOnTime.HasValue && now >= _scheduledOnTime.Value)
                {
                    // Reaching the on time ends the schedule by clearing both times, and it wakes
                    // the display only if it was believed off.
                    _scheduledOffTime = null;
                    _scheduledOnTime = null;
                    if (!_displayOn)
                        TurnOnDisplay();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DisplayService: error in power management tick.");
            }
            _powerManagementTimer?.Start();
        }

        /// <summary>
        /// Maps a mode name to a SetDisplayConfig topology flag. "primary" and "secondary" both
        /// request extend, and unknown names produce 0, which returns without any native call.
        /// </summary>
        private void ApplyDisplayMode(string mode)
        {
            var topologyFlag = mode?.ToLowerInvariant() switch
            {
                "primary" => SDC_TOPOLOGY_EXTEND | SDC_APPLY,
                "secondary" => SDC_TOPOLOGY_EXTEND | SDC_APPLY,
                "pconly" => SDC_TOPOLOGY_INTERNAL | SDC_APPLY,
                "duplicate" => SDC_TOPOLOGY_CLONE | SDC_APPLY,
                "extend" => SDC_TOPOLOGY_EXTEND | SDC_APPLY,
                "secondscreenonly" => SDC_TOPOLOGY_EXTERNAL | SDC_APPLY,
                _ => 0u,
            };

            if (topologyFlag == 0)
                return;

            try
            {
                // The return code is ignored here. A failure only shows up as drift on the next
                // check tick, which then calls this method again.
                SetDisplayConfig(0, IntPtr.Zero, 0, IntPtr.Zero, topologyFlag);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"DisplayService: exception applying display mode '{mode}'.");
            }
        }

        /// <summary>
        /// Returns true whenever the topology cannot be determined: a failed size or config query,
        /// an exception, or an unknown mode. This means drift is only acted on when a mismatch is
        /// positively known.
        /// </summary>
        private bool IsCurrentTopologyCorrect(string mode)
        {
            try
            {
                uint pathCount = 0, modeCount = 0;
                var result = GetDisplayConfigBufferSizes(QDC_DATABASE_CURRENT, out pathCount, out modeCount);
                if (result != 0)
                    return true; // can't determine, assume correct

                var pathBuffer = Marshal.AllocHGlobal((int)pathCount * DISPLAYCONFIG_PATH_INFO_SIZE);
                var modeBuffer = Marshal.AllocHGlobal((int)modeCount * DISPLAYCONFIG_MODE_INFO_SIZE);
                try
                {
                    uint currentTopologyId;
                    result = QueryDisplayConfig(QDC_DATABASE_CURRENT, ref pathCount, pathBuffer, ref modeCount, modeBuffer, out currentTopologyId);
                    if (result != 0)
                        return true;

                    // Uses the same lower-cased names as ApplyDisplayMode, so "primary" and
                    // "secondary" count as correct whenever the topology is extend.
                    return mode?.ToLowerInvariant() switch
                    {
                        "primary" => currentTopologyId == DISPLAYCONFIG_TOPOLOGY_EXTEND,
                        "secondary" => currentTopologyId == DISPLAYCONFIG_TOPOLOGY_EXTEND,
                        "pconly" => currentTopologyId == DISPLAYCONFIG_TOPOLOGY_INTERNAL,
                        "duplicate" => currentTopologyId == DISPLAYCONFIG_TOPOLOGY_CLONE,
                        "extend" => currentTopologyId == DISPLAYCONFIG_TOPOLOGY_EXTEND,
                        "secondscreenonly" => currentTopologyId == DISPLAYCONFIG_TOPOLOGY_EXTERNAL,
                        _ => true,
                    };
                }
                finally
                {
                    Marshal.FreeHGlobal(pathBuffer);
                    Marshal.FreeHGlobal(modeBuffer);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DisplayService: error querying current topology.");
                return true;
            }
        }

        /// <summary>
        /// Milliseconds since the last input, computed in unsigned arithmetic so a tick-count wrap
        /// still gives the right gap. Example: now=100 and last=4294967200 gives 196.
        /// </summary>
        private uint GetIdleTimeMs()
        {
            var lii = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            GetLastInputInfo(ref lii);
            return GetTickCount() - lii.dwTime;
        }

        /// <summary>
        /// The guard compares against now plus 2 minutes, so it also skips the off request when the
        /// on time has already passed.
        /// </summary>
        private void TurnOffDisplay()
        {
            try
            {
                // Don't turn off if a scheduled on-time is approaching (within 2 minutes)
                if (_scheduledOnTime.HasValue && _scheduledOnTime.Value < DateTime.Now.AddMinutes(2))
                {
                    _logger.LogInformation("DisplayService: skipping display off due to upcoming scheduled on time.");
                    return;
                }
                _logger.LogInformation("DisplayService: turning off display.");
                // The off request is broadcast to all top-level windows, and the flag is set right
                // away rather than waiting for the OS notification.
                PostMessage(HWND_BROADCAST, WM_SYSCOMMAND, SC_MONITORPOWER, MONITOR_OFF);
                _displayOn = false;
            }
            catch (Exception ex) { _logger.LogError(ex, "DisplayService: error turning off display."); }
        }

        /// <summary>
        /// A one-pixel move down and back up counts as user input, which wakes the monitor with no
        /// net cursor movement. The monitor-on broadcast follows, and the flag is set
        /// optimistically.
        /// </summary>
        private void TurnOnDisplay()
        {
            try
            {
                _logger.LogInformation("DisplayService: turning on display.");
                mouse_event(MOUSEEVENTF_MOVE, 0, 1, 0, IntPtr.Zero);
                System.Threading.Thread.Sleep(10);
                mouse_event(MOUSEEVENTF_MOVE, 0, -1, 0, IntPtr.Zero);
                PostMessage(HWND_BROADCAST, WM_SYSCOMMAND, SC_MONITORPOWER, new IntPtr(MONITOR_ON));
                _displayOn = true;
            }
            catch (Exception ex) { _logger.LogError(ex, "DisplayService: error turning on display."); }
        }
    }
}

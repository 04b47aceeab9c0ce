/*
 * Polls a game controller on a background task, reading XInput first and falling back to the WinMM
 * joystick API, and turns each reading into events and properties. Both backends scale raw values
 * to XInput ranges: ±32767 for sticks, 0–255 for triggers and the XInput button bitmask. Those
 * values then go through shared processors that compare against the previous reading and raise
 * events only on change. The WinMM path also decodes the POV hat into D-pad presses and reads a
 * touchpad bit. A D-pad auto-repeat timer, ticked once per loop iteration, raises NavigationRepeat
 * while a direction stays held.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace SoundFactory.Services
{
    /// <summary>
    /// Controller input service.
    /// Backend priority: XInput (Xbox/compatible) → WinMM joystick (PlayStation/generic).
    /// PlayStation controllers are detected by device name and capabilities.
    /// </summary>
    public class GamepadService : IDisposable
    {
        // ── XInput P/Invoke ───────────────────────────────────────────────────
        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
        private static extern uint XInputGetState(uint dwUserIndex, ref XInputState pState);

        /// <summary>
        /// Mirrors the native XINPUT_GAMEPAD layout field for field, so the sequential order and
        /// sizes must not change or XInputGetState would write into the wrong fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct XInputGamepad
        {
            public ushort Buttons;
            /// <summary>
            /// Triggers arrive as 0–255; ProcessTriggers treats values at or below
            /// TRIGGER_THRESHOLD as released.
            /// </summary>
            public byte   LeftTrigger, RightTrigger;
            /// <summary>
            /// Axes are signed ±32767 with Y positive upward; the WinMM path scales its axes into
            /// this same range so both backends share ApplyDeadzone.
            /// </summary>
            public short  ThumbLX, ThumbLY, ThumbRX, ThumbRY;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct XInputState
        {
            /// <summary>
            /// The loop ignores this counter and reprocesses every reading, relying on the change
            /// checks in the shared processors.
            /// </summary>
            public uint          PacketNumber;
            public XInputGamepad Gamepad;
        }

        // ── WinMM joystick P/Invoke ───────────────────────────────────────────
        [DllImport("winmm.dll", EntryPoint = "joyGetNumDevs")]
        private static extern uint joyGetNumDevs();

        /// <summary>
        /// dwSize in the passed JOYINFOEX must be set before the call.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "joyGetPosEx")]
        private static extern uint joyGetPosEx(uint uJoyID, ref JOYINFOEX pji);

        /// <summary>
        /// cbjc receives Marshal.SizeOf of the managed JOYCAPSW, so its marshalled size must match
        /// the native wide-char layout.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "joyGetDevCapsW")]
        private static extern uint joyGetDevCapsW(uint uJoyID, ref JOYCAPSW pjc, uint cbjc);

        /// <summary>
        /// Success code for the WinMM calls; XInputGetState also returns zero on success, so the
        /// XInput check reuses it.
        /// </summary>
        private const uint JOYERR_NOERROR  = 0;
        /// <summary>
        /// Requests every JOYINFOEX field, including POV and buttons.
        /// </summary>
        private const uint JOY_RETURNALL   = 0xFF;

        /// <summary>
        /// The Unicode charset makes the ByValTStr fields marshal as fixed UTF-16 buffers, matching
        /// the W variant of joyGetDevCaps.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct JOYCAPSW
        {
            public ushort wMid, wPid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
            /// <summary>
            /// Each min/max pair feeds NormAxis; a pair whose max is not above its min is read as a
            /// centered axis.
            /// </summary>
            public uint wXmin, wXmax, wYmin, wYmax, wZmin, wZmax;
            public uint wNumButtons, wPeriodMin, wPeriodMax;
            public uint wRmin, wRmax, wUmin, wUmax, wVmin, wVmax;
            /// <summary>
            /// wNumAxes decides which axes ProcessWinMMState reads as right stick and triggers.
            /// </summary>
            public uint wCaps, wMaxAxes, wNumAxes, wMaxButtons;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]  public string szRegKey;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szOEMVxD;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct JOYINFOEX
        {
            /// <summary>
            /// dwSize and dwFlags are inputs; the remaining fields are filled by joyGetPosEx.
            /// </summary>
            public uint dwSize, dwFlags;
            public uint dwXpos, dwYpos, dwZpos, dwRpos, dwUpos, dwVpos;
            /// <summary>
            /// dwButtons holds one bit per button, remapped in ProcessWinMMState; dwPOV holds the
            /// hat angle in centidegrees or 0xFFFF.
            /// </summary>
            public uint dwButtons, dwButtonNumber, dwPOV, dwReserved1, dwReserved2;
        }

        // ── Constants ─────────────────────────────────────────────────────────
        public const ushort DPAD_UP       = 0x0001;
        /// <summary>
        /// The bit values follow the XInput button layout, so XInput readings pass straight to
        /// ProcessButtons and the WinMM path builds the same mask.
        /// </summary>
        public const ushort DPAD_DOWN     = 0x0002;
        public const ushort DPAD_LEFT     = 0x0004;
        public const ushort DPAD_RIGHT    = 0x0008;
        public const ushort START         = 0x0010;
        public const ushort BACK          = 0x0020;
        public const ushort LEFT_THUMB    = 0x0040;
        public const ushort RIGHT_THUMB   = 0x0080;
        public const ushort LEFT_SHOULDER = 0x0100;
        public const ushort RIGHT_SHOULDER= (ushort)0x0200;
        public const ushort A_BUTTON      = 0x1000;
        public const ushort B_BUTTON      = 0x2000;
        public const ushort X_BUTTON      = 0x4000;
        public const ushort Y_BUTTON      = (ushort)0x8000;

        /// <summary>
        /// Deadzones are radii on the raw ±32767 stick scale: about 24% of full deflection for the
        /// left stick and 27% for the right.
        /// </summary>
        private const short  DEADZONE_LEFT   = 7849;
        private const short  DEADZONE_RIGHT  = 8689;
        /// <summary>
        /// On the 0–255 trigger scale this is about 12% of travel.
        /// </summary>
        private const byte   TRIGGER_THRESHOLD = 30;
        /// <summary>
        /// One tick roughly every 16 ms while connected, about 60 readings per second.
        /// </summary>
        private const int    POLL_INTERVAL_MS  = 16;
        /// <summary>
        /// A held D-pad direction first repeats after 400 ms and then every 120 ms; with a 16 ms
        /// poll these fire on the first tick past each mark.
        /// </summary>
        private const int    REPEAT_DELAY_MS   = 400;
        private const int    REPEAT_RATE_MS    = 120;

        // ── Backend enum ──────────────────────────────────────────────────────
        private enum Backend { None, XInput, WinMM }

        // ── State ─────────────────────────────────────────────────────────────
        private CancellationTokenSource? _pollCts;
        /// <summary>
        /// Set by Start and cleared by Stop; IsPolling reads it.
        /// </summary>
        private Task?                    _pollTask;
        private bool                     _disposed;
        private bool                     _isConnected;
        /// <summary>
        /// Last button mask in XInput layout, used by ProcessButtons for edge detection and by
        /// IsRightShoulderHeld.
        /// </summary>
        private ushort                   _previousButtons;
        /// <summary>
        /// 0xFFFF means the hat is released, so a first centered reading produces no D-pad events.
        /// </summary>
        private uint                     _winmmPreviousPOV = 0xFFFF;
        /// <summary>
        /// The last trigger bytes that raised TriggersChanged, not necessarily the latest reading.
        /// </summary>
        private byte                     _previousLeftTrigger;
        private byte                     _previousRightTrigger;
        /// <summary>
        /// Used only by the XInput path; WinMM scans its own device ids.
        /// </summary>
        private uint                     _controllerIndex;
        private Backend                  _activeBackend = Backend.None;
        private uint                     _winmmDeviceId = 0;
        /// <summary>
        /// Cached capabilities of _winmmDeviceId, valid only while _winmmCapsLoaded is true; that
        /// flag is cleared on disconnect so the next connection reloads them.
        /// </summary>
        private JOYCAPSW                 _winmmCaps;
        private bool                     _winmmCapsLoaded;
        /// <summary>
        /// Rest points of the PlayStation triggers over WinMM, on NormAxis's -1..1 scale, captured
        /// on the first reading after each connection.
        /// </summary>
        private bool                     _triggersCalibrated;
        private double                   _triggerRestL, _triggerRestR;
        private bool                     _touchpadPreviouslyPressed;
        /// <summary>
        /// The D-pad direction currently being auto-repeated, or null; only the most recent press
        /// is tracked.
        /// </summary>
        private GamepadButton?           _heldDpadButton;
        /// <summary>
        /// The hold timer counts from the press until the first repeat; the repeat timer counts
        /// from the last repeat.
        /// </summary>
        private readonly Stopwatch       _dpadHoldTimer   = new();
        private readonly Stopwatch       _dpadRepeatTimer = new();
        private bool                     _dpadRepeatStarted;

        // Accumulated stick state
        public double LeftStickX   { get; private set; }
        /// <summary>
        /// Deadzone-adjusted values in -1..1 with Y positive up; left stick values change only on
        /// moves above 0.01, right stick values on every reading.
        /// </summary>
        public double LeftStickY   { get; private set; }
        public double RightStickX  { get; private set; }
        public double RightStickY  { get; private set; }
        /// <summary>
        /// Range 0..1, reading 0 at or below the trigger threshold.
        /// </summary>
        public double LeftTrigger  { get; private set; }
        public double RightTrigger { get; private set; }

        /// <summary>Deflection magnitude of the right stick after the deadzone is applied.</summary>
        public double RightStickMagnitude { get; private set; }

        /// <summary>Angle in degrees (0=north, clockwise) of the right stick. -1 when centered.</summary>
        public double RightStickAngle { get; private set; } = -1.0;

        /// <summary>Name of the detected controller for display purposes.</summary>
        public string ControllerName { get; private set; } = "";

        /// <summary>True when the connected controller is PlayStation (DualSense / DualShock).</summary>
        public bool IsPlayStation { get; private set; }

        /// <summary>True while the right shoulder (context menu) button is physically held.</summary>
        public bool IsRightShoulderHeld => (_previousButtons & RIGHT_SHOULDER) != 0;

        // ── Events ────────────────────────────────────────────────────────────
        public event Action<GamepadButton>? ButtonPressed;
        /// <summary>
        /// Events are raised on the polling task's thread-pool thread; handler exceptions are
        /// caught and dropped so a throwing handler cannot stop polling.
        /// </summary>
        public event Action<GamepadButton>? ButtonReleased;
        public event Action<double, double>? LeftStickMoved;
        public event Action<double, double>? RightStickMoved;
        public event Action<double, double>? TriggersChanged;
        public event Action<bool>? ConnectionChanged;
        /// <summary>
        /// Raised repeatedly while a D-pad direction stays held, on top of its single
        /// ButtonPressed.
        /// </summary>
        public event Action<GamepadButton>? NavigationRepeat;

        /// <summary>
        /// Reflects the last tick's result and stays false until the first successful reading.
        /// </summary>
        public bool IsConnected => _isConnected;
        public bool IsPolling => _pollTask != null && !_pollTask.IsCompleted;
        /// <summary>
        /// One of "None", "XInput" or "WinMM".
        /// </summary>
        public string ActiveBackendName => _activeBackend.ToString();

        // ─────────────────────────────────────────────────────────────────────
        public void Start(uint controllerIndex = 0)
        {
            // A second Start while the loop runs is ignored, even with a different controller
            // index.
            if (IsPolling) return;
            _controllerIndex = controllerIndex;
            _pollCts  = new CancellationTokenSource();
            // The loop runs off the caller's thread, so all events and property updates come from
            // that task.
            _pollTask = Task.Run(() => PollLoop(_pollCts.Token));
        }

        public void Stop()
        {
            // Cancelling wakes the loop's Task.Delay, which throws OperationCanceledException and
            // ends the loop.
            _pollCts?.Cancel();
            // Waits at most 500 ms for the loop to finish; any exception from Wait is dropped.
            try { _pollTask?.Wait(500); } catch { }
            _pollCts?.Dispose();
            // Clearing both fields makes IsPolling false so Start can run again; connection and
            // stick state are kept.
            _pollCts  = null;
            _pollTask = null;
        }

        // ─────────────────────────────────────────────────────────────────────
        // Poll loop: tries XInput first each tick; if no XInput device found,
        //            falls back to WinMM joystick polling.
        // ─────────────────────────────────────────────────────────────────────
        private async Task PollLoop(CancellationToken ct)
        {
            // Once the DLL is found missing this stays false for the life of the loop, so later
            // ticks go straight to WinMM.
            bool xinputAvailable  = true;  // set false if xinput1_4.dll missing
            // Counts consecutive ticks without a controller, to slow polling down.
            int  disconnected     = 0;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Becomes true once either backend delivered a reading this tick.
                    bool gotData = false;

                    // ── XInput attempt ────────────────────────────────────────
                    if (xinputAvailable)
                    {
                        // Only DllNotFoundException is handled here; other errors reach the outer
                        // handler.
                        try
                        {
                            var xstate = new XInputState();
                            // A nonzero result means no controller at that index, so this tick
                            // falls through to WinMM.
                            if (XInputGetState(_controllerIndex, ref xstate) == JOYERR_NOERROR)
                            {
                                gotData = true;
                                // Backend setup runs only on the switch to XInput, not on every
                                // reading.
                                if (_activeBackend != Backend.XInput)
                                {
                                    _activeBackend = Backend.XInput;
                                    ControllerName = "Xbox Controller";
                                    // Sony controllers (DualSense, DualShock) often appear as XInput
                                    // with extended button mapping. Probe WinMM to detect PS.
                                    IsPlayStation  = ProbeForPlayStationViaWinMM();
                                    // The probe has already set ControllerName to the WinMM device
                                    // name; this overwrites it, so a PlayStation detected through
                                    // XInput shows "DualSense (XInput)".
                                    if (IsPlayStation)
                                        ControllerName = "DualSense (XInput)";
                                }
                                ProcessXInputState(xstate.Gamepad);
                            }
                        }
                        catch (DllNotFoundException) { xinputAvailable = false; }
                    }

                    // ── WinMM fallback ────────────────────────────────────────
                    if (!gotData)
                        gotData = PollWinMM();

                    // ── Connection events ─────────────────────────────────────
                    if (gotData != _isConnected)
                    {
                        // Reached only on transitions, connected to disconnected or back.
                        _isConnected = gotData;
                        if (!gotData)
                        {
                            // Clears the edge-tracking state so the next connection treats every
                            // button, trigger and hat as released; no ButtonReleased is raised for
                            // buttons held at the moment of loss, and stick and trigger properties
                            // keep their last values.
                            _activeBackend             = Backend.None;
                            _previousButtons           = 0;
                            _previousLeftTrigger       = 0;
                            _previousRightTrigger      = 0;
                            _winmmPreviousPOV          = 0xFFFF;
                            _winmmCapsLoaded           = false;
                            _triggersCalibrated        = false;
                            _touchpadPreviouslyPressed = false;
                            IsPlayStation              = false;
                            ControllerName             = "";
                            ResetDpadRepeat();
                        }
                        try { ConnectionChanged?.Invoke(gotData); } catch { }
                    }

                    // Runs every tick, connected or not; after a disconnect the reset above leaves
                    // nothing held, so it does nothing.
                    ProcessDpadRepeat();

                    if (!gotData)
                    {
                        // Backoff example: misses 1 to 10 wait 500 ms each; from the 11th
                        // consecutive miss on, each wait is 2000 ms.
                        disconnected++;
                        await Task.Delay(disconnected > 10 ? 2000 : 500, ct);
                        continue;
                    }

                    // A successful tick resets the backoff.
                    disconnected = 0;
                    await Task.Delay(POLL_INTERVAL_MS, ct);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    // Any other error is discarded and the loop retries after 200 ms; a
                    // cancellation during this delay propagates out of PollLoop instead of
                    // reaching the break above.
                    _ = ex;
                    await Task.Delay(200, ct);
                }
            }
        }

        // ── XInput path ───────────────────────────────────────────────────────
        private void ProcessXInputState(XInputGamepad gp)
        {
            // Order is buttons, left stick, right stick, then triggers, so within one reading
            // button events come before stick and trigger events.
            ProcessButtons(gp.Buttons);
            ProcessLeftStick(gp.ThumbLX, gp.ThumbLY);
            ProcessRightStick(gp.ThumbRX, gp.ThumbRY);
            ProcessTriggers(gp.LeftTrigger, gp.RightTrigger);
        }

        // ── WinMM path ────────────────────────────────────────────────────────
        private bool PollWinMM()
        {
            // Returns true if any of the first four WinMM ids answers, even when its capabilities
            // cannot be read; exceptions, including a missing winmm.dll, count as no controller.
            try
            {
                uint n = joyGetNumDevs();
                if (n == 0) return false;

                // Try device 0 first; scan up to 4
                for (uint id = 0; id < Math.Min(n, 4); id++)
                {
                    // dwSize must hold the struct size for joyGetPosEx to fill it.
                    var ji = new JOYINFOEX { dwSize = (uint)Marshal.SizeOf<JOYINFOEX>(), dwFlags = JOY_RETURNALL };
                    // Ids that fail are skipped, so the first responding id in 0..3 wins each
                    // tick.
                    if (joyGetPosEx(id, ref ji) != JOYERR_NOERROR) continue;

                    // Load dev caps once (or when device changes)
                    if (!_winmmCapsLoaded || _winmmDeviceId != id)
                    {
                        var caps = default(JOYCAPSW);
                        if (joyGetDevCapsW(id, ref caps, (uint)Marshal.SizeOf<JOYCAPSW>()) == JOYERR_NOERROR)
                        {
                            // Also switches the backend to WinMM; PollLoop puts it back to None on
                            // disconnect.
                            _winmmCaps         = caps;
                            _winmmDeviceId     = id;
                            _winmmCapsLoaded   = true;
                            _activeBackend     = Backend.WinMM;
                            string capsNameLower = (caps.szPname ?? "").ToLowerInvariant();
                            IsPlayStation   = DetectPlayStation(capsNameLower, caps.wNumButtons, caps.wNumAxes);
                            // The name is kept as reported, not lowercased.
                            ControllerName  = caps.szPname ?? "HID Gamepad";
                        }
                    }

                    // Without capabilities the axis ranges are unknown, so the reading is not
                    // decoded, but the tick still counts as connected.
                    if (_winmmCapsLoaded)
                        ProcessWinMMState(ji);
                    // Returns at the first responding device, so later ids are not read that tick.
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Converts one WinMM reading into the XInput-style values the shared processors take, then
        /// handles the POV hat and the touchpad bit.
        /// </summary>
        private void ProcessWinMMState(JOYINFOEX ji)
        {
            var caps = _winmmCaps;

            // ── Left stick: X/Y axes ──
            double lx = NormAxis(ji.dwXpos, caps.wXmin, caps.wXmax);
            double ly = -NormAxis(ji.dwYpos, caps.wYmin, caps.wYmax);  // Windows Y increases down → negate
            // Scaling -1..1 by 32767 keeps the value inside short range, so the cast cannot
            // overflow, and ApplyDeadzone sees the same scale as XInput.
            ProcessLeftStick((short)(lx * 32767), (short)(ly * 32767));

            // ── Right stick ───────────────────────────────────────────────────
            // PlayStation: Z/R = right stick, U/V = triggers (when 6+ axes available).
            // Other HID: R/U = right stick when U is present (5+ axes), else Z/R; Z/V = triggers.
            if (IsPlayStation && caps.wNumAxes >= 4)
            {
                double rx = NormAxis(ji.dwZpos, caps.wZmin, caps.wZmax);
                double ry = -NormAxis(ji.dwRpos, caps.wRmin, caps.wRmax);
                ProcessRightStick((short)(rx * 32767), (short)(ry * 32767));

                // Needs six axes and a valid U range; otherwise triggers are left unchanged for
                // this reading.
                if (caps.wNumAxes >= 6 && caps.wUmax > caps.wUmin)
                {
                    double lt = NormAxis(ji.dwUpos, caps.wUmin, caps.wUmax);
                    double rt = NormAxis(ji.dwVpos, caps.wVmin, caps.wVmax);

                    // Take the first reading as the triggers' rest point.
                    if (!_triggersCalibrated)
                    {
                        // Captured once per connection, so a trigger held down at the first
                        // reading makes that position read as zero.
                        _triggerRestL = lt; _triggerRestR = rt;
                        _triggersCalibrated = true;
                    }

                    // Remap: seed value (rest) → 0, physical max (1.0) → 1.0
                    double adjLT = Math.Clamp((lt - _triggerRestL) / (1.0 - _triggerRestL + 0.001), 0, 1);
                    double adjRT = Math.Clamp((rt - _triggerRestR) / (1.0 - _triggerRestR + 0.001), 0, 1);

                    ProcessTriggers((byte)Math.Clamp(adjLT * 255, 0, 255),
                                   (byte)Math.Clamp(adjRT * 255, 0, 255));
                }
            }
            else if (caps.wNumAxes >= 4)
            {
                // Both on NormAxis's -1..1 scale before scaling to ±32767.
                double rx, ry;
                // Prefer R/U; fall back to Z/R
                if (caps.wUmax > caps.wUmin && caps.wNumAxes >= 5)
                {
                    rx = NormAxis(ji.dwRpos, caps.wRmin, caps.wRmax);
                    ry = -NormAxis(ji.dwUpos, caps.wUmin, caps.wUmax);
                }
                else
                {
                    rx = NormAxis(ji.dwZpos, caps.wZmin, caps.wZmax);
                    ry = -NormAxis(ji.dwRpos, caps.wRmin, caps.wRmax);
                }
                ProcessRightStick((short)(rx * 32767), (short)(ry * 32767));

                // Z/V are triggers on many XInput-compat HID devices
                if (caps.wNumAxes >= 6 && caps.wVmax > caps.wVmin)
                {
                    // The left trigger reads Z here, the same axis the Z/R branch above uses for
                    // rx when U is unavailable.
                    double lt = NormAxis(ji.dwZpos, caps.wZmin, caps.wZmax);
                    double rt = NormAxis(ji.dwVpos, caps.wVmin, caps.wVmax);
                    // Maps -1..1 to 0..255: -1 gives 0, 0 gives 127 and 1 gives 255.
                    ProcessTriggers((byte)Math.Clamp((lt + 1) * 127.5, 0, 255),
                                    (byte)Math.Clamp((rt + 1) * 127.5, 0, 255));
                }
            }

            // POV hat (DualSense D-pad is reported as POV)
            ProcessWinMMPOV(ji.dwPOV);

            // Buttons: map raw bit flags to standard ushort bitmask
            ushort mapped = 0;
            // Raw bits 0x40, 0x80 and 0x1000 are not mapped; the D-pad comes only from the POV
            // hat, so this mask never holds D-pad bits.
            if ((ji.dwButtons & 0x00000001) != 0) mapped |= X_BUTTON;         // Square / X
            if ((ji.dwButtons & 0x00000002) != 0) mapped |= A_BUTTON;         // Cross  / A
            if ((ji.dwButtons & 0x00000004) != 0) mapped |= B_BUTTON;         // Circle / B
            if ((ji.dwButtons & 0x00000008) != 0) mapped |= Y_BUTTON;         // Triangle/ Y
            if ((ji.dwButtons & 0x00000010) != 0) mapped |= LEFT_SHOULDER;
            if ((ji.dwButtons & 0x00000020) != 0) mapped |= RIGHT_SHOULDER;
            if ((ji.dwButtons & 0x00000100) != 0) mapped |= BACK;             // Create/Select
            if ((ji.dwButtons & 0x00000200) != 0) mapped |= START;            // Options/Start
            if ((ji.dwButtons & 0x00000400) != 0) mapped |= LEFT_THUMB;       // L3
            if ((ji.dwButtons & 0x00000800) != 0) mapped |= RIGHT_THUMB;      // R3
            // Shares the XInput edge detection, so each press raises ButtonPressed once per
            // transition.
            ProcessButtons(mapped);

            // Touchpad click (bit 13 on DualSense) → fire TouchpadClick event
            bool touchPressed = (ji.dwButtons & 0x00002000u) != 0;
            bool wasPressed   = _touchpadPreviouslyPressed;
            _touchpadPreviouslyPressed = touchPressed;
            // Raises only on transitions, matching the other buttons.
            if (touchPressed && !wasPressed)
            {
                try { ButtonPressed?.Invoke(GamepadButton.TouchpadClick); } catch { }
            }
            else if (!touchPressed && wasPressed)
            {
                try { ButtonReleased?.Invoke(GamepadButton.TouchpadClick); } catch { }
            }
        }

        /// <summary>
        /// Decode POV hat value to DPAD flags and fire navigation events on change.
        /// POV: centidegrees CW (0=N,9000=E,18000=S,27000=W) or 65535 = released.
        /// </summary>
        private void ProcessWinMMPOV(uint pov)
        {
            // An unchanged hat value ends here, so a held direction raises nothing more; repeats
            // come from ProcessDpadRepeat.
            if (pov == _winmmPreviousPOV) return;

            // Compares masks rather than angles, so only directions whose bit flips raise events.
            // Example: 0 (up) to 4500 (up-right) presses only Right and starts repeat for Right;
            // moving on to 9000 releases Up, which leaves the repeat running because Right is
            // held.
            var prevDpad = POVToDpad(_winmmPreviousPOV);
            var nextDpad = POVToDpad(pov);

            // Fire press/release for each DPAD direction that changed
            GamepadButton[] dpadButtons = { GamepadButton.DPadUp, GamepadButton.DPadDown, GamepadButton.DPadLeft, GamepadButton.DPadRight };
            // Checked in the order up, down, left, right, so releases and presses from one change
            // interleave in that order.
            foreach (var btn in dpadButtons)
            {
                byte flag    = DpadFlag(btn);
                bool wasOn   = (prevDpad & flag) != 0;
                bool isOn    = (nextDpad & flag) != 0;
                if (!wasOn && isOn)
                {
                    try { ButtonPressed?.Invoke(btn); } catch { }
                    StartDpadRepeatIfNeeded(btn);
                }
                else if (wasOn && !isOn)
                {
                    try { ButtonReleased?.Invoke(btn); } catch { }
                    StopDpadRepeatIfNeeded(btn);
                }
            }

            // Stored after the events fire, so the next call compares against this value.
            _winmmPreviousPOV = pov;
        }

        /// <summary>Convert POV centidegree value to DPAD_UP/DOWN/LEFT/RIGHT bitmask.</summary>
        private static byte POVToDpad(uint pov)
        {
            // Only the eight exact 45° multiples are recognised; any other angle, values above
            // 36000 and 0xFFFF read as no direction.
            if (pov == 0xFFFF || pov > 36000) return 0;
            return (byte)(pov switch
            {
                0       => DPAD_UP,
                4500    => DPAD_UP   | DPAD_RIGHT,
                9000    => DPAD_RIGHT,
                13500   => DPAD_DOWN | DPAD_RIGHT,
                18000   => DPAD_DOWN,
                22500   => DPAD_DOWN | DPAD_LEFT,
                27000   => DPAD_LEFT,
                31500   => DPAD_UP   | DPAD_LEFT,
                _       => 0
            });
        }

        /// <summary>
        /// The four D-pad bits are all below 0x10, so narrowing to a byte keeps them; non-D-pad
        /// buttons give 0.
        /// </summary>
        private static byte DpadFlag(GamepadButton btn) => (byte)(btn switch
        {
            GamepadButton.DPadUp    => DPAD_UP,
            GamepadButton.DPadDown  => DPAD_DOWN,
            GamepadButton.DPadLeft  => DPAD_LEFT,
            GamepadButton.DPadRight => DPAD_RIGHT,
            _                       => 0
        });

        /// <summary>
        /// Expects an already lowercased name. Any name match wins; otherwise any device with at
        /// least 13 buttons and 6 axes also counts, whatever its name.
        /// </summary>
        private static bool DetectPlayStation(string nameLower, uint numButtons, uint numAxes)
        {
            // DualSense reports as "Wireless Controller"; older DualShock as "DUALSHOCK"
            if (nameLower.Contains("dualsense") || nameLower.Contains("dualshock") ||
                nameLower.Contains("ps5")       || nameLower.Contains("ps4")       ||
                nameLower.Contains("sony")      || nameLower.Contains("playstation"))
                return true;

            // "Wireless Controller" is the generic DualSense/DualShock WinMM name
            if (nameLower.Contains("wireless controller")) return true;

            // Heuristic: DualSense has 13+ buttons and 6+ axes
            if (numButtons >= 13 && numAxes >= 6) return true;

            return false;
        }

        /// <summary>Probe WinMM joystick devices and return true if any is a PlayStation controller.</summary>
        private bool ProbeForPlayStationViaWinMM()
        {
            // Stops at the first matching WinMM id in 0..3, so a true result means such a device
            // is attached, not that it is the XInput controller at _controllerIndex; it also sets
            // ControllerName.
            try
            {
                uint n = joyGetNumDevs();
                for (uint id = 0; id < Math.Min(n, 4); id++)
                {
                    var caps = default(JOYCAPSW);
                    if (joyGetDevCapsW(id, ref caps, (uint)Marshal.SizeOf<JOYCAPSW>()) == JOYERR_NOERROR)
                    {
                        if (DetectPlayStation((caps.szPname ?? "").ToLowerInvariant(), caps.wNumButtons, caps.wNumAxes))
                        {
                            ControllerName = caps.szPname ?? "DualSense";
                            return true;
                        }
                    }
                }
            }
            catch { }
            // Any exception during the scan counts as no PlayStation device.
            return false;
        }

        /// <summary>Normalize raw axis value to [-1, 1].</summary>
        private static double NormAxis(uint val, uint min, uint max)
        {
            // A zero or inverted range gives 0, a centered axis. Example for range 0..65535: 0
            // gives -1, 65535 gives 1, and 32767 gives just below 0.
            if (max <= min) return 0;
            return (((double)val - min) / (max - min)) * 2.0 - 1.0;
        }

        // ── Common processing (used by both backends) ─────────────────────────
        private void ProcessButtons(ushort current)
        {
            // Equal masks skip the scan.
            if (current == _previousButtons) return;

            // Example: previous A (0x1000) and current A+B (0x3000) give newlyPressed 0x2000 (B)
            // and newlyReleased 0.
            var newlyPressed  = (ushort)(current & ~_previousButtons);
            var newlyReleased = (ushort)(~current & _previousButtons);

            // Events follow the order Enum.GetValues returns; buttons that ButtonToMask maps to 0
            // never match here.
            foreach (GamepadButton btn in Enum.GetValues<GamepadButton>())
            {
                ushort mask = ButtonToMask(btn);
                if ((newlyPressed & mask) != 0)
                {
                    try { ButtonPressed?.Invoke(btn); } catch { }
                    // A new D-pad press here replaces the repeating direction with the newest one.
                    StartDpadRepeatIfNeeded(btn);
                }
                if ((newlyReleased & mask) != 0)
                {
                    try { ButtonReleased?.Invoke(btn); } catch { }
                    StopDpadRepeatIfNeeded(btn);
                }
            }
            // Saved after the events, so IsRightShoulderHeld reports the new mask only once all
            // handlers have run.
            _previousButtons = current;
        }

        /// <summary>
        /// Properties and event change only when an axis moves by more than 0.01; smaller moves
        /// keep the old values.
        /// </summary>
        private void ProcessLeftStick(short rawX, short rawY)
        {
            var (nx, ny) = ApplyDeadzone(rawX, rawY, DEADZONE_LEFT);
            if (Math.Abs(nx - LeftStickX) > 0.01 || Math.Abs(ny - LeftStickY) > 0.01)
            {
                LeftStickX = nx; LeftStickY = ny;
                try { LeftStickMoved?.Invoke(nx, ny); } catch { }
            }
        }

        private void ProcessRightStick(short rawX, short rawY)
        {
            var (nx, ny) = ApplyDeadzone(rawX, rawY, DEADZONE_RIGHT);
            // Unlike the left stick, the properties refresh on every reading; only the event is
            // filtered by the 0.01 change.
            bool changed = Math.Abs(nx - RightStickX) > 0.01 || Math.Abs(ny - RightStickY) > 0.01;
            RightStickX      = nx;
            RightStickY      = ny;
            RightStickMagnitude = Math.Sqrt(nx * nx + ny * ny);
            // Atan2(x, y) puts 0° straight up and 90° to the right; adding 360 and taking the
            // remainder keeps 0..360. Example: (-0.7, 0.7) gives -45 + 360 = 315. Below magnitude
            // 0.3 the angle is -1 even outside the deadzone.
            RightStickAngle  = RightStickMagnitude > 0.3
                ? (Math.Atan2(nx, ny) * (180.0 / Math.PI) + 360.0) % 360.0
                : -1.0;
            if (changed)
            {
                try { RightStickMoved?.Invoke(nx, ny); } catch { }
            }
        }

        private void ProcessTriggers(byte leftRaw, byte rightRaw)
        {
            // A pair within 4 raw units of the last reported pair on both sides is dropped.
            if (Math.Abs(leftRaw  - _previousLeftTrigger)  < 5 &&
                Math.Abs(rightRaw - _previousRightTrigger) < 5) return;

            _previousLeftTrigger  = leftRaw;
            _previousRightTrigger = rightRaw;
            // Example: raw 20 gives 0; raw 128 gives about 0.502.
            LeftTrigger  = leftRaw  > TRIGGER_THRESHOLD ? leftRaw  / 255.0 : 0;
            RightTrigger = rightRaw > TRIGGER_THRESHOLD ? rightRaw / 255.0 : 0;
            try { TriggersChanged?.Invoke(LeftTrigger, RightTrigger); } catch { }
        }

        // ── D-pad auto-repeat ────────────────────────────────────────────────
        private void StartDpadRepeatIfNeeded(GamepadButton btn)
        {
            // Restarting both timers makes each new press wait the full delay again before
            // repeating.
            if (btn is GamepadButton.DPadUp or GamepadButton.DPadDown
                    or GamepadButton.DPadLeft or GamepadButton.DPadRight)
            {
                _heldDpadButton    = btn;
                _dpadHoldTimer.Restart();
                _dpadRepeatTimer.Restart();
                _dpadRepeatStarted = false;
            }
        }

        private void StopDpadRepeatIfNeeded(GamepadButton btn)
        {
            // Releasing a direction other than the one being repeated leaves the repeat running.
            if (btn is GamepadButton.DPadUp or GamepadButton.DPadDown
                    or GamepadButton.DPadLeft or GamepadButton.DPadRight
                   && _heldDpadButton == btn)
                ResetDpadRepeat();
        }

        /// <summary>
        /// Called once per PollLoop tick, so repeats land on tick boundaries. Example: press at 0
        /// ms; the first tick at or after 400 ms raises NavigationRepeat, then one per tick once
        /// 120 ms have passed since the previous repeat.
        /// </summary>
        private void ProcessDpadRepeat()
        {
            if (_heldDpadButton == null) return;

            if (!_dpadRepeatStarted)
            {
                if (_dpadHoldTimer.ElapsedMilliseconds >= REPEAT_DELAY_MS)
                {
                    _dpadRepeatStarted = true;
                    // Restarted here so the 120 ms cadence counts from the first repeat, not from
                    // the press.
                    _dpadRepeatTimer.Restart();
                    try { NavigationRepeat?.Invoke(_heldDpadButton.Value); } catch { }
                }
            }
            else if (_dpadRepeatTimer.ElapsedMilliseconds >= REPEAT_RATE_MS)
            {
                _dpadRepeatTimer.Restart();
                try { NavigationRepeat?.Invoke(_heldDpadButton.Value); } catch { }
            }
        }

        /// <summary>
        /// Reset, unlike Restart, leaves both timers stopped at zero until the next D-pad press.
        /// </summary>
        private void ResetDpadRepeat()
        {
            _heldDpadButton    = null;
            _dpadHoldTimer.Reset();
            _dpadRepeatTimer.Reset();
            _dpadRepeatStarted = false;
        }

        /// <summary>
        /// Uses the stick's radius, so the deadzone is circular and direction is kept while
        /// magnitude is rescaled from the deadzone edge to full. Example: raw (16000, 0) with the
        /// left deadzone 7849 gives (16000−7849)/(32767−7849) ≈ 0.327, so the result is (0.327, 0).
        /// </summary>
        private static (double nx, double ny) ApplyDeadzone(short rawX, short rawY, short deadzone)
        {
            double x   = rawX,  y   = rawY;
            double mag = Math.Sqrt(x * x + y * y);
            if (mag < deadzone) return (0, 0);
            // mag is at least the deadzone here, which is positive for both callers, so the
            // division never uses 0; raw -32768 gives a factor capped at 1, and the clamps keep
            // -1..1.
            double normalized = Math.Min((mag - deadzone) / (32767.0 - deadzone), 1.0) / mag;
            return (Math.Clamp(x * normalized, -1, 1), Math.Clamp(y * normalized, -1, 1));
        }

        /// <summary>
        /// Any value not listed, including TouchpadClick, gives 0 and is skipped by ProcessButtons.
        /// </summary>
        private static ushort ButtonToMask(GamepadButton button) => button switch
        {
            GamepadButton.A             => A_BUTTON,
            GamepadButton.B             => B_BUTTON,
            GamepadButton.X             => X_BUTTON,
            GamepadButton.Y             => Y_BUTTON,
            GamepadButton.DPadUp        => DPAD_UP,
            GamepadButton.DPadDown      => DPAD_DOWN,
            GamepadButton.DPadLeft      => DPAD_LEFT,
            GamepadButton.DPadRight     => DPAD_RIGHT,
            GamepadButton.LeftShoulder  => LEFT_SHOULDER,
            GamepadButton.RightShoulder => RIGHT_SHOULDER,
            GamepadButton.Start         => START,
            GamepadButton.Back          => BACK,
            GamepadButton.LeftThumb     => LEFT_THUMB,
            GamepadButton.RightThumb    => RIGHT_THUMB,
            _                           => 0
        };

        /// <summary>
        /// Repeated calls do nothing; the first stops the poll loop through Stop.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
            GC.SuppressFinalize(this);
        }
    }
}

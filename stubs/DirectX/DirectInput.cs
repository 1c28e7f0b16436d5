// Stand-in for Managed DirectX 9 DirectInput (Microsoft.DirectX.DirectInput): the keyboard,
// mouse and game-controller devices the game reads. No input hardware is opened. The keyboard
// and mouse take their state from the Windows Forms Control handed to SetCooperativeLevel (its
// key, mouse-move, button and wheel events), so keys and mouse input sent to the game window
// (for example with xdotool under Xvfb) reach the game. Manager lists one stand-in game
// controller with centred axes and no buttons pressed unless a test sets StandInJoystick; its
// force-feedback effects are created, started and stopped and keep their parameters.
// Only the members the game calls are present.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace Microsoft.DirectX
{
    /// <summary>Base of the exceptions the DirectX libraries throw.</summary>
    public class DirectXException : ApplicationException
    {
        public DirectXException() { }
        public DirectXException(string message) : base(message) { }
        public DirectXException(string message, Exception inner) : base(message, inner) { }
    }
}

namespace Microsoft.DirectX.DirectInput
{
    // ------------------------------------------------------------------ exceptions

    /// <summary>Base of the DirectInput exceptions.</summary>
    public class InputException : DirectXException
    {
        public InputException() { }
        public InputException(string message) : base(message) { }
    }

    /// <summary>The device was read or polled while not acquired (DIERR_NOTACQUIRED).</summary>
    public class NotAcquiredException : InputException
    {
        public NotAcquiredException() : base("The device is not acquired.") { }
    }

    /// <summary>Access to the device was lost (DIERR_INPUTLOST).</summary>
    public class InputLostException : InputException
    {
        public InputLostException() : base("Access to the input device has been lost.") { }
    }

    /// <summary>Another application holds the device (DIERR_OTHERAPPHASPRIO).</summary>
    public class OtherApplicationHasPriorityException : InputException
    {
        public OtherApplicationHasPriorityException() : base("Another application has priority.") { }
    }

    // ------------------------------------------------------------------ enumerations

    /// <summary>Keyboard keys, valued as DirectInput scan codes (DIK_*).</summary>
    public enum Key
    {
        Escape = 1,
        D1 = 2, D2 = 3, D3 = 4, D4 = 5, D5 = 6, D6 = 7, D7 = 8, D8 = 9, D9 = 10, D0 = 11,
        Minus = 12,
        Equals = 13,
        Back = 14,
        Tab = 15,
        Q = 16, W = 17, E = 18, R = 19, T = 20, Y = 21, U = 22, I = 23, O = 24, P = 25,
        LeftBracket = 26,
        RightBracket = 27,
        Return = 28,
        LeftControl = 29,
        A = 30, S = 31, D = 32, F = 33, G = 34, H = 35, J = 36, K = 37, L = 38,
        SemiColon = 39,
        Apostrophe = 40,
        Grave = 41,
        LeftShift = 42,
        BackSlash = 43,
        Z = 44, X = 45, C = 46, V = 47, B = 48, N = 49, M = 50,
        Comma = 51,
        Period = 52,
        Slash = 53,
        RightShift = 54,
        Multiply = 55,
        LeftAlt = 56,
        Space = 57,
        Capital = 58,
        F1 = 59, F2 = 60, F3 = 61, F4 = 62, F5 = 63, F6 = 64, F7 = 65, F8 = 66, F9 = 67, F10 = 68,
        Numlock = 69,
        Scroll = 70,
        NumPad7 = 71, NumPad8 = 72, NumPad9 = 73,
        Subtract = 74,
        NumPad4 = 75, NumPad5 = 76, NumPad6 = 77,
        Add = 78,
        NumPad1 = 79, NumPad2 = 80, NumPad3 = 81, NumPad0 = 82,
        Decimal = 83,
        OEM102 = 86,
        F11 = 87,
        F12 = 88,
        F13 = 100, F14 = 101, F15 = 102,
        NumPadEnter = 156,
        RightControl = 157,
        Divide = 181,
        SysRq = 183,
        RightAlt = 184,
        Pause = 197,
        Home = 199,
        UpArrow = 200,
        Up = 200,
        PageUp = 201,
        LeftArrow = 203,
        Left = 203,
        RightArrow = 205,
        Right = 205,
        End = 207,
        DownArrow = 208,
        Down = 208,
        PageDown = 209,
        Insert = 210,
        Delete = 211,
        LeftWindows = 219,
        RightWindows = 220,
        Apps = 221,
    }

    [Flags]
    public enum CooperativeLevelFlags
    {
        Exclusive = 0x01,
        NonExclusive = 0x02,
        Foreground = 0x04,
        Background = 0x08,
    }

    public enum DeviceDataFormat
    {
        Keyboard,
        Mouse,
        Joystick,
    }

    public enum DeviceClass
    {
        GameControl = 4,
    }

    [Flags]
    public enum EnumDevicesFlags
    {
        AttachedOnly = 0x01,
    }

    public enum ParameterHow
    {
        ById = 2,
    }

    [Flags]
    public enum ObjectInstanceFlags
    {
        Actuator = 0x01,
    }

    public enum EffectType
    {
        All = 0,
        ConstantForce = 1,
    }

    [Flags]
    public enum EffectFlags
    {
        ObjectIds = 0x01,
        ObjectOffsets = 0x02,
        Cartesian = 0x10,
        Polar = 0x20,
        Spherical = 0x40,
    }

    /// <summary>Trigger-button values of an effect.</summary>
    public enum Button
    {
        NoTrigger = -1,
    }

    /// <summary>DirectInput constants.</summary>
    public enum DI
    {
        Infinite = -1,
    }

    public static class DInputHelper
    {
        /// <summary>The effect type code: the low byte of an effect-type value (DIEFT_GETTYPE).</summary>
        public static int GetTypeCode(int effectType)
        {
            return effectType & 0xFF;
        }
    }

    /// <summary>Instance GUIDs of the system keyboard and mouse.</summary>
    public static class SystemGuid
    {
        public static readonly Guid Keyboard = new Guid("6f1d2b61-d5a0-11cf-bfc7-444553540000");
        public static readonly Guid Mouse = new Guid("6f1d2b60-d5a0-11cf-bfc7-444553540000");
    }

    // ------------------------------------------------------------------ small value types

    public struct InputRange
    {
        private int min;
        private int max;

        public InputRange(int min, int max)
        {
            this.min = min;
            this.max = max;
        }

        public int Min { get { return min; } set { min = value; } }
        public int Max { get { return max; } set { max = value; } }
    }

    /// <summary>Device capabilities.</summary>
    public struct DeviceCaps
    {
        internal int numberButtons;
        internal bool forceFeedback;

        public int NumberButtons { get { return numberButtons; } }
        public bool ForceFeedback { get { return forceFeedback; } }
    }

    /// <summary>An attached device as listed by Manager.GetDevices.</summary>
    public struct DeviceInstance
    {
        internal Guid instanceGuid;

        public Guid InstanceGuid { get { return instanceGuid; } }
    }

    /// <summary>Devices returned by Manager.GetDevices; enumerates DeviceInstance.</summary>
    public class DeviceList : IEnumerable
    {
        private readonly List<DeviceInstance> items = new List<DeviceInstance>();

        internal DeviceList(IEnumerable<DeviceInstance> instances) { items.AddRange(instances); }

        public int Count { get { return items.Count; } }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    /// <summary>An axis, button or other object of a device.</summary>
    public struct DeviceObjectInstance
    {
        internal int objectId;
        internal int flags;
        internal int offset;

        public int ObjectId { get { return objectId; } }
        /// <summary>ObjectInstanceFlags as int.</summary>
        public int Flags { get { return flags; } }
        /// <summary>Offset of the object in the device's data format.</summary>
        public int Offset { get { return offset; } }
    }

    /// <summary>Objects of a device; enumerates DeviceObjectInstance.</summary>
    public class DeviceObjectList : IEnumerable
    {
        private readonly List<DeviceObjectInstance> items;

        internal DeviceObjectList(List<DeviceObjectInstance> items) { this.items = items; }

        public int Count { get { return items.Count; } }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    /// <summary>A force-feedback effect a device supports.</summary>
    public struct EffectInformation
    {
        internal Guid effectGuid;
        internal int effectType;

        public Guid EffectGuid { get { return effectGuid; } }
        /// <summary>Effect type flags; DInputHelper.GetTypeCode gives the EffectType.</summary>
        public int EffectType { get { return effectType; } }
    }

    /// <summary>Effects returned by Device.GetEffects; enumerates EffectInformation.</summary>
    public class EffectList : IEnumerable
    {
        private readonly List<EffectInformation> items;

        internal EffectList(List<EffectInformation> items) { this.items = items; }

        public int Count { get { return items.Count; } }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    /// <summary>Parameters of a constant-force effect.</summary>
    public struct ConstantForce
    {
        public int Magnitude;
    }

    /// <summary>Parameters of a condition effect (one per axis). The game only allocates them.</summary>
    public struct Condition
    {
    }

    /// <summary>Description of a force-feedback effect.</summary>
    public struct Effect
    {
        public ConstantForce Constant;
        public Condition[] ConditionStruct;

        private int[] axes;
        private int[] direction;

        public EffectType EffectType { get; set; }
        /// <summary>Microseconds; DI.Infinite for no end.</summary>
        public int Duration { get; set; }
        /// <summary>0 to 10000.</summary>
        public int Gain { get; set; }
        public int SamplePeriod { get; set; }
        public int TriggerButton { get; set; }
        public int TriggerRepeatInterval { get; set; }
        public EffectFlags Flags { get; set; }
        public bool UsesEnvelope { get; set; }

        public void SetAxes(int[] axes) { this.axes = axes == null ? null : (int[])axes.Clone(); }
        public int[] GetAxes() { return axes == null ? null : (int[])axes.Clone(); }

        public void SetDirection(int[] direction) { this.direction = direction == null ? null : (int[])direction.Clone(); }
        public int[] GetDirection() { return direction == null ? null : (int[])direction.Clone(); }
    }

    /// <summary>Play status of an effect.</summary>
    public struct EffectStatus
    {
        internal bool playing;

        public bool Playing { get { return playing; } }
    }

    /// <summary>
    /// A force-feedback effect on a device. It makes no force; it keeps its parameters and plays
    /// for Duration times the iterations given to Start (or until Stop when either is infinite).
    /// </summary>
    public class EffectObject : IDisposable
    {
        private readonly Guid effectGuid;
        private Effect parameters;
        private readonly Stopwatch clock = new Stopwatch();
        private long playMicroseconds; // -1: until stopped
        private bool disposed;

        public EffectObject(Guid effectGuid, Effect parameters, Device device)
        {
            if (device == null) throw new ArgumentNullException("device");
            this.effectGuid = effectGuid;
            this.parameters = parameters;
        }

        public Guid EffectGuid { get { return effectGuid; } }

        /// <summary>The parameters the effect was created with.</summary>
        public void GetParameters(ref Effect effect)
        {
            effect = parameters;
        }

        public EffectStatus EffectStatus
        {
            get { return new EffectStatus { playing = IsRunning() }; }
        }

        /// <summary>Starts (or restarts) the effect; iterations -1 (DI.Infinite) repeats until Stop.</summary>
        public void Start(int iterations)
        {
            if (disposed) throw new ObjectDisposedException("EffectObject");
            if (iterations == (int)DI.Infinite || parameters.Duration == (int)DI.Infinite)
                playMicroseconds = -1;
            else
                playMicroseconds = (long)Math.Max(0, parameters.Duration) * Math.Max(1, iterations);
            clock.Restart();
        }

        public void Stop()
        {
            clock.Reset();
        }

        public void Dispose()
        {
            clock.Reset();
            disposed = true;
        }

        private bool IsRunning()
        {
            if (!clock.IsRunning) return false;
            if (playMicroseconds < 0) return true;
            if (clock.Elapsed.Ticks / 10 < playMicroseconds) return true;
            clock.Reset();
            return false;
        }
    }

    // ------------------------------------------------------------------ device states

    /// <summary>Snapshot of the keyboard: true for each key held down.</summary>
    public class KeyboardState
    {
        private readonly bool[] keys;

        internal KeyboardState(bool[] keys) { this.keys = keys; }

        public bool this[Key key]
        {
            get
            {
                int i = (int)key;
                return i >= 0 && i < keys.Length && keys[i];
            }
        }
    }

    /// <summary>Mouse movement since the previous read (X, Y; Z is the wheel, 120 per notch) and buttons.</summary>
    public struct MouseState
    {
        internal int x, y, z;
        internal byte[] buttons;

        public int X { get { return x; } }
        public int Y { get { return y; } }
        public int Z { get { return z; } }

        /// <summary>One byte per button (left, right, middle, X1, X2, ...); 0x80 while pressed.</summary>
        public byte[] GetMouseButtons()
        {
            return buttons == null ? new byte[8] : (byte[])buttons.Clone();
        }
    }

    /// <summary>Joystick axes (in the range set on the device) and buttons.</summary>
    public struct JoystickState
    {
        internal int x, y, z, rz;
        internal byte[] buttons;

        public int X { get { return x; } }
        public int Y { get { return y; } }
        public int Z { get { return z; } }
        public int Rz { get { return rz; } }

        /// <summary>One byte per button; 0x80 while pressed.</summary>
        public byte[] GetButtons()
        {
            return buttons == null ? new byte[128] : (byte[])buttons.Clone();
        }
    }

    /// <summary>
    /// The stand-in game controller's physical state, for tests to set. Axes are fractions of the
    /// half-range from the centre (-1..1, 0 = centred) and are reported in the range the game set
    /// on the device; Buttons[i] true means button i is held.
    /// </summary>
    public static class StandInJoystick
    {
        public const int ButtonCount = 10;
        public static readonly Guid InstanceGuid = new Guid("a5c0ff1e-0000-4000-8000-6a6f79737469");
        public static readonly Guid ConstantForceGuid = new Guid("13541c20-8e33-11d0-9ad0-00a0c9a06e35");

        /// <summary>False hides the controller from Manager.GetDevices.</summary>
        public static bool Attached = true;
        /// <summary>Whether the controller reports force feedback.</summary>
        public static bool ForceFeedback = true;

        public static float X, Y, Z, Rz;
        public static readonly bool[] Buttons = new bool[ButtonCount];

        /// <summary>Centres the axes and releases the buttons.</summary>
        public static void Reset()
        {
            X = Y = Z = Rz = 0f;
            Array.Clear(Buttons, 0, Buttons.Length);
        }
    }

    /// <summary>Device properties.</summary>
    public class DeviceProperties
    {
        private readonly Device device;

        internal DeviceProperties(Device device) { this.device = device; }

        public bool AxisModeAbsolute { get; set; }
        public bool AutoCenter { get; set; }

        public string ProductName
        {
            get { return device.productName; }
        }

        /// <summary>Sets the range an axis reports in.</summary>
        public void SetRange(ParameterHow how, int obj, InputRange range)
        {
            device.SetAxisRange(obj, range);
        }
    }

    // ------------------------------------------------------------------ manager and device

    public static class Manager
    {
        /// <summary>Lists the stand-in game controller (while StandInJoystick.Attached).</summary>
        public static DeviceList GetDevices(DeviceClass deviceClass, EnumDevicesFlags flags)
        {
            var list = new List<DeviceInstance>();
            if (deviceClass == DeviceClass.GameControl && StandInJoystick.Attached)
                list.Add(new DeviceInstance { instanceGuid = StandInJoystick.InstanceGuid });
            return new DeviceList(list);
        }
    }

    /// <summary>
    /// An input device: the system keyboard (SystemGuid.Keyboard), the system mouse
    /// (SystemGuid.Mouse) or the stand-in game controller.
    /// </summary>
    public class Device : IDisposable
    {
        private enum Kind { Keyboard, Mouse, Joystick }

        // Joystick object ids: DIDFT_ABSAXIS (2) or DIDFT_PSHBUTTON (4) with the instance in bits 8..23.
        private const int AbsAxis = 0x02, PushButton = 0x04, FFActuator = 0x01000000;
        private static readonly int[] AxisIds = { (0 << 8) | AbsAxis, (1 << 8) | AbsAxis, (2 << 8) | AbsAxis, (5 << 8) | AbsAxis };
        private static readonly int[] AxisOffsets = { 0, 4, 8, 20 };   // X, Y, Z, Rz in DIJOYSTATE

        private readonly Kind kind;
        private readonly DeviceProperties properties;
        internal readonly string productName;
        private bool acquired;
        private bool disposed;
        private Control control;

        // keyboard
        private readonly bool[] keys = new bool[256];
        // mouse
        private readonly byte[] mouseButtons = new byte[8];
        private int mouseDx, mouseDy, mouseDz;
        private System.Drawing.Point lastMouse;
        private bool haveLastMouse;
        // joystick
        private readonly InputRange[] axisRanges = new InputRange[4];

        public Device(Guid instanceGuid)
        {
            if (instanceGuid == SystemGuid.Keyboard) { kind = Kind.Keyboard; productName = "Keyboard"; }
            else if (instanceGuid == SystemGuid.Mouse) { kind = Kind.Mouse; productName = "Mouse"; }
            else if (instanceGuid == StandInJoystick.InstanceGuid) { kind = Kind.Joystick; productName = "Stand-in Game Controller"; }
            else throw new InputException("Device not registered.");

            properties = new DeviceProperties(this);
            for (int i = 0; i < axisRanges.Length; i++)
                axisRanges[i] = new InputRange(0, 65535);
        }

        public DeviceProperties Properties { get { return properties; } }

        public DeviceCaps Caps
        {
            get
            {
                var caps = new DeviceCaps();
                switch (kind)
                {
                    case Kind.Keyboard: caps.numberButtons = 128; break;
                    case Kind.Mouse: caps.numberButtons = 3; break;
                    default:
                        caps.numberButtons = StandInJoystick.ButtonCount;
                        caps.forceFeedback = StandInJoystick.ForceFeedback;
                        break;
                }
                return caps;
            }
        }

        /// <summary>The controller's axes (X, Y, Z, Rz; X and Y are force-feedback actuators) and buttons.</summary>
        public DeviceObjectList Objects
        {
            get
            {
                var list = new List<DeviceObjectInstance>();
                if (kind == Kind.Joystick)
                {
                    bool ff = StandInJoystick.ForceFeedback;
                    for (int i = 0; i < AxisIds.Length; i++)
                    {
                        bool actuator = ff && i < 2;
                        list.Add(new DeviceObjectInstance
                        {
                            objectId = AxisIds[i] | (actuator ? FFActuator : 0),
                            flags = actuator ? (int)ObjectInstanceFlags.Actuator : 0,
                            offset = AxisOffsets[i],
                        });
                    }
                    for (int b = 0; b < StandInJoystick.ButtonCount; b++)
                        list.Add(new DeviceObjectInstance { objectId = (b << 8) | PushButton, offset = 48 + b });
                }
                return new DeviceObjectList(list);
            }
        }

        /// <summary>The controller offers a constant force when it reports force feedback.</summary>
        public EffectList GetEffects(EffectType type)
        {
            var list = new List<EffectInformation>();
            if (kind == Kind.Joystick && StandInJoystick.ForceFeedback &&
                (type == EffectType.All || type == EffectType.ConstantForce))
            {
                list.Add(new EffectInformation
                {
                    effectGuid = StandInJoystick.ConstantForceGuid,
                    effectType = (int)EffectType.ConstantForce,
                });
            }
            return new EffectList(list);
        }

        public void SetDataFormat(DeviceDataFormat format)
        {
            CheckDisposed();
        }

        /// <summary>
        /// Binds the device to the window. The keyboard and mouse follow that control's input
        /// events from here on.
        /// </summary>
        public void SetCooperativeLevel(Control parent, CooperativeLevelFlags flags)
        {
            CheckDisposed();
            if (parent == null) throw new ArgumentNullException("parent");
            if (parent == control) return;
            Unhook();
            control = parent;
            Hook();
        }

        public void Acquire()
        {
            CheckDisposed();
            acquired = true;
        }

        public void Unacquire()
        {
            acquired = false;
            ClearInput();
        }

        public void Poll()
        {
            CheckReadable();
        }

        public KeyboardState GetCurrentKeyboardState()
        {
            CheckReadable();
            lock (keys) return new KeyboardState((bool[])keys.Clone());
        }

        /// <summary>Movement since the previous read, and the buttons now.</summary>
        public MouseState CurrentMouseState
        {
            get
            {
                CheckReadable();
                var state = new MouseState();
                lock (mouseButtons)
                {
                    state.x = mouseDx; state.y = mouseDy; state.z = mouseDz;
                    mouseDx = mouseDy = mouseDz = 0;
                    state.buttons = (byte[])mouseButtons.Clone();
                }
                return state;
            }
        }

        public JoystickState CurrentJoystickState
        {
            get
            {
                CheckReadable();
                var state = new JoystickState();
                state.x = AxisValue(0, StandInJoystick.X);
                state.y = AxisValue(1, StandInJoystick.Y);
                state.z = AxisValue(2, StandInJoystick.Z);
                state.rz = AxisValue(3, StandInJoystick.Rz);
                state.buttons = new byte[128];
                for (int i = 0; i < StandInJoystick.Buttons.Length && i < 128; i++)
                    state.buttons[i] = StandInJoystick.Buttons[i] ? (byte)0x80 : (byte)0;
                return state;
            }
        }

        public void Dispose()
        {
            Unhook();
            acquired = false;
            disposed = true;
        }

        // -------------------------------------------------------------- internals

        internal void SetAxisRange(int objectId, InputRange range)
        {
            int id = objectId & 0x00FFFFFF;
            for (int i = 0; i < AxisIds.Length; i++)
                if (AxisIds[i] == id) axisRanges[i] = range;
        }

        private int AxisValue(int axis, float fraction)
        {
            InputRange r = axisRanges[axis];
            if (fraction > 1f) fraction = 1f;
            if (fraction < -1f) fraction = -1f;
            double centre = (r.Min + (double)r.Max) / 2.0;
            double half = (r.Max - (double)r.Min) / 2.0;
            int v = (int)Math.Round(centre + fraction * half);
            return Math.Max(r.Min, Math.Min(r.Max, v));
        }

        private void CheckDisposed()
        {
            if (disposed) throw new ObjectDisposedException("Device");
        }

        private void CheckReadable()
        {
            CheckDisposed();
            if (!acquired) throw new NotAcquiredException();
        }

        private void ClearInput()
        {
            lock (keys) Array.Clear(keys, 0, keys.Length);
            lock (mouseButtons)
            {
                Array.Clear(mouseButtons, 0, mouseButtons.Length);
                mouseDx = mouseDy = mouseDz = 0;
                haveLastMouse = false;
            }
        }

        private void Hook()
        {
            if (control == null) return;
            Form form = control as Form;
            if (kind == Kind.Keyboard)
            {
                KeyMessageFilter.Install();
                KeyMessageFilter.Unfocused += OnUnfocusedKey;
                control.KeyDown += OnKeyDown;
                control.KeyUp += OnKeyUp;
            }
            else if (kind == Kind.Mouse)
            {
                control.MouseMove += OnMouseMove;
                control.MouseDown += OnMouseDown;
                control.MouseUp += OnMouseUp;
                control.MouseWheel += OnMouseWheel;
            }
            else return;
            control.LostFocus += OnFocusLost;
            if (form != null) form.Deactivate += OnFocusLost;
        }

        private void Unhook()
        {
            if (control == null) return;
            KeyMessageFilter.Unfocused -= OnUnfocusedKey;
            control.KeyDown -= OnKeyDown;
            control.KeyUp -= OnKeyUp;
            control.MouseMove -= OnMouseMove;
            control.MouseDown -= OnMouseDown;
            control.MouseUp -= OnMouseUp;
            control.MouseWheel -= OnMouseWheel;
            control.LostFocus -= OnFocusLost;
            Form form = control as Form;
            if (form != null) form.Deactivate -= OnFocusLost;
            control = null;
            ClearInput();
        }

        private void OnFocusLost(object sender, EventArgs e)
        {
            ClearInput();
        }

        private void OnKeyDown(object sender, KeyEventArgs e) { SetKey(e, true); }
        private void OnKeyUp(object sender, KeyEventArgs e) { SetKey(e, false); }

        // DirectInput reads the keyboard while the application is in front, also when no control
        // of it has the focus (as under Mono after a modal dialog has closed); a key released while
        // any window of the application has the focus reads as released.
        private void OnUnfocusedKey(Keys keyData, bool down)
        {
            if (!down || control.ContainsFocus || Form.ActiveForm == null || Form.ActiveForm == control.FindForm())
                SetKey(new KeyEventArgs(keyData), down);
        }

        private void SetKey(KeyEventArgs e, bool down)
        {
            int code = KeyMap.ToScanCode(e.KeyCode, KeyMessageFilter.LastKeyLParam);
            lock (keys)
            {
                if (code > 0 && code < keys.Length) keys[code] = down;
                // A shift or control release missed while the window was unfocused must not
                // leave the key stuck.
                Keys mods = e.Modifiers;
                if ((mods & Keys.Shift) == 0 && e.KeyCode != Keys.ShiftKey)
                    keys[(int)Key.LeftShift] = keys[(int)Key.RightShift] = false;
                if ((mods & Keys.Control) == 0 && e.KeyCode != Keys.ControlKey)
                    keys[(int)Key.LeftControl] = keys[(int)Key.RightControl] = false;
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            lock (mouseButtons)
            {
                if (haveLastMouse)
                {
                    mouseDx += e.X - lastMouse.X;
                    mouseDy += e.Y - lastMouse.Y;
                }
                lastMouse = e.Location;
                haveLastMouse = true;
            }
        }

        private void OnMouseDown(object sender, MouseEventArgs e) { SetButton(e.Button, true); }
        private void OnMouseUp(object sender, MouseEventArgs e) { SetButton(e.Button, false); }

        private void SetButton(MouseButtons button, bool down)
        {
            int i;
            switch (button)
            {
                case MouseButtons.Left: i = 0; break;
                case MouseButtons.Right: i = 1; break;
                case MouseButtons.Middle: i = 2; break;
                case MouseButtons.XButton1: i = 3; break;
                case MouseButtons.XButton2: i = 4; break;
                default: return;
            }
            lock (mouseButtons) mouseButtons[i] = down ? (byte)0x80 : (byte)0;
        }

        private void OnMouseWheel(object sender, MouseEventArgs e)
        {
            lock (mouseButtons) mouseDz += e.Delta;
        }
    }

    /// <summary>
    /// Remembers the lParam of the latest key message so that left and right Shift/Control/Alt,
    /// which Windows Forms reports with one key code, can be told apart by their scan code.
    /// </summary>
    internal sealed class KeyMessageFilter : IMessageFilter
    {
        private const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
        private static bool installed;

        [ThreadStatic] private static long lastKeyLParam;

        internal static long LastKeyLParam { get { return lastKeyLParam; } }

        /// <summary>Key messages sent to no window (no control of the application has the focus),
        /// and key releases sent to any window of the application, its dialogs included.</summary>
        internal static event Action<Keys, bool> Unfocused;

        internal static void Install()
        {
            if (installed) return;
            installed = true;
            Application.AddMessageFilter(new KeyMessageFilter());
        }

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg == WM_KEYDOWN || m.Msg == WM_KEYUP || m.Msg == WM_SYSKEYDOWN || m.Msg == WM_SYSKEYUP)
            {
                lastKeyLParam = m.LParam.ToInt64();
                bool down = m.Msg == WM_KEYDOWN || m.Msg == WM_SYSKEYDOWN;
                if ((m.HWnd == IntPtr.Zero || !down) && Unfocused != null)
                    Unfocused(((Keys)m.WParam.ToInt32() & Keys.KeyCode) | Control.ModifierKeys, down);
            }
            return false;
        }
    }

    /// <summary>Windows Forms key codes to DirectInput scan codes.</summary>
    internal static class KeyMap
    {
        private static readonly Dictionary<Keys, Key> map = Build();

        private static Dictionary<Keys, Key> Build()
        {
            var m = new Dictionary<Keys, Key>();
            for (int i = 0; i < 26; i++)
                m[Keys.A + i] = (Key)Enum.Parse(typeof(Key), ((char)('A' + i)).ToString());
            for (int i = 0; i < 10; i++)
            {
                m[Keys.D0 + i] = (Key)Enum.Parse(typeof(Key), "D" + i);
                m[Keys.NumPad0 + i] = (Key)Enum.Parse(typeof(Key), "NumPad" + i);
            }
            for (int i = 0; i < 15; i++)
                m[Keys.F1 + i] = (Key)Enum.Parse(typeof(Key), "F" + (i + 1));

            m[Keys.Escape] = Key.Escape;
            m[Keys.OemMinus] = Key.Minus;
            m[Keys.Oemplus] = Key.Equals;
            m[Keys.Back] = Key.Back;
            m[Keys.Tab] = Key.Tab;
            m[Keys.OemOpenBrackets] = Key.LeftBracket;
            m[Keys.OemCloseBrackets] = Key.RightBracket;
            m[Keys.Return] = Key.Return;
            m[Keys.OemSemicolon] = Key.SemiColon;
            m[Keys.OemQuotes] = Key.Apostrophe;
            m[Keys.Oemtilde] = Key.Grave;
            m[Keys.OemPipe] = Key.BackSlash;
            m[Keys.OemBackslash] = Key.OEM102;
            m[Keys.Oemcomma] = Key.Comma;
            m[Keys.OemPeriod] = Key.Period;
            m[Keys.OemQuestion] = Key.Slash;
            m[Keys.Multiply] = Key.Multiply;
            m[Keys.Space] = Key.Space;
            m[Keys.CapsLock] = Key.Capital;
            m[Keys.NumLock] = Key.Numlock;
            m[Keys.Scroll] = Key.Scroll;
            m[Keys.Subtract] = Key.Subtract;
            m[Keys.Add] = Key.Add;
            m[Keys.Decimal] = Key.Decimal;
            m[Keys.Divide] = Key.Divide;
            m[Keys.PrintScreen] = Key.SysRq;
            m[Keys.Pause] = Key.Pause;
            m[Keys.Home] = Key.Home;
            m[Keys.Up] = Key.UpArrow;
            m[Keys.PageUp] = Key.PageUp;
            m[Keys.Left] = Key.LeftArrow;
            m[Keys.Right] = Key.RightArrow;
            m[Keys.End] = Key.End;
            m[Keys.Down] = Key.DownArrow;
            m[Keys.PageDown] = Key.PageDown;
            m[Keys.Insert] = Key.Insert;
            m[Keys.Delete] = Key.Delete;
            m[Keys.LWin] = Key.LeftWindows;
            m[Keys.RWin] = Key.RightWindows;
            m[Keys.Apps] = Key.Apps;
            m[Keys.LShiftKey] = Key.LeftShift;
            m[Keys.RShiftKey] = Key.RightShift;
            m[Keys.LControlKey] = Key.LeftControl;
            m[Keys.RControlKey] = Key.RightControl;
            m[Keys.LMenu] = Key.LeftAlt;
            m[Keys.RMenu] = Key.RightAlt;
            return m;
        }

        /// <summary>
        /// The scan code for a key event, 0 if unknown. Shift, Control and Alt are split into left
        /// and right by the hardware code in bits 16..23 of the key message's lParam: a PC scan
        /// code on Windows (right: 0x36, or 0x1D/0x38 with the extended bit 24), an X keycode
        /// under Mono's X11 driver (right: 62, 105, 108).
        /// </summary>
        internal static int ToScanCode(Keys keyCode, long lParam)
        {
            int hw = (int)((lParam >> 16) & 0xFF);
            bool extended = (lParam & 0x01000000) != 0;
            switch (keyCode)
            {
                case Keys.ShiftKey:
                    return (int)(hw == 0x36 || hw == 62 ? Key.RightShift : Key.LeftShift);
                case Keys.ControlKey:
                    return (int)(hw == 105 || (hw == 0x1D && extended) ? Key.RightControl : Key.LeftControl);
                case Keys.Menu:
                    return (int)(hw == 108 || (hw == 0x38 && extended) ? Key.RightAlt : Key.LeftAlt);
            }
            Key k;
            return map.TryGetValue(keyCode, out k) ? (int)k : 0;
        }
    }
}

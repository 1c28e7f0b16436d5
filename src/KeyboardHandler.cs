/*
 * Wraps one shared DirectInput keyboard in static state and turns it into per-action flags for the
 * game. CreateKeyboardDevice acquires the device for a window, CheckInputState copies a snapshot
 * into state, and CheckKeyboard turns that snapshot into boolean flags through the remappable
 * binding table keys. CreateKeyboardDevice must run before any polling, because CheckInputState
 * uses keyboard without a null check. CheckKeyboard polls by itself, while IsAnyKeyPressed and
 * ChangeKeyToPressed only read the snapshot from the last poll. Dispose releases the device, and
 * CreateKeyboardDevice calls it first when it replaces one.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.DirectInput;

namespace RollinCoaster
{
    /// <summary>
    /// Implements a KeyboardHandler
    /// </summary>
    public static class KeyboardHandler
    {
        /// <summary>
        /// Each value is an index into keys, and the twelve members match the twelve slots that
        /// DefaultKeySetup allocates.
        /// </summary>
        public enum Keys
        {
            Acc = 0,
            Break,
            Right,
            Left,
            Speed,
            Time,
            GearUp,
            GearDown,
            Spec1,
            Spec2,
            Spec3,
            Spec4
        }

        /// <summary>
        /// Snapshot from the last CheckInputState call; null before the first poll or after a
        /// failed read, and every reader here treats null as no key down.
        /// </summary>
        public static KeyboardState state = null;
        public static Microsoft.DirectX.DirectInput.Device keyboard = null;
        /// <summary>
        /// Binding table indexed by (int)Keys; it stays null until DefaultKeySetup runs, which
        /// CheckKeyboard does on first use.
        /// </summary>
        public static Key[] keys = null;
        /// <summary>
        /// These flags are cleared and rebuilt on every CheckKeyboard call, so they show only the
        /// keys held during the latest poll.
        /// </summary>
        public static bool keyReturnToStart = false;
        public static bool keyBreak = false;
        public static bool keyGearUp = false;
        public static bool keyGearDown = false;
        public static bool keyAccForward = false;
        public static bool keyAccBack = false;
        public static bool keyRotateLeft = false;
        public static bool keyRotateRight = false;
        public static bool keySpeedup = false;
        public static bool keySpec1 = false;
        public static bool keySpec2 = false;
        public static bool keySpec3 = false;
        public static bool keySpec4 = false;
        public static bool keyEditorMode = false;

        public static bool keyReturn = false;

        public static bool keyReturnToStartWasPressed = false;
        public static bool keyBreakWasPressed = false;
        public static bool keyGearUpWasPressed = false;
        public static bool keyGearDownWasPressed = false;
        public static bool keyAccForwardWasPressed = false;
        public static bool keyAccBackWasPressed = false;
        public static bool keyRotateLeftWasPressed = false;
        public static bool keyRotateRightWasPressed = false;
        public static bool keySpeedupWasPressed = false;
        public static bool keySpec1WasPressed = false;
        public static bool keySpec2WasPressed = false;
        public static bool keyEditorModeWasPressed = false;
        public static bool keyReturnWasPressed = false;

        public static void DefaultKeySetup()
        {
            keys = new Key[12];
            keys[(int)Keys.Acc] = Key.UpArrow;
            keys[(int)Keys.Break] = Key.Space;
            keys[(int)Keys.Right] = Key.RightArrow;
            keys[(int)Keys.Left] = Key.LeftArrow;
            keys[(int)Keys.Speed] = Key.X;
            keys[(int)Keys.Time] = Key.C;
            keys[(int)Keys.GearUp] = Key.S;
            keys[(int)Keys.GearDown] = Key.A;
            keys[(int)Keys.Spec1] = Key.V;
            keys[(int)Keys.Spec2] = Key.B;
            keys[(int)Keys.Spec3] = Key.N;
            keys[(int)Keys.Spec4] = Key.M;
        }

        /// <summary>
        /// Scans the snapshot from code 0 upward and binds the action to the first key found down,
        /// so the lowest code wins when several keys are held. If nothing is down, or there is no
        /// snapshot, the old binding stays and the method returns false. Needs keys to be set,
        /// through DefaultKeySetup or a prior CheckKeyboard call.
        /// </summary>
        public static bool ChangeKeyToPressed(Keys keyToChange)
        {
            if (state == null)
                return false;

            Key k = Key.A;
            bool keyWasFound = false;

            for (int i = 0; i < 256; i++)
            {
                k = (Key)i;
                if (state[k])
                {
                    keyWasFound = true;

                    break;
                }
            }

            if (keyWasFound)
            {
                keys[(int)keyToChange] = k;

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Polls first, so the flags always reflect the current frame.
        /// </summary>
        public static void CheckKeyboard()
        {
            if (keys == null)
                DefaultKeySetup();

            CheckInputState();

            // Clearing every flag up front means a null snapshot, after a lost device, leaves all
            // actions released.
            keyReturnToStart = false;
            keyBreak = false;
            keyGearUp = false;
            keyGearDown = false;
            keyAccForward = false;
            keyAccBack = false;
            keyRotateLeft = false;
            keyRotateRight = false;
            keySpeedup = false;
            keySpec1 = false;
            keySpec2 = false;
            keySpec3 = false;
            keySpec4 = false;
            keyEditorMode = false;

            if (state != null)
            {
                // Editor mode needs E together with the right shift key, and it ignores the
                // binding table, so it cannot be remapped.
                if (state[Key.E] & state[Key.RightShift])
                    keyEditorMode = true;
                else
                    keyEditorMode = false;


                { // key return to start (RETURN + LEFT SHIFT)
                    if (state[Key.Return] & state[Key.LeftShift])
                        keyReturnToStart = true;
                    else
                        keyReturnToStart = false;
                }

                { // key break
                    if (state[keys[(int)Keys.Break]])
                        keyBreak = true;
                    else
                        keyBreak = false;
                }

                { // key gear up
                    if (state[keys[(int)Keys.GearUp]])
                        keyGearUp = true;
                    else
                        keyGearUp = false;
                }

                { // key gear down
                    if (state[keys[(int)Keys.GearDown]])
                        keyGearDown = true;
                    else
                        keyGearDown = false;
                }

                { // key acc forward
                    if (state[keys[(int)Keys.Acc]])
                        keyAccForward = true;
                    else
                        keyAccForward = false;
                }

                { // key acc back down
                    // Backward acceleration is tied to the down arrow directly, not to an entry in
                    // keys.
                    if (state[Key.DownArrow])
                        keyAccBack = true;
                    else
                        keyAccBack = false;
                }

                { // key rotate left
                    if (state[keys[(int)Keys.Left]])
                        keyRotateLeft = true;
                    else
                        keyRotateLeft = false;
                }

                { // key rotate right
                    if (state[keys[(int)Keys.Right]])
                        keyRotateRight = true;
                    else
                        keyRotateRight = false;
                }

                { // key speedup
                    if (state[keys[(int)Keys.Speed]])
                        keySpeedup = true;
                    else
                        keySpeedup = false;
                }

                { // key spec1
                    if (state[keys[(int)Keys.Spec1]])
                        keySpec1 = true;
                    else
                        keySpec1 = false;
                }

                { // key spec2
                    if (state[keys[(int)Keys.Spec2]])
                        keySpec2 = true;
                    else
                        keySpec2 = false;
                }

                { // key spec3
                    if (state[keys[(int)Keys.Spec3]])
                        keySpec3 = true;
                    else
                        keySpec3 = false;
                }

                { // key spec4
                    if (state[keys[(int)Keys.Spec4]])
                        keySpec4 = true;
                    else
                        keySpec4 = false;
                }
            }
        }

        /// <summary>
        /// NonExclusive lets other programs read the keyboard too, and Foreground means data only
        /// flows while the parent window is active.
        /// </summary>
        public static void CreateKeyboardDevice(Control parent)
        {
            const CooperativeLevelFlags cflags = CooperativeLevelFlags.NonExclusive | CooperativeLevelFlags.Foreground;

            // Releases any earlier device so repeated calls do not leave one acquired.
            Dispose();
            keyboard = new Microsoft.DirectX.DirectInput.Device(SystemGuid.Keyboard);
            keyboard.SetCooperativeLevel(parent, cflags);
            try
            {
                // If another application has priority, acquisition is skipped here;
                // CheckInputState tries again on the next failed read.
                keyboard.Acquire();
            }
            catch (OtherApplicationHasPriorityException)
            {
                // intentionally left blank
            }

        }

        /// <summary>
        /// Any DirectX failure while reading, such as losing focus, triggers a reacquire attempt,
        /// and state is set to null whether that attempt succeeds or not. The new snapshot is first
        /// read on the following poll. Exceptions other than DirectXException, such as a null
        /// keyboard, are not caught here.
        /// </summary>
        public static void CheckInputState()
        {
            try
            {
                state = keyboard.GetCurrentKeyboardState();
            }
            catch (DirectXException)
            {
                try
                {
                    keyboard.Acquire();
                }
                catch (OtherApplicationHasPriorityException)
                {
                    state = null;
                }
                state = null;
            }
        }

        /// <summary>
        /// Unacquires before disposing and nulls the field, so a second call does nothing.
        /// </summary>
        public static void Dispose()
        {
            if (null != keyboard)
            {
                keyboard.Unacquire();
                keyboard.Dispose();
                keyboard = null;
            }
        }

        public static bool IsAnyKeyPressed()
        {
            bool keyWasFound = false;
            if (state != null)
            {
                // Reads only the stored snapshot, so it reflects the last poll rather than live
                // input.
                for (int i = 0; i < 255; i++)
                {
                    if (state[(Key)i])
                    {
                        keyWasFound = true;

                        break;
                    }
                }
            }

            return keyWasFound;
        }

        /// <summary>
        /// Digits map to "0" to "9" and Space maps to " ". Any other key yields its Key enum name,
        /// lowercased unless a shift key is down: holding A alone gives "a", while A with shift
        /// gives "A". Holding only shift returns true with keyString still "".
        /// </summary>
        public static bool IsAnyKeyPressed(out string keyString)
        {
            bool keyWasFound = false;

            keyString = "";
            if (state != null)
            {
                bool shiftPressed = state[Key.LeftShift] | state[Key.RightShift];

                for (int i = 0; i < 255; i++)
                {
                    if (state[(Key)i])
                    {
                        keyWasFound = true;

                        switch ((Key)i)
                        {
                            case Key.D0: keyString = "0"; break;
                            case Key.D1: keyString = "1"; break;
                            case Key.D2: keyString = "2"; break;
                            case Key.D3: keyString = "3"; break;
                            case Key.D4: keyString = "4"; break;
                            case Key.D5: keyString = "5"; break;
                            case Key.D6: keyString = "6"; break;
                            case Key.D7: keyString = "7"; break;
                            case Key.D8: keyString = "8"; break;
                            case Key.D9: keyString = "9"; break;

                            // Shift keys count as pressed but leave keyString unchanged, so
                            // holding shift with a letter keeps the letter.
                            case Key.RightShift: break;
                            case Key.LeftShift: break;
                            case Key.Space: keyString = " "; break;

                            default:
                                {
                                    keyString = ((Key)i).ToString();
                                    if (!shiftPressed)
                                        keyString = keyString.ToLower();
                                }
                                break;
                        }

                        // Without shift the scan stops at the lowest-coded key. With shift held it
                        // continues, so keyString ends up as the highest-coded non-shift key down.
                        if (!(state[Key.LeftShift] | state[Key.RightShift]))
                            break;
                    }
                }
            }

            return keyWasFound;
        }
    }
}

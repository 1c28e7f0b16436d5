/*
 * Turns a zero-based row index into the display text for one control binding. Indices 0 to 11 read
 * key names from the static KeyboardHandler.keys array, 12 to 21 ask the given mouse handler which
 * button is bound to each action, and 22 to 31 ask the joystick handler the same way. Any other
 * index, or an action whose lookup returns a negative value, yields an empty string.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;

namespace RollinCoaster
{
    public static partial class GameMenu
    {
        /// <summary>
        /// The switch tests i+1, so case labels are one-based while i is zero-based. For example, i
        /// = 13 becomes case 14, which reports the mouse Break binding. The mouse handler is
        /// dereferenced only for cases 13 to 22 and the joystick handler only for cases 23 to 32,
        /// so each must be non-null just for its own range.
        /// </summary>
        public static String DisplayControllerString(int i, MouseKeyboardHandler mouse, JoystickHandler joystick)
        {
            // Holds the button index that ButtonMapped returns. The checks below treat a negative
            // value as no button bound.
            int val;
            // Starting from "" means an unknown index or an unbound action returns an empty
            // string, never null.
            string str = "";
            //Keyboard controls
            switch (i+1)
            {
                // Each keyboard case n reads keys[n-1], so the keys array needs at least 12
                // entries. The label is whatever that element's ToString() produces. For example,
                // i = 0 gives case 1 and keys[0].
                case 1:
                    str = KeyboardHandler.keys[0].ToString();
                    break;
                case 2:
                    str = KeyboardHandler.keys[1].ToString();
                    break;
                case 3:
                    str = KeyboardHandler.keys[2].ToString();
                    break;
                case 4:
                    str = KeyboardHandler.keys[3].ToString();
                    break;
                case 5:
                    str = KeyboardHandler.keys[4].ToString();
                    break;
                case 6:
                    str = KeyboardHandler.keys[5].ToString();
                    break;
                case 7:
                    str = KeyboardHandler.keys[6].ToString();
                    break;
                case 8:
                    str = KeyboardHandler.keys[7].ToString();
                    break;
                case 9:
                    str = KeyboardHandler.keys[8].ToString();
                    break;
                case 10:
                    str = KeyboardHandler.keys[9].ToString();
                    break;
                case 11:
                    str = KeyboardHandler.keys[10].ToString();
                    break;
                case 12:
                    str = KeyboardHandler.keys[11].ToString();
                    break;
                //mouse controls
                case 13:
                    // The mouse index is shown one-based: a returned 0 becomes "Button 1" and 3
                    // becomes "Button 4". If the result is negative, str stays empty.
                    val = mouse.ButtonMapped(MouseKeyboardHandler.Action.Accelerate);
                    // !(val < 0) is the same test as val >= 0, so button index 0 still gets a
                    // label.
                    if (!(val < 0)) str = "Button " + (val + 1).ToString();
                    break;
                case 14:
                    val = mouse.ButtonMapped(MouseKeyboardHandler.Action.Break);
                    if (!(val < 0)) str = "Button " + (val + 1).ToString();
                    break;
                case 15:
                    val = mouse.ButtonMapped(MouseKeyboardHandler.Action.SpeedBoost);
                    if (!(val < 0)) str = "Button " + (val + 1).ToString();
                    break;
                case 16:
                    val = mouse.ButtonMapped(MouseKeyboardHandler.Action.TimeShift);
                    if (!(val < 0)) str = "Button " + (val + 1).ToString();
                    break;
                case 17:
                    val = mouse.ButtonMapped(MouseKeyboardHandler.Action.GearUp);
                    if (!(val < 0)) str = "Button " + (val + 1).ToString();
                    break;
                case 18:
                    val = mouse.ButtonMapped(MouseKeyboardHandler.Action.GearDown);
                    if (!(val < 0)) str = "Button " + (val + 1).ToString();
                    break;
                case 19:
                    val = mouse.ButtonMapped(MouseKeyboardHandler.Action.Spec1);
                    if (!(val < 0)) str = "Button " + (val + 1).ToString();
                    break;
                case 20:
                    val = mouse.ButtonMapped(MouseKeyboardHandler.Action.Spec2);
                    if (!(val < 0)) str = "Button " + (val + 1).ToString();
                    break;
                case 21:
                    val = mouse.ButtonMapped(MouseKeyboardHandler.Action.Spec3);
                    if (!(val < 0)) str = "Button " + (val + 1).ToString();
                    break;
                case 22:
                    val = mouse.ButtonMapped(MouseKeyboardHandler.Action.Spec4);
                    if (!(val < 0)) str = "Button " + (val + 1).ToString();
                    break;
                //joystick controls
                case 23:
                    // The joystick cases repeat the mouse pattern with JoystickHandler.Action
                    // values. For example, i = 22 gives case 23 and the Acc binding. The label
                    // uses the same "Button n" text, so a mouse row and a joystick row can show
                    // identical strings.
                    val = joystick.ButtonMapped(JoystickHandler.Action.Acc);
                    if (!(val < 0)) str = "Button " + (val + 1).ToString();
                    break;
                case 24:
                    val = joystick.ButtonMapped(JoystickHandler.Action.Break);
                    if (!(val < 0)) str = "Button " + (val + 1).ToString();
                    break;
                case 25:
                    val = joystick.ButtonMapped(JoystickHandler.Action.Speed);
                    if (!(val < 0)) str = "Button " + (val + 1).ToString();
                    break;
                case 26:
                    val = joystick.ButtonMapped(JoystickHandler.Action.Time);
                    if (!(val < 0)) str = "Button " + (val + 1).ToString();
                    break;
                case 27:
                    val = joystick.ButtonMapped(JoystickHandler.Action.GearUp);
                    if (!(val < 0)) str = "Button " + (val + 1).ToString();
                    break;
                case 28:
                    val = joystick.ButtonMapped(JoystickHandler.Action.GearDown);
                    if (!(val < 0)) str = "Button " + (val + 1).ToString();
                    break;
                case 29:
                    val = joystick.ButtonMapped(JoystickHandler.Action.Spec1);
                    if (!(val < 0)) str = "Button " + (val + 1).ToString();
                    break;
                case 30:
                    val = joystick.ButtonMapped(JoystickHandler.Action.Spec2);
                    if (!(val < 0)) str = "Button " + (val + 1).ToString();
                    break;
                case 31:
                    val = joystick.ButtonMapped(JoystickHandler.Action.Spec3);
                    if (!(val < 0)) str = "Button " + (val + 1).ToString();
                    break;
                case 32:
                    val = joystick.ButtonMapped(JoystickHandler.Action.Spec4);
                    if (!(val < 0)) str = "Button " + (val + 1).ToString();
                    break;
            }
            // Returns the label for whichever case matched, or "" when no case matched or the
            // action had no button bound.
            return str;
        }
    }
}

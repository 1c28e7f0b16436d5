using System;
using System.Windows.Forms;
using Microsoft.DirectX.DirectInput;

namespace RollinCoaster
{
	/// <summary>
	/// Summary description for MouseKeyboardHandler.
	/// </summary>
	public class MouseKeyboardHandler
	{
		/// <summary>
		/// Each value is used as an index into isActionPressed, so reordering or inserting members
		/// changes which slot a mapped button sets.
		/// </summary>
		public enum Action
		{
			Accelerate = 0,
			Break,
			Right,
			Left,
			SpeedBoost,
			TimeShift,
			GearUp,
			GearDown,
			Spec1,
			Spec2,
			Spec3,
			Spec4
		};
		
		private static Device mouse = null; // The DirectInput mouse handler
		
		public bool isAnyButtonPressed = false;
		public bool isWasAnyButtonPressed = false;

		public bool[] isActionPressed;
		public bool[] isActionWasPressed;

		public Action[] buttonActionMap = null;
		public bool useMouse = false;

		public byte[] buttonsPressed; // The button states
		public MouseState mouseState; // State of the mouse buffer
		public int dx, dy, dz; // Mouse motion in x,y,z (relative)
		public int x, y, z; // Current position
		public int x0, y0, z0; // Initial position for diff
		public float xf0, yf0, zf0;
		public int xdiff, ydiff, zdiff; // Difference
	
		public bool[] buttons;
		public bool[] buttonsWasPressed;
		public int nButtons;
		
		
		public MouseKeyboardHandler()
		{
			isActionPressed = new bool[13];
			isActionWasPressed = new bool[13];

			buttons = new bool[3];
			buttons[0] = false;
			buttons[1] = false;
			buttons[2] = false;
			
			buttonsWasPressed = new bool[3];
			buttonsWasPressed[0] = false;
			buttonsWasPressed[1] = false;
			buttonsWasPressed[2] = false;
		}

		/// <summary>
		/// Create a device given the main window handle
		/// </summary>
		public void Create(Control parent)
		{
			// Free device if we had one already
			FreeDirectInput();

			// Create the device
			mouse = new Device(SystemGuid.Mouse );

			// Not found?
			if (mouse == null) 
			{
				if (GameSetup.DEBUG)
					MessageBox.Show("No mouse found" );
				useMouse = false;
			}
			else
				useMouse = true;

			mouse.Properties.AxisModeAbsolute = false; // Relative

			// Get exclusive access
			mouse.SetCooperativeLevel(parent, CooperativeLevelFlags.Exclusive 
				| CooperativeLevelFlags.Foreground);

			// Get number of buttons
			nButtons = mouse.Caps.NumberButtons;
			// Only three buttons are tracked, and the default mapping fills exactly three slots.
			if (nButtons > 3)
				nButtons = 3;
			
			buttons = new bool[nButtons];
			buttonsWasPressed = new bool[nButtons];

			// Resize a loaded map to the device's button count, keeping entries whose index still
			// fits. New slots take the default value, Accelerate. For example, a saved 3-entry map
			// on a 2-button mouse keeps entries 0 and 1.
			if (buttonActionMap!=null && nButtons!=buttonActionMap.Length)
			{
				Action[] temp = new Action[nButtons];
				for (int i=0;i<nButtons;i++)
				{
					if (i<buttonActionMap.Length)
						temp[i] = buttonActionMap[i];
				}
				buttonActionMap = temp;
			}

			// Defaults are applied only when no saved setup was loaded; otherwise the loaded map
			// is kept.
			if (!GameSetup.isLoadSetup)
				DefaultMouseSetup();

			// Acquire the device
			try 
			{
				mouse.Acquire();
			}
			catch (OtherApplicationHasPriorityException) 
			{
				// If another application holds the mouse, setup stops here. GetMouseData tries to
				// reacquire on later frames.
				return;
			}

			// Get the parent position.
			int ybase;
			int x_base, y_base;

			if (GameSetup.isWindowed)
			{
				ybase = parent.Height - parent.ClientRectangle.Height - 
					parent.Margin.Top;
				x_base = Cursor.Position.X - parent.Left - parent.Margin.Left;
				y_base = Cursor.Position.Y - parent.Top - ybase;
			}
			else
			{
				System.Drawing.Rectangle rect = Screen.FromControl(parent).Bounds;

				int sx = rect.X;
				int sy = rect.Y;
				x_base = Cursor.Position.X - sx;
				y_base = Cursor.Position.Y - sy;
			}

			z = 0; // Base it to z plane
		}

		public void DefaultMouseSetup()
		{
			if (buttonActionMap==null)
			{
				buttonActionMap = new Action[3];
			}
			if (buttonActionMap.Length>0)
				buttonActionMap[0] = Action.Accelerate;
			if (buttonActionMap.Length>1)
				buttonActionMap[1] = Action.SpeedBoost;
			if (buttonActionMap.Length>2)
				buttonActionMap[2] = Action.Break;
		}

		public void DefaultMouseSetupAlreadyCreated()
		{
			if (buttonActionMap==null)
			{
				buttonActionMap = new Action[nButtons];
			}
			if (nButtons>0)
				buttonActionMap[0] = Action.Accelerate;
			if (nButtons>1)
				buttonActionMap[1] = Action.SpeedBoost;
			if (nButtons>2)
				buttonActionMap[2] = Action.Break;
		}

		/// <summary>
		/// Returns the lowest button index mapped to the action, or -1 if none is.
		/// </summary>
		public int ButtonMapped(Action action)
		{
			
			for (int i=0;i<nButtons;i++)
			{
				if (buttonActionMap[i]==action)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Switch the mouse to exclusive access
		/// </summary>
		public void SetExclusive(Control parent)
		{
			mouse.Unacquire();

			// Get exclusive access
			mouse.SetCooperativeLevel(parent, CooperativeLevelFlags.Exclusive 
				| CooperativeLevelFlags.Foreground);

			// Acquire the device
			try 
			{
				mouse.Acquire();
			}
			catch (OtherApplicationHasPriorityException) 
			{
			}
		}

		/// <summary>
		/// Switch the mouse to non-exclusive access
		/// </summary>
		public void SetNonExclusive(Control parent)
		{
			mouse.Unacquire();
			// Get non-exclusive access
			mouse.SetCooperativeLevel(parent, CooperativeLevelFlags.NonExclusive 
				| CooperativeLevelFlags.Foreground);
			// Acquire the device
			try 
			{
				mouse.Acquire();
			}
			catch (OtherApplicationHasPriorityException) 
			{
			}
		}
		

		/// <summary>
		/// Free DirectInput object
		/// </summary>
		public void FreeDirectInput()
		{
			// Unacquire the device one last time just in case 
			// the app tried to exit while the device is still acquired.
			if (null!=mouse)
			{
				mouse.Unacquire();
			
				// Dispose of the device.
				mouse.Dispose();
			
				mouse = null;
			}
		}

		/// <summary>
		/// Get data from input devices.
		/// </summary>
		public void GetMouseData()
		{
			dx = dy = dz = 0;
			// Keep last frame's value before clearing, so callers can tell a new press from a held
			// one.
			isWasAnyButtonPressed = isAnyButtonPressed;
			isAnyButtonPressed = false;

			// Make sure that the input devices have been initialized.
			if (mouse==null) return;


			try 
			{
				mouseState = mouse.CurrentMouseState;
				
				
				// Save the button state of the mouse here.
				buttonsPressed = mouseState.GetMouseButtons();
			}
			catch (InputException ex)
			{
				// Check to see if the device was unplugged.
				if ((ex is NotAcquiredException) || 
					(ex is InputLostException))
				{
					// Poll the device until it is reconnected.
					try 
					{						
						mouse.Acquire();
					}
					catch (InputException) 
					{
						return;
					}

				}
			}

			// The value is relative
			dx = mouseState.X;
			dy = mouseState.Y;
			dz = mouseState.Z;
			// Accumulate state
			x += dx;
			y += dy;
			z += dz;


			// The origin is stored as float and truncated here, so 10.7 counts as 10.
			xdiff = x - (int)xf0;
			ydiff = y - (int)yf0;
			zdiff = z - (int)zf0;

			// All actions are cleared every frame and rebuilt from the buttons. If two buttons
			// share an action, the higher-indexed button's state wins because the else branch
			// writes false.
			int i = 0;
			for (; i < isActionPressed.Length; ++i)
			{
				isActionPressed[i] = false;
			}

			if (buttonsPressed != null)
			{
				for (i = 0; i < nButtons; ++i)
				{
					// The device may report fewer button bytes than nButtons; the missing buttons
					// are left unchanged.
					if ((buttonsPressed.Length >= i + 1))
					{
						// DirectInput sets the high bit of a button byte while the button is down.
						if ((buttonsPressed[i] & 0x80) != 0)
						{
							buttons[i] = true;
							isActionPressed[(int)buttonActionMap[i]] = true;
							isAnyButtonPressed = true;
						}
						else
						{
							buttons[i] = false;
							isActionPressed[(int)buttonActionMap[i]] = false;
						}
					}
				}//for
			}//if
		}

		public bool IsAnyButtonPressed()
		{
			return isAnyButtonPressed;
		}

		/// <summary>
		/// Gives the action to the first button currently held. A button that already had the
		/// action takes the held button's old action, so the two swap. For example, with
		/// 0=Accelerate and 2=Break, holding 0 and asking for Break gives 0=Break and 2=Accelerate.
		/// If several buttons had the action, only the last one is swapped. Returns false when
		/// nothing is held.
		/// </summary>
		public bool ChangeButtonToPressed(Action action)
		{
			if (mouse == null)
			{
				return false;
			}
			
			for (int i = 0; i < nButtons; i++)
			{
				if (buttons[i])
				{
					Action tempAction = buttonActionMap[i];
					bool found = false;
					int index = 0;
					for (int j=0;j<nButtons;j++)
					{
						if (buttonActionMap[j]==action)
						{
							found = true;
							index = j;
						}
					}
					if (found)
					{
						buttonActionMap[index] = tempAction;
					}
					
					buttonActionMap[i] = action;					
					return true;
				}
			}
			return false;
		}
	}
}

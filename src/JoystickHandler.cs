using System;
using System.Windows.Forms;
using Microsoft.DirectX.DirectInput;


namespace RollinCoaster
{
	/// <summary>
	/// Summary description for JoystickHandler.
	/// </summary>
	public class JoystickHandler
	{
		/// <summary>
		/// None is 0, so unmapped buttons all write into slot 0 of isActionPressed. The other
		/// values index their own slots, so order matters.
		/// </summary>
		public enum Action
		{
			None = 0,
			Acc,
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
		};

		public bool[] isActionPressed;
		public bool[] isActionWasPressed;

		public Action[] buttonActionMap = null;
		

		private Device joystick = null; // The DirectInput joystick handler
		private JoystickState joystickState; // DInput joystick state 

		public float thresholdLeftX;
		public float thresholdLeftY;
		public float thresholdRightY;
		public float thresholdRightX;

		public float range;

		public float leftY;
		public float leftX;
		public float rightY;
		public float rightX;

		public bool isJoystick = false;

		public int numButtons;
		public bool[] buttons;
		public bool[] buttonWasPressed;

		public int jumpButton;
		public int breakButton;
		public int forwardButton;
		public int reverseButton;
		public int magboostButton;
		public int speedboostButton;
		public int gearUpButton;
		public int gearDownButton;
		public int ingameMenuButton;
		public int misc1Button;


		public EffectObject rumbleBounce = null;
		public EffectObject rumbleFrictionHigh = null;
		public EffectObject rumbleRubbing = null;
		public EffectObject rumbleSpeedUp = null;
		public EffectObject rumbleFrictionMedium = null;
		public EffectObject rumbleFrictionLow = null;
		public EffectObject rumbleMagBoost = null;
		public EffectObject rumbleGear = null;
		public EffectObject rumbleBounceHard = null;
		
		public bool isFFSupported;

		int[]  axis = null;

		public JoystickHandler()
		{
			isActionPressed = new bool[14];
			isActionWasPressed = new bool[14];

			joystickState = new JoystickState();

			numButtons = 10;
			// Sized generously until Create learns the real button count and reallocates.
			buttons = new bool[128];
			buttonWasPressed = new bool[128];
			for (int i=0;i<buttonWasPressed.Length;i++)
			{
				buttonWasPressed[i] = false;
			}

			thresholdLeftX = 0.2f;
			thresholdLeftY = 0.2f;
			thresholdRightX = 0.2f;
			thresholdRightY = 0.2f;

			range = 100f;

			// Thresholds are scaled into the axis range set in Create: 0.2 * 100 = 20, so readings
			// between -20 and 20 count as centred.
			thresholdLeftX *= range;
			thresholdLeftY *= range;
			thresholdRightX *= range;
			thresholdRightY *= range;

			forwardButton = 3; 
			reverseButton = 1; 
			breakButton = 0; 
			jumpButton = 4; 
			speedboostButton = 2; 
			magboostButton = 5; 
			gearUpButton = 7; 
			gearDownButton = 6; 
			ingameMenuButton = 8;
			misc1Button = 9;
		}



		/// <summary>
		/// Create a device given the parent Control
		/// </summary>
		public void Create(Control parent)
		{
			if (GameSetup.isWantJoystick)
			{
				
				// Enumerate the joystick devices.
				foreach(DeviceInstance di in
					Manager.GetDevices(DeviceClass.GameControl, 
					EnumDevicesFlags.AttachedOnly))
				{
					// Create the joystick device object from instance GUID
					joystick = new Device(di.InstanceGuid );
					
					isJoystick = true;

					// Set up some device states first
					joystick.SetDataFormat(DeviceDataFormat.Joystick);

					// Get exclusive access and set the foreground flag on the same flags
					CooperativeLevelFlags cflags = CooperativeLevelFlags.Exclusive
						| CooperativeLevelFlags.Foreground;

					// Set the states
					joystick.SetCooperativeLevel(parent, cflags);

					// Check if force-feedback is supported
					if (!joystick.Caps.ForceFeedback)
					{
						// Since there is no force-feedback, disable it
						
						GameSetup.isUseForceFeedback = false;
						isFFSupported = false;

					} // if
					else
						isFFSupported = true;

					if (GameSetup.isUseForceFeedback)
					{
					
						try
						{
							joystick.Properties.AutoCenter = false;
						}
							// If this fails, you'll get an InvalidOperationException exception.  
						catch (Exception e)
						{
							if (GameSetup.DEBUG)
								MessageBox.Show("Error while trying to set force-feedback " +
									"properties:" + e.Message + "\nForce-feedback on " + 
									joystick.Properties.ProductName + " disabled"); 
							GameSetup.isUseForceFeedback = false;
							isFFSupported = false;							
						}						
					} // if fb enabled

					// Enumerate the axes of the joystick and set the range of each axis 
					// this time.
					joystick.Properties.AxisModeAbsolute = true;
					foreach(DeviceObjectInstance deviceObject in 
						joystick.Objects)
					{
						// Objects whose id has either of the low two bits set receive the
						// -range..range limits, here -100..100.
						if (0 != (deviceObject.ObjectId & 0x00000003))
						{
							joystick.Properties.SetRange(ParameterHow.ById, 
								deviceObject.ObjectId, new InputRange(
								-(int)range, (int)range	
								)
								);
						}
						if (GameSetup.isUseForceFeedback)
						{
							if ((deviceObject.Flags & (int)ObjectInstanceFlags.Actuator) != 0)
							{

								// We have a match so save the force feedback axis offsets, we'll
								//   use them later when we create our Effect object 
								if (axis != null)
								{
									// The array grows by one for each actuator, but only the first
									// two offsets are stored; any later slots stay 0.
									int[] temp = new int[axis.Length + 1];
									axis.CopyTo(temp, 0);
									axis = temp;
								}
								else
									axis = new int[1];
								

								if (axis.Length <= 2)
									axis[axis.Length - 1] = deviceObject.Offset;

							} // if
						} // if

					} // foreach
					// Only the first attached controller is set up.
					break;

				} // foreach di



				// Still null when no controller is attached.
				if (null == joystick)
				{
					isJoystick = false;
					GameSetup.isUseJoystick = false;
					return;
				}

				// Setup some Force-Feedback effects now that the joystick is ready to go.
				if (GameSetup.isUseForceFeedback)
				{
					// Magnitude uses DirectInput's force scale. Duration is in microseconds, so
					// 100000 is a tenth of a second and 200000 a fifth.
					rumbleSpeedUp = this.InitializeForce(3500, 100000);
					rumbleRubbing = this.InitializeForce(1000, 100000);
					rumbleMagBoost = this.InitializeForce(1000, 200000);
					rumbleFrictionLow = this.InitializeForce(400, 50000);
					rumbleFrictionMedium = this.InitializeForce(700, 50000);
					rumbleFrictionHigh = this.InitializeForce(1000, 50000);
					rumbleBounce = this.InitializeForce(3000, 100000);
					rumbleBounceHard = this.InitializeForce(5000, 100000);
					rumbleGear = this.InitializeForce(2000, 200000);

				}

			} // if user want to use joystick
			else
			{
				joystick = null;
				GameSetup.isUseJoystick = false;
				isJoystick = false;
			}


			if ((null==joystick) | (!GameSetup.isUseJoystick))
			{
				isJoystick = false;
				GameSetup.isUseJoystick = false;
			}
			else
			{
				numButtons = joystick.Caps.NumberButtons;

				buttons = new bool[numButtons];
				buttonWasPressed = new bool[numButtons];
				if (buttonActionMap != null)
				{
					// A saved map made for a controller with a different button count is replaced
					// by the defaults.
					if (buttonActionMap.Length!=numButtons)
					{
						buttonActionMap = null;
						DefaultJoystickSetup();
					}
				}

				if (!GameSetup.isLoadSetup)
					DefaultJoystickSetup();
			}
		}

		public void DefaultJoystickSetup()
		{
			if (buttonActionMap == null)
			{
				buttonActionMap = new Action[numButtons];
				for (int i = 0; i < numButtons; ++i) buttonActionMap[i] = Action.None;
			}

			if (numButtons > 0)
				buttonActionMap[0] = Action.Time;
			if (numButtons > 1)
				buttonActionMap[1] = Action.Break;
			if (numButtons > 2)
				buttonActionMap[2] = Action.Speed;
			if (numButtons > 3)
				buttonActionMap[3] = Action.Acc;
			if (numButtons > 4)
				buttonActionMap[4] = Action.GearUp;
			if (numButtons > 5)
				buttonActionMap[5] = Action.GearDown;
			if (numButtons > 6)
				buttonActionMap[6] = Action.Spec1;
			if (numButtons > 7)
				buttonActionMap[7] = Action.Spec2;
			if (numButtons > 8)
				buttonActionMap[8] = Action.Spec3;
			if (numButtons > 9)
				buttonActionMap[9] = Action.Spec4;
		}



		public EffectObject InitializeForce(int Magnitude, int Duration) 
		{
			EffectObject EffectReturn = null; // The force feedback effect
			Effect EffectToCreate;
			
			foreach (EffectInformation ei in
                        joystick.GetEffects(EffectType.All))
			{
				// Every constant-force entry creates an effect, and the last one found is
				// returned. Returns null when the device lists none.
				if (DInputHelper.GetTypeCode(ei.EffectType) == (int)EffectType.ConstantForce) 
				{
					// We found a constant force effect, which is good since that uses two axes,
					//   which might be useful for something.

					// Setup a new description
					EffectToCreate = new Effect();


					// The length of our axes/direction/condition arrays depends on the number
					//   of axes in our joystick with FF support, which we already found out.
					EffectToCreate.SetDirection(new int[axis.Length]);
					EffectToCreate.SetAxes(new int[1]);
					EffectToCreate.ConditionStruct = new Condition[axis.Length];

					// Build up the constant force
					EffectToCreate.EffectType = EffectType.ConstantForce;
					EffectToCreate.Duration = Duration;
					EffectToCreate.Gain = GameSetup.FFGain;
					EffectToCreate.Constant = new ConstantForce();
					EffectToCreate.Constant.Magnitude = Magnitude;
					EffectToCreate.SamplePeriod = 0;
					EffectToCreate.TriggerButton = (int) Microsoft.DirectX.DirectInput.Button.NoTrigger;
					EffectToCreate.TriggerRepeatInterval = (int) DI.Infinite;
					EffectToCreate.Flags = EffectFlags.Spherical | EffectFlags.ObjectOffsets;
					EffectToCreate.UsesEnvelope = false;

					// Create the prepared effect
					EffectReturn = new EffectObject(ei.EffectGuid, EffectToCreate, joystick);
				} // if
			} // foreach

			return EffectReturn;
		}



		/// <summary>
		/// Get data from input devices.
		/// </summary>
		public void GetJoystickData()
		{
			
			// Make sure that the input devices have been initialized.
			if ((null==joystick) | (!isJoystick)) return;

			
				
			try 
			{
				// Poll the device to read the current state
				joystick.Poll();
			}
				// Catch any input lost exceptions
			catch (InputException dix)
			{
				// Check to see if the device was unplugged.
				if ((dix is NotAcquiredException) || 
					(dix is InputLostException))
				{
					// Attempt to reacquire the device.
					try 
					{						
						joystick.Acquire();
					}
					catch (InputException) 
					{
						return;
					}
				}
			}
			
				

			
			try 
			{
				joystickState = joystick.CurrentJoystickState;
			}
				// Catch any input lost exceptions
			catch (InputException)
			{
				// On a failed read, the previous axis and button values stay in place for this
				// frame.
				return;
			}
			
			leftX = joystickState.X;
			leftY = joystickState.Y;
			rightX = joystickState.Z;
			rightY = joystickState.Rz;

			CheckDataThresholds();

			
			// Fill up text with which buttons are pressed
			byte[] b = joystickState.GetButtons();
			

			// Fill up text with which buttons are pressed
			int i = 0;
			for (; i < isActionPressed.Length; ++i)
			{
				isActionPressed[i] = false;
			}

			if (b != null)
			{
				i = 0;
				for (; i < numButtons; ++i)
				{
					// High bit set means the button is down.
					if ((b[i] & 0x80) != 0)
					{
						buttons[i] = true;
						isActionPressed[(int) buttonActionMap[i]] = true;
					}
					else
					{
						buttons[i] = false;
						isActionPressed[(int) buttonActionMap[i]] = false;
					}
				}
			}

			
			

		}

		public void CheckDataThresholds()
		{
			//accdec
			if ((leftX > -thresholdLeftX) & (leftX < thresholdLeftX))
				leftX = 0.0f;
			if ((leftY > -thresholdLeftY) & (leftY < thresholdLeftY))
				leftY = 0.0f;

			//rudder
			if ((rightX > -thresholdRightX) & (rightX < thresholdRightX))
				rightX = 0.0f;
			if ((rightY > -thresholdRightY) & (rightY < thresholdRightY))
				rightY = 0.0f;
		}

		public int ButtonMapped(Action action)
		{
			
			for (int i=0;i<numButtons;i++)
			{
				if (buttonActionMap[i]==action)
				{
					return i;
				}
			}
			return -1;
		}

		public void StartEffect(EffectObject eo)
		{
			if ((GameSetup.isUseForceFeedback) & (GameSetup.isUseJoystick))
			{
				try
				{
					// Plays the effect once. Failures are swallowed so a rumble error never
					// interrupts play.
					eo.Start(1);
				}
				catch (Exception)
				{
				}
			}
		}

		public bool ChangeButtonToPressed(Action action)
		{
			if (joystick == null)
				return false;

			for (int i = 0; i < numButtons; i++)
			{
				if (buttons[i])
				{
					Action tempAction = buttonActionMap[i];
					bool found = false;
					int index = 0;
					for (int j=0;j<numButtons;j++)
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

		/// <summary>
		/// Reads the button states stored by the last GetJoystickData call, not the device
		/// directly.
		/// </summary>
		public bool IsAnyButtonPressed()
		{
			bool ret = false;
			for (int i=0;i<numButtons;i++)
			{
				if (buttons[i])
				{
					ret = true;
					break;
				}
			}
			return ret;
		}
	}
}

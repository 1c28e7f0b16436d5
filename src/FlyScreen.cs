/*
 * Runs the end-of-level screen: a camera that circles the player's ball, a staged reveal of score
 * rows, record stats or next-level text, and a check for input to move on. All state is in static
 * fields shared between calls. InitGraphics builds the text objects once, and InitFlyScreen resets
 * the reveal to the first row. Each frame, UpdateVictoryLostScreen sets the camera targets and
 * moves the camera through UpdateScreen, and RenderVictoryLostScreen draws whatever currentScreen,
 * currentTitle and currentScoreTitle select. currentTitle, itemZoomCounter and removeTextCounter
 * are only read here, so whatever changes them drives the reveal, and CheckForContinue reports
 * input only once currentTitle is Done.
 */
using System;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster{		
	public static class FlyScreen{		
		/// <summary>
		/// Guards InitGraphics so the text objects are created only once; nothing here sets it back
		/// to false.
		/// </summary>
		public static bool isGraphicsInited = false;
		
		/// <summary>
		/// Set on the first UpdateVictoryLostScreen call, which captures the starting look
		/// direction and orbit angle; InitFlyScreen does not clear it.
		/// </summary>
		public static bool flyDir0Set = false;

		/// <summary>
		/// While positive, DrawTitleItems grows and fades the score rows, and the total gold line
		/// and continue prompt stay hidden. At 3 the rows are unchanged; at 1.5 they are fully
		/// transparent.
		/// </summary>
		public static float removeTextCounter = 0.0f;
		/// <summary>
		/// Above 0.001, the LevelInfo and RecordTime texts are drawn enlarged and shrink as
		/// RenderVictoryLostScreen counts this down to zero.
		/// </summary>
		public static float placeinTextCounter = 0.0f;

		/// <summary>
		/// Selects the block RenderVictoryLostScreen draws. Quiting has no block there, so at most
		/// the continue prompt appears.
		/// </summary>
		public enum ScreenType{			
			Score,
			RecordTime,
			LevelInfo,
			Quiting,
		}				
		public static ScreenType currentScreen = ScreenType.Score;
		
		public static float startCameraAngle;
		
		public static float itemCount;
		public static float itemDisplayCounter;
		/// <summary>
		/// Blends the size of the element being revealed from 1 down to the final size of 0.1 and
		/// also serves as its alpha. itemCount and itemDisplayCounter are only reset here, never
		/// read.
		/// </summary>
		public static float itemZoomCounter;
		/// <summary>
		/// The order is meaningful: DrawTitleItems compares values with &gt;= and &gt;, so titles
		/// below currentTitle count as already revealed, and Done enables the continue prompt and
		/// input.
		/// </summary>
		public enum Title{
			Title,
			Level,
			GoldTime,
			GoldStars,
			LevelUnlocked,
			BallUnlocked,
			MiscUnlocked,
			Done
		}
		/// <summary>
		/// Orders the three columns of the row currently being revealed: label, then result, then
		/// score.
		/// </summary>
		public enum ScoreTitle{
			start,
			result,
			score,
			done
		}
		public static Title currentTitle;
		public static ScoreTitle currentScoreTitle;
		
		/// <summary>
		/// Camera targets recomputed every frame by UpdateVictoryLostScreen and handed to
		/// camera.Fly in UpdateScreen.
		/// </summary>
		public static Vector3 flyToPos; 
		public static Vector3 flyToLook;
		public static Vector3 flyToRight;
		public static Vector3 flyDir0;
		
		/// <summary>
		/// Seconds since the fly started; drives the orbit angle, the rising height and the upward
		/// tilt of the look direction.
		/// </summary>
		public static float flyDir0Time;
		
		public static string info0String;
		public static string info1String;
		
		public static TextObject textLevel; 
		public static TextObject textLevelResult;
		public static TextObject textLevelScore;
		
		public static TextObject textTime;
		public static TextObject textTimeResult;
		public static TextObject textTimeScore;
		
		public static TextObject textStars;
		public static TextObject textStarsResult;
		public static TextObject textStarsScore;
		
		public static TextObject textLevelUnlocked;
		public static TextObject textBallUnlocked;
		public static TextObject textMiscUnlocked;
		
		public static TextObject textTotalGold;
		
		public static TextObject textPressReturn;
		
		public static TextObject textNextLevel;
		
		public static TextObject textRecordTime0;
		public static TextObject textRecordTime1;
		public static TextObject textRecordTime2;
		public static TextObject textRecordRPMmax;
		public static TextObject textRecordRPMMean;
		public static TextObject textRecordSpeedMax;
		public static TextObject textRecordSpeedMean;
				
		/// <summary>
		/// Rewinds the reveal to the first title and first column. placeinTextCounter, flyDir0Set
		/// and the text contents are left unchanged.
		/// </summary>
		public static void InitFlyScreen(){
			removeTextCounter = 0;
			currentScreen = ScreenType.Score;
			currentTitle = Title.Title;
			currentScoreTitle = ScoreTitle.start;
			itemCount = 0;
			itemDisplayCounter = 0;
			itemZoomCounter = 0;
		}
		
		/// <summary>
		/// Cycles from 0 to 1 to pulse the brightness of the continue prompt.
		/// </summary>
		public static float textColorTime = 0;
		public static string levelCompletedLostString;
		/// <summary>
		/// Only the label texts and the continue prompt get their content here. Result, score,
		/// unlocked, record and next-level texts are created empty.
		/// </summary>
		public static void InitGraphics(Device device){	
			if (isGraphicsInited) return;
			isGraphicsInited = true;
			
			textLevel = TextObject.CreateTextObject(device, 10);
			textLevel.SetText("Level:");
			
			textLevelResult = TextObject.CreateTextObject(device, 15);
			textLevelScore = TextObject.CreateTextObject(device, 15);

			textTime = TextObject.CreateTextObject(device, 17);
			textTime.SetText("Time award:");
			textTimeResult = TextObject.CreateTextObject(device, 10);
			textTimeScore = TextObject.CreateTextObject(device, 15);
			
			textStars = TextObject.CreateTextObject(device, 16);
			textStars.SetText("Pick-up award:");
			textStarsResult = TextObject.CreateTextObject(device, 10);
			textStarsScore = TextObject.CreateTextObject(device, 15);
			
			textLevelUnlocked = TextObject.CreateTextObject(device, 20);
			textBallUnlocked = TextObject.CreateTextObject(device, 20);
			textMiscUnlocked = TextObject.CreateTextObject(device, 20);
			textTotalGold = TextObject.CreateTextObject(device, 20);
			
			textPressReturn = TextObject.CreateTextObject(device, 37);
			textPressReturn.SetText("Press any key or button to continue");
			textPressReturn.SetSize(0.04f);
			
			textNextLevel = TextObject.CreateTextObject(device, 40);


			
			textRecordTime0 = TextObject.CreateTextObject(device, 40);
			textRecordTime1 = TextObject.CreateTextObject(device, 40);
			textRecordTime2 = TextObject.CreateTextObject(device, 40);
			textRecordRPMmax = TextObject.CreateTextObject(device, 80);
			textRecordRPMMean = TextObject.CreateTextObject(device, 80);
			textRecordSpeedMax = TextObject.CreateTextObject(device, 80);
			textRecordSpeedMean = TextObject.CreateTextObject(device, 80);
			
			textColorTime = 0;
		}
		
		public static void RenderContinueText(Device device, Camera camera, LightProperties light, Counter counter){
			textColorTime += counter.dt;
			if (textColorTime > 1) textColorTime = 0;
			// Maps the one-second cycle to a brightness that falls and rises again: time 0 gives 1
			// (white), 0.5 gives 0 (black), 0.75 gives 0.5.
			float t = (float)Math.Abs(textColorTime-0.5f)*2;
			ColorValue cv = new ColorValue(t,t,t,1);
			Color color = Color.FromArgb(cv.ToArgb());
			textPressReturn.SetSize(0.04f);
			// Centres the prompt horizontally and places its bottom edge at the bottom of the
			// screen.
			textPressReturn.DrawText((1-textPressReturn.sizeX)/2,1-textPressReturn.sizeY, color, 0.04f, false, camera, light, counter, device);
		}
		
		
		public static void RenderVictoryLostScreen(RaceEvent currentEvent, Score scoreObj,  Counter counter, LightProperties light, Camera camera, Device device){
			
			// startX is the vertical layout cursor. It starts at 0.20, and each row that
			// DrawTitleItems shows moves it down.
			float startX = 0.20f;
			float endX = 0.10f;
			float startY = 1f;
			float size = startY*(1-itemZoomCounter) + endX*itemZoomCounter;

			Color color = CommonTasks.ColorFromRGBA(255,0,0,255);
			Color colorTrans = CommonTasks.ColorFromRGBA(1,0,0,itemZoomCounter);
			
			if (currentScreen == ScreenType.Score){
				//draw score info
				DrawTitleItems(ref startX, Title.Level, textLevel, textLevelResult, scoreObj.isLevelCompleted, textLevelScore, scoreObj, camera, light, counter, device);
				// The time and pick-up rows appear only when the race defines a positive gold
				// target. Because the cursor only advances for drawn rows, later rows move up to
				// fill the gap.
				if (currentEvent.GetRaceData().timeToBeatGold > 0){
					textTimeScore.SetColor(Color.Gold);
					DrawTitleItems(ref startX, Title.GoldTime, textTime, textTimeResult, scoreObj.isCurrentGoldTimeGoldAward, textTimeScore, scoreObj, camera, light, counter, device);
				}
				if (currentEvent.GetRaceData().starsPickedGoldScore > 0) {
					textStarsScore.SetColor(Color.Gold);
					DrawTitleItems(ref startX, Title.GoldStars, textStars, textStarsResult, scoreObj.isCurrentCollectedGoldAward, textStarsScore, scoreObj, camera, light, counter, device);
				}		
			}else if (currentScreen == ScreenType.LevelInfo){
				// The next-level text shrinks as the counter falls at 2 per second, with size 0.1
				// + counter*0.3; for example, a counter of 0.5 gives 0.25. Once it falls below
				// 0.001 the text is drawn white at 0.1.
				if (placeinTextCounter > 0.001f){
					placeinTextCounter -= counter.dt*2;
					if (placeinTextCounter < 0) placeinTextCounter = 0;
					Color color2 = CommonTasks.ColorFromRGBA(1,1,1,-placeinTextCounter);
					textNextLevel.SetSize(0.1f + placeinTextCounter*0.3f);
					textNextLevel.DrawText((1 - textNextLevel.sizeX) / 2, 0.05f, color2, 0.1f + placeinTextCounter, false, camera, light, counter, device); // showed text
				}else{
					textNextLevel.DrawText((1 - textNextLevel.sizeX) / 2, 0.05f, Color.White, 0.1f, false, camera, light, counter, device); // showed text
				}
			}else if (currentScreen == ScreenType.RecordTime){
				// The counter falls at 1.5 per second here. The seven record lines are stacked
				// every 0.1 from 0.1 to 0.7, and the first is larger (0.08 rather than 0.05).
				if (placeinTextCounter > 0.001f){
					placeinTextCounter -= counter.dt*1.5f;
					if (placeinTextCounter < 0) placeinTextCounter = 0;
					Color color2 = CommonTasks.ColorFromRGBA(1,1,1,-placeinTextCounter);
					textRecordTime0.SetSize(0.08f + placeinTextCounter*0.3f);
					textRecordTime0.DrawText((1 - textRecordTime0.sizeX) / 2, 0.1f, color2, 0.08f + placeinTextCounter, false, camera, light, counter, device); // showed text
					textRecordTime1.SetSize(0.05f + placeinTextCounter*0.3f);
					textRecordTime1.DrawText((1 - textRecordTime1.sizeX) / 2, 0.2f, color2, 0.05f + placeinTextCounter, false, camera, light, counter, device); // showed text
					textRecordTime2.SetSize(0.05f + placeinTextCounter*0.3f);
					textRecordTime2.DrawText((1 - textRecordTime2.sizeX) / 2, 0.3f, color2, 0.05f + placeinTextCounter, false, camera, light, counter, device); // showed text
					
					textRecordRPMmax.SetSize(0.05f + placeinTextCounter*0.3f);
					textRecordRPMmax.DrawText((1 - textRecordRPMmax.sizeX) / 2, 0.4f, color2, 0.05f + placeinTextCounter, false, camera, light, counter, device); // showed text
					textRecordRPMMean.SetSize(0.05f + placeinTextCounter*0.3f);
					textRecordRPMMean.DrawText((1 - textRecordRPMMean.sizeX) / 2, 0.5f, color2, 0.05f + placeinTextCounter, false, camera, light, counter, device); // showed text
					textRecordSpeedMax.SetSize(0.05f + placeinTextCounter*0.3f);
					textRecordSpeedMax.DrawText((1 - textRecordSpeedMax.sizeX) / 2, 0.6f, color2, 0.05f + placeinTextCounter, false, camera, light, counter, device); // showed text
					textRecordSpeedMean.SetSize(0.05f + placeinTextCounter*0.3f);
					textRecordSpeedMean.DrawText((1 - textRecordSpeedMean.sizeX) / 2, 0.7f, color2, 0.05f + placeinTextCounter, false, camera, light, counter, device); // showed text
				}else{
					textRecordTime0.DrawText((1 - textRecordTime0.sizeX) / 2, 0.1f, Color.White, 0.08f, false, camera, light, counter, device); // showed text
					textRecordTime1.DrawText((1 - textRecordTime1.sizeX) / 2, 0.2f, Color.White, 0.05f, false, camera, light, counter, device); // showed text
					textRecordTime2.DrawText((1 - textRecordTime2.sizeX) / 2, 0.3f, Color.White, 0.05f, false, camera, light, counter, device); // showed text
					
					textRecordRPMmax.DrawText((1 - textRecordRPMmax.sizeX) / 2, 0.4f, Color.White, 0.05f, false, camera, light, counter, device); // showed text
					textRecordRPMMean.DrawText((1 - textRecordRPMMean.sizeX) / 2, 0.5f, Color.White, 0.05f, false, camera, light, counter, device); // showed text
					textRecordSpeedMax.DrawText((1 - textRecordSpeedMax.sizeX) / 2, 0.6f, Color.White, 0.05f, false, camera, light, counter, device); // showed text
					textRecordSpeedMean.DrawText((1 - textRecordSpeedMean.sizeX) / 2, 0.7f, Color.White, 0.05f, false, camera, light, counter, device); // showed text
				}
				
			}
			
			// The total gold line shows only on the Score screen and only after the removal fade
			// has finished.
			if (removeTextCounter <= 0 & currentScreen == ScreenType.Score){
				textTotalGold.DrawText((1 - textTotalGold.sizeX) / 2, 0.8f, Color.Gold, 0.1f, false, camera, light, counter, device); // showed text
			}
			
			// The prompt waits until every title has been revealed, the removal fade has ended and
			// the level is not about to quit. It is never shown on LevelInfo.
			if (currentTitle >= Title.Done & removeTextCounter <= 0.001f & counter.quitLevelIn <= 0.001f & !(currentScreen == ScreenType.LevelInfo)){
				RenderContinueText(device, camera, light, counter);
			}
		}
		
		/// <summary>
		/// Draws one row in three centred columns at x 0.2, 0.5 and 0.8, but only once currentTitle
		/// has reached this row's title. The column being revealed uses the zoom size and
		/// itemZoomCounter as alpha. Earlier columns, and every column of earlier titles, use the
		/// final size endX with alphaControl as alpha. y advances only when the row is drawn.
		/// </summary>
		public static void DrawTitleItems(ref float y, Title title, TextObject textObj0, TextObject textObj1, bool isGreen, TextObject textObj2, Score scoreObj,  Camera camera, LightProperties light, Counter counter, Device device){
			float startX = 0.20f;
			float startX2 = 0.50f;
			float startX3 = 0.80f;
			float endX = 0.10f;
			float startY = 1f;
			float size = startY*(1-itemZoomCounter) + endX*itemZoomCounter;
			Color color = CommonTasks.ColorFromRGBA(255,0,0, 255);
			
			float alphaControl = 1;
			if (removeTextCounter > 0){
				// As the counter falls from 3 to 0, endX grows from 0.1 to 1.1, and the endX/2
				// term also pushes rows downward. Alpha is (counter-1.5)/1.5, clamped at 0, so at
				// 2.25 it is 0.5.
				endX += (3-removeTextCounter)/3;
				alphaControl = System.Math.Max(0,(removeTextCounter-1.5f)/1.5f);
			}
			if (currentTitle >= title){
				
				if (currentScoreTitle == ScoreTitle.start & currentTitle == title){
					color = CommonTasks.ColorFromRGBA(1,0,0,itemZoomCounter);
					textObj0.SetSize(size);
					textObj0.DrawText(startX - textObj0.sizeX/2, y - textObj0.sizeY/2 + endX/2, color, size, false, camera, light, counter, device); // showed text
				}else if (currentTitle > title | currentScoreTitle > ScoreTitle.start){
					color = CommonTasks.ColorFromRGBA(1,0,0,alphaControl);
					textObj0.SetSize(endX);
					textObj0.DrawText(startX - textObj0.sizeX/2, y - textObj0.sizeY/2 + endX/2, color, endX, false, camera, light, counter, device); // showed text
				}
				
				// The result column is green when isGreen is set and red otherwise.
				if (currentScoreTitle == ScoreTitle.result & currentTitle == title){
					if (isGreen) color = CommonTasks.ColorFromRGBA(0,1,0,itemZoomCounter);
					else color = CommonTasks.ColorFromRGBA(1,0,0,itemZoomCounter);
					textObj1.SetSize(size);
					textObj1.DrawText(startX2 - textObj1.sizeX/2, y - textObj1.sizeY/2 + endX/2, color, size, false, camera, light, counter, device); // showed text
				}else if (currentTitle > title | currentScoreTitle > ScoreTitle.result){
					if (isGreen) color = CommonTasks.ColorFromRGBA(0,1,0,alphaControl);
					else color = CommonTasks.ColorFromRGBA(1,0,0,alphaControl);
					textObj1.SetSize(endX);
					textObj1.DrawText(startX2 - textObj1.sizeX/2, y - textObj1.sizeY/2 + endX/2, color, endX, false, camera, light, counter, device); // showed text
				}
				
				// The score column draws with the text object's own colour, which the caller may
				// set to gold, after overwriting its alpha.
				if (currentScoreTitle == ScoreTitle.score & currentTitle == title){
					color = CommonTasks.ColorFromRGBA(1,0.85f,0,itemZoomCounter);
					textObj2.SetSize(size);
					textObj2.color.Alpha = itemZoomCounter;
					textObj2.DrawText(startX3 - textObj2.sizeX/2, y - textObj2.sizeY/2 + endX/2, textObj2.color, size, false, camera, light, counter, device); // showed text
				}else if (currentTitle > title | currentScoreTitle > ScoreTitle.score){
					color = CommonTasks.ColorFromRGBA(1,0.85f,0,alphaControl);
					textObj2.color.Alpha = alphaControl;
					textObj2.SetSize(endX);
					textObj2.DrawText(startX3 - textObj2.sizeX/2, y - textObj2.sizeY/2 + endX/2, textObj2.color, endX, false, camera, light, counter, device); // showed text
				}
			// Row height plus a 0.05 gap; measured from the label after its last SetSize.
			y = y + (textObj0.sizeY + 0.05f);
			}
		}
		
		public static void UpdateScreen(Camera camera, Counter counter, LavaMap lava, Track currentLevel){
			// Eases the camera toward the targets and rebuilds the view only after the lava clamp,
			// so the view matrix uses the clamped position.
			camera.Fly(flyToPos, flyToLook, flyToRight, 3f, counter.dt);
			
			// don't let camera reach the lava - 5 units min distance
			if (GameSetup.isDrawLava & LavaMap.isUseLava){
				// The actual camera is kept 5 units above the lava height at its X/Z, while the
				// fly target is kept 10 units above.
				float lavaHeight = lava.Height(currentLevel, camera.pos.X, camera.pos.Z, counter) + 5.0f;
				if (lavaHeight >= camera.pos.Y) camera.pos.Y = lavaHeight;
			}
			
			
			camera.BuildView();		
		}
		
		
		
		public static void UpdateVictoryLostScreen(PlayerBall ball, Camera camera, Counter counter, Score scoreObj, Track currentLevel, JoystickHandler joystick, MouseKeyboardHandler mouse, PlayerData player, LavaMap lava){
			
			// Both branches that compare against delay assign the same target.
			float delay = 4f;
			if (!flyDir0Set){
				flyDir0Set = true;
				flyDir0 = camera.look;
				flyDir0Time = 0;
				// Heading of the starting look direction in the X/Z plane; the orbit starts from
				// this angle.
				startCameraAngle = FMath.AtanFull(camera.look.X, camera.look.Z);
			}

			float dist = camera.dist.Length();
			
			// Orbits the ball at radius 0.6*camera.dist.Z, turning 0.1 radians per second. Height
			// is (0.5 + 0.2*t^0.2)*camera.dist.Y, so at t = 1 it is 0.7*dist.Y and at t = 32 it is
			// 0.9*dist.Y.
			Vector3 wantedPos = new Vector3(ball.move.position.X + (0.6f+flyDir0Time*0)*camera.dist.Z*FMath.Cos(flyDir0Time*0.1f+startCameraAngle),
				   ball.move.position.Y + (0.5f+FMath.Pow(flyDir0Time,0.2f)*0.2f)*camera.dist.Y,
				   ball.move.position.Z + (0.6f+flyDir0Time*0)*camera.dist.Z*FMath.Sin(flyDir0Time*0.1f+startCameraAngle)
			);
			
			Vector3 wantedCenter = ball.move.position + flyDir0*10;
			if (flyDir0Time < delay){
			
				flyToPos = wantedPos;
				
			}else flyToPos = wantedPos;

			// don't let camera reach the lava - 10 units min distance
			if (GameSetup.isDrawLava & LavaMap.isUseLava){
				float lavaHeight = lava.Height(currentLevel, flyToPos.X, flyToPos.Z, counter) + 10.0f;
				if (lavaHeight >= flyToPos.Y) flyToPos.Y = lavaHeight;
			}
			
			// Looks from the current camera position toward the ball, then adds an upward tilt
			// that grows to a full unit after 5 seconds.
			flyToLook = -camera.pos + ball.move.position;
			flyToLook.Normalize();
			flyToLook = flyToLook + FMath.Up()*System.Math.Min(1, flyDir0Time*0.2f);


			// Caps Y so the camera always looks somewhat downward before normalising again.
			if (flyToLook.Y > -0.2f) flyToLook.Y = -0.2f;
			flyToLook.Normalize();


			// Right vector perpendicular to world up and the look direction, which camera.Fly uses
			// together with position and look.
			flyToRight = Vector3.Cross(FMath.Up(),flyToLook);
			flyToRight.Normalize();
			
			// Uses the targets just set. Time advances afterwards, so the first frame computes
			// everything with t = 0.
			UpdateScreen(camera, counter, lava, currentLevel);
			
			flyDir0Time += counter.dt;

		}
		
		/// <summary>
		/// Returns true only when every title has been revealed and any key, joystick button or
		/// mouse button is down. The keyboard state argument is not read; KeyboardHandler is
		/// queried instead.
		/// </summary>
		public static bool CheckForContinue(Microsoft.DirectX.DirectInput.KeyboardState state, JoystickHandler joystick, MouseKeyboardHandler mouse){
			if (FlyScreen.currentTitle == FlyScreen.Title.Done){
	            if (KeyboardHandler.IsAnyKeyPressed()){
					return true;
				}
				
	            if (joystick.IsAnyButtonPressed()){
					return true;
				}
				if (mouse.IsAnyButtonPressed()){
					return true;
				}
			}
			return false;
		}
	}
}

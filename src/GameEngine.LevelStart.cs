/*
 * Prepares everything a race needs before it starts. It records the attempt on the player and
 * saves, then picks quality settings from the computer performance grade. It sets lighting, time
 * of day, world size and camera, and builds the ground, distant terrain, lava, lake and coaster
 * meshes. Then it places power-ups, the player ball and the opponent balls, sorting opponents into
 * three handicap groups. It reads currentEvent and currentCourse, so both must be set first.
 * Buffers from a previous run are disposed before being rebuilt, and the loading screen is redrawn
 * with the window messages pumped between the heavy stages.
 */
namespace RollinCoaster
{
	using System;
	using System.IO;
	using System.Drawing;
	using System.Windows.Forms;
	using DirectInput = Microsoft.DirectX.DirectInput;
	using Direct3D = Microsoft.DirectX.Direct3D;
	using DirectSound = Microsoft.DirectX.DirectSound;
	using Microsoft.DirectX;


	public partial class GameEngine : System.Windows.Forms.Form
	{

		/// <summary>
		/// initializes all important variables before a level starts, sets inintial positions etc.
		/// must be called before each level starts.
		/// </summary>
		public void InitLevelStart()
		{
			// Everything below reads currentTrack, so it has to be taken from the event before
			// anything else runs.
			currentTrack = currentEvent.GetTrack();

			player.SetRaceEventTried(currentEvent);
			player.numTimesPlayedTotal++;
			// The gold time is turned into a minutes/seconds display string once per start.
			currentTrack.goldTimeAwardString = CommonTasks.MinuteSecString2(currentEvent.GetRaceData().timeToBeatGold);
			// The temporary rpm and speed mean/max accumulators are zeroed so that statistics from
			// an earlier run on this track do not carry over.
			currentTrack.rpmMeanTmp = 0;
			currentTrack.rpmMeanTimeTmp = 0;
			currentTrack.rpmMaxTmp = 0;
			currentTrack.speedMaxTmp = 0;
			currentTrack.speedMeanTimeTmp = 0;
			currentTrack.speedMeanTmp = 0;
			SkyBox.courseChangeFactor = 0;
			// The number of opponent balls comes from the event, and it bounds the opponent loops
			// further down.
			GameSetup.numOtherBalls = currentEvent.GetRaceData().numOpponents;

			// The increased play count and the tried event are saved before any loading begins.
			player.SaveToFile();

			GameMenu.lastEventPlayed = currentEvent;

			wideScreenMask.SetIsUnmasked();

			counter.ResetAtLevelStart();

			SetLevelMode();

			// A restarted level keeps its loaded textures; only a fresh start flushes them.
			if (!GameMenu.isRestartedLevel)CommonTasks.FlushTextureArray();  // in order to reload textures to a level (e.g. if the world map change)

			// Both subgrid counts and the two factors keep their defaults of 1 if the grade
			// matches no case.
			int groundMapSubgrid = 1;  // number of subgrid boxes for the coarse mapmesh
			int distGroundMapSubgrid = 1; // number of subgrid boxes for the distant meshmap

			particleFactor = 1;
			fogFactor = 1;
			// Min and Low use subgrids 16/4, Mid 8/2, High 2/2 and Max 1/1. Only High and Max turn
			// on isUseMini; the crowd count rises from 5 to 30.
			switch (GameSetup.computerPerformance)
			{
				case GameSetup.Grade.Min:
					GameSetup.useMiniDistance = 200;
					groundMapSubgrid = 16;
					distGroundMapSubgrid = 4;
					particleFactor = 0.5f;
					fogFactor = 0.3f;
					GameSetup.numCrowdElementals = 5;
					GameSetup.isUseMini = false;
					break;

				case GameSetup.Grade.Low:
					GameSetup.useMiniDistance = 200;
					groundMapSubgrid = 16;
					distGroundMapSubgrid = 4;
					particleFactor = 0.6f;
					fogFactor = 0.5f;
					GameSetup.numCrowdElementals = 8;
					GameSetup.isUseMini = false;
					break;

				case GameSetup.Grade.Mid:
					GameSetup.useMiniDistance = 250;
					groundMapSubgrid = 8;
					distGroundMapSubgrid = 2;
					particleFactor = 0.9f;
					fogFactor = 0.8f;
					GameSetup.isUseMini = false;
					GameSetup.numCrowdElementals = 10;
					break;

				case GameSetup.Grade.High:
					GameSetup.useMiniDistance = 400;
					groundMapSubgrid = 2;
					distGroundMapSubgrid = 2;
					particleFactor = 1;
					fogFactor = 1;
					GameSetup.isUseMini = true;
					GameSetup.numCrowdElementals = 25;
					break;

				case GameSetup.Grade.Max:
					GameSetup.useMiniDistance = 500;
					groundMapSubgrid = 1;
					distGroundMapSubgrid = 1;
					particleFactor = 1;
					fogFactor = 1;
					GameSetup.isUseMini = true;
					GameSetup.numCrowdElementals = 30;
					break;
			}


			// A new LightProperties is built from the setup colours each start; the fog factor is
			// stored statically on the class.
			light = new LightProperties();
			light.ambient = GameSetup.lightAmbient;
			light.diffuse = GameSetup.lightDiffuse;
			light.specular = GameSetup.lightSpecular;

			LightProperties.fogFactor = fogFactor;

			// fogCode becomes the index of the area whose name matches the course, searching from
			// index 1; it stays 0 if none matches. Lava is enabled only for indices 2 and 3.
			int fogCode = 0;
			for ( int i=1;i<GameSetup.areaNames.Length;i++)
				if (currentCourse.name == GameSetup.areaNames[i])
				{
					fogCode = i;
					break;
				}
			if (fogCode==2 | fogCode==3) LavaMap.isUseLava = true; else LavaMap.isUseLava =false;


			// The race's start hour and minute set the clock, sun and stars. levelTimeHour is the
			// same time as fractional hours, e.g. 14:30 gives 14.5.
			counter.SetJulianTime(currentEvent.GetRaceData().timeHour,currentEvent.GetRaceData().timeMinute,light,sun,stars,false,currentCourse);
			levelTimeHour = currentEvent.GetRaceData().timeHour + currentEvent.GetRaceData().timeMinute/60.0f;

			// world size and position in relation to triggers:
			GameSetup.worldXSize = currentTrack.worldXSize;
			GameSetup.worldZSize = currentTrack.worldZSize;
			// World height is derived from the track's X size, and the water level is that height
			// divided by waterHeightDivider.
			GameSetup.worldHeight = GameSetup.GetWorldHeight(currentTrack.worldXSize);
			GameSetup.waterHeight = GameSetup.worldHeight / GameSetup.waterHeightDivider;

			// The field of view is 0.28π radians (about 50°), and the far plane sits at
			// fogStart+fogRange, where the fog ends.
			camera.SetLens(0.28f*FMath.PI, GameSetup.aspect, 1.0f, light.fogStart+light.fogRange);
			camera.BuildView();
			camera.InitShakeLevel();

			// The near ground map uses 16 subgrid cells per side; distant terrain and lava use
			// half, 8.
			GameSetup.worldSubGridSize = 16;


			// dispose these in case of nother than the first demo rerun:
			if (groundMap!=null)groundMap.DisposeVertexBuffer();
			// The old vertex buffers are released before new maps replace them, so repeated starts
			// do not keep the previous ones.
			if (lava!=null) lava.DisposeVertexBuffer();

			LoadingScreen.DrawScreen(this.device,counter,light,camera);

			// The course name picks the sky box index and, if snowing is on, the matching
			// precipitation; any name other than areas 1–3 falls back to index 0.
			if (currentCourse.name == GameSetup.areaNames[1])
			{
				SkyBox.courseIndexNum=1; // wasteland
				if (GameSetup.isSnowing) snowing.SetAsh();
			}
			else if(currentCourse.name == GameSetup.areaNames[2])
			{
				SkyBox.courseIndexNum=2;
				if (GameSetup.isSnowing) snowing.SetLava();
			}
			else if (currentCourse.name == GameSetup.areaNames[3])
			{
				SkyBox.courseIndexNum=3;
				if (GameSetup.isSnowing) snowing.SetTerfa();
			}
			else
			{
				SkyBox.courseIndexNum=0; // laguna
				if (GameSetup.isSnowing) snowing.SetFlash();
			}

			// The depth bitmap is generated from the height map at water level here and used later
			// as the lake's texture.
			groundMap = new GroundMap(GameSetup.worldXSize,GameSetup.worldZSize,groundMapSubgrid,GameSetup.worldHeight,"overlay.jpg");
			groundMap.AddWorldMap( currentTrack.worldPos.X, currentTrack.worldPos.Z, GameSetup.worldMapFilename,false);
			Bitmap depthTexture = groundMap.GenerateDepthBMPFromHeight(GameSetup.waterHeight);
			// The subgrid has to exist before the vertex buffer is created and filled from it.
			groundMap.GenerateSubGrid(4,GameSetup.worldSubGridSize,GameSetup.worldSubGridSize);

			if (GameSetup.isDrawGround)
			{
				groundMap.CreateVertexBuffer(this.device,new Direct3D.VertexDeclaration(this.device,UserVertexFormats.PNTvertex.elements));
				groundMap.FillVertexBuffer();

				groundMap.LoadTextures(this.device,GameSetup.groundMapTextures1);
	
				// Track 70640 in level mode gets the eruption ground effect; every other track
				// uses the normal one.
				if (currentEvent.GetTrack().indexNum == 70640 & isLevelMode) groundMap.subGrid.effect = CommonTasks.CreateEffect(this.device,"grounderupttech.fx");
				else groundMap.subGrid.effect = CommonTasks.CreateEffect(this.device,"groundtech.fx");

				groundMap.SetGroundColors(currentCourse);
			}

			LoadingScreen.DrawScreen(this.device,counter,light,camera);
			// Window messages are pumped so the window stays responsive during loading; any
			// exception from this is ignored.
			try{Application.DoEvents();}
			catch(System.Exception){}

			// distant terrain:
			bool oldIsUseMini;
			if (GameSetup.isDistantTerrain)
			{
				// isUseMini is saved and forced off while the distant terrain and lava are built,
				// then restored.
				oldIsUseMini = GameSetup.isUseMini;
				if (distGroundMap!=null)distGroundMap.DisposeVertexBuffer();
				GameSetup.isUseMini = false;
				// The distant map covers the world extent multiplied by worldMapSizeFactor. Its
				// texture tile scale is multiplied by the same factor after the textures are
				// loaded.
				distGroundMap = new GroundMap(GameSetup.worldXSize*GameSetup.worldMapSizeFactor,GameSetup.worldZSize*GameSetup.worldMapSizeFactor,distGroundMapSubgrid,GameSetup.worldHeight,GameSetup.worldMapFilename);
				distGroundMap.GenerateSubGrid(4,GameSetup.worldSubGridSize/2,GameSetup.worldSubGridSize/2);;
				distGroundMap.CreateVertexBuffer(this.device,new Direct3D.VertexDeclaration(this.device,UserVertexFormats.PNTvertex.elements));
				distGroundMap.FillVertexBufferDistantMap(currentTrack,true);
				distGroundMap.LoadTextures(this.device,GameSetup.groundMapTextures1);
				distGroundMap.textureTileScale *= GameSetup.worldMapSizeFactor ;
			
				if (currentEvent.GetTrack().indexNum == 70640 & isLevelMode) distGroundMap.subGrid.effect = CommonTasks.CreateEffect(this.device,"grounderupttech.fx");
				else distGroundMap.subGrid.effect = CommonTasks.CreateEffect(this.device,"groundtech.fx");
			
				distGroundMap.SetGroundColors(currentCourse);

				LoadingScreen.DrawScreen(this.device,counter,light,camera);
				try{Application.DoEvents();}
				catch(System.Exception){}

				// lava:
				GameSetup.eruptionFrac= 0;
				// Lava is built on top of the distant ground map, so it exists only when distant
				// terrain is on. The current and wanted fractions start equal, and the surface is
				// offset down by 1% of world height.
				lava = new LavaMap(distGroundMap,distGroundMapSubgrid,"volcanoislandLavaMap.png");
				lava.textureTileScale = 64;
				lava.lavaFraction = currentEvent.GetRaceData().lavaFractionStart;
				lava.wantedLavaFraction = currentEvent.GetRaceData().lavaFractionStart;
				lava.heightMult = 1f;
				lava.heightAdd = -GameSetup.worldHeight / 100f;

				if (GameSetup.isDrawLava)
				{
					lava.GenerateSubGrid(4,GameSetup.worldSubGridSize/2,GameSetup.worldSubGridSize/2);
					// The lava's subgrid and graphics are created only when lava drawing is
					// enabled.
					lava.CreateGraphics(this.device,true,currentEvent.GetTrack());
				}
				GameSetup.isUseMini = oldIsUseMini;
			}

			try{Application.DoEvents();}
			catch(System.Exception){}

			// clear particles:
			if (GameSetup.isDust) dust.KillAll();
			if (GameSetup.isRailsparks) railsparks.KillAll();
			if (GameSetup.isBallparks) ballsparks.KillAll();
			if (GameSetup.isBubbles) bubbles.KillAll();
			if (GameSetup.isVolcanoSmoke)
			{
				volcanoSmoke.KillAll();
				volcanoStones.KillAll();
			}
			energySparks.KillAll();
			energySparks2.KillAll();
			reactorFire.KillAll();
			reactorWind.KillAll();
			reactorWater.KillAll();
			reactorEarth.KillAll();
			if (GameSetup.isPowerUps) pickupSparks.KillAll();
			if (GameSetup.isCrowdElementals) Elemental.KillAll();

			GameMenu.menuSparks0.KillAll();
			GameMenu.sparksFire.KillAll();
			GameMenu.sparksWater.KillAll();
			GameMenu.sparksEarth.KillAll();
			GameMenu.sparksWind.KillAll();


			// init monsters:
			if (GameSetup.isOtherBalls)
			{
				// Each opponent slot up to numOtherBalls has its old buffer and effect disposed
				// and is replaced by a new OtherBall. The graphics steps run in order: load data,
				// create buffer, fill it, then effect and texture.
				for (int i=0;i<GameSetup.numOtherBalls;i++)
				{
					xBalls[i].DisposeVertexBuffer();
					if (xBalls[i].effect!=null) xBalls[i].effect.Dispose();
					xBalls[i] = new OtherBall(rand,i);
					xBalls[i].LoadGraphicsData();
					xBalls[i].CreateVertexBuffer(this.device);
					xBalls[i].FillPNTVertexBufferFromData(); // ball
					xBalls[i].CreateEffect(this.device);
					xBalls[i].LoadTexture(this.device);
				}
			}



			LoadingScreen.DrawScreen(this.device,counter,light,camera);
			try{Application.DoEvents();}
			catch(System.Exception){}


			// lake:
			if (GameSetup.isLake)
			{
				if(lake!=null)lake.DisposeVertexBuffer();
				// The lake spans the world at water height. It starts with laguna colours, which
				// are overridden per area; areas 2 and 3 share the same colours.
				lake = new Floorobject(GameSetup.worldXSize,GameSetup.worldZSize,GameSetup.waterHeight);
				
				lake.SetLagunaColors();
				if (currentCourse.name == GameSetup.areaNames[1]) lake.SetWastelandsColors();
				else if (currentCourse.name == GameSetup.areaNames[2]) lake.SetPart3Colors();
				else if (currentCourse.name == GameSetup.areaNames[3]) lake.SetPart3Colors();

				lake.alphaDepthFactor=16;
			
				lake.colorDepthFactor=1.0f;
				lake.colorDepthMax= 1.0f;
			
				lake.textureFilename = "";
		
				lake.wavesTileFactor = 100;
				float waterSpeed = 0.01f;
				// The two wave layers scroll in different directions at the same scale: (0.01, 0)
				// and (0.009, 0.0043) per step.
				lake.scrollSpeed1 = new Vector2(1,0)*waterSpeed;
				lake.scrollSpeed2 = new Vector2(0.9f,0.43f)*waterSpeed;
				
				lake.CalcGrid();

				lake.CreateVertexBuffer(this.device);
				lake.FillVertexBuffer();
				lake.CreateEffect(this.device);
				lake.LoadTexture(this.device);
				// The depth bitmap made from the ground map is handed to the lake here.
				lake.SetTexture(this.device,depthTexture);
				
				if(lakeFloor!=null)lakeFloor.DisposeVertexBuffer();
				// The lake floor is a simple plane at height -3 under the water surface.
				lakeFloor = new FloorobjectSimple(GameSetup.worldXSize,GameSetup.worldZSize,-3,light);
				lakeFloor.CalcGrid();
				lakeFloor.CreateVertexBuffer(this.device);
				lakeFloor.FillVertexBuffer();
				lakeFloor.CreateEffect(this.device);
			}


			try{Application.DoEvents();}
			catch(System.Exception){}


			// coaster and track:
			if (GameSetup.isCoaster)
			{
				// A random track is generated over the ground map and has its segments and
				// railings computed. Otherwise the coaster is loaded from
				// executablePath/coasterPath/coasterFilename and recoloured for the course.
				if (coaster!=null)coaster.DisposeAllVertexBuffer();
				coaster = new Coaster();
				if (currentTrack.isRandom)
				{
					coaster.GenerateRandomCoaster(groundMap);
					coaster.CalcSegments(true);
					coaster.CalcRandomRailings();
				}
				else
				{
					coaster.LoadFromFile(GameSetup.executablePath + "/" +GameSetup.coasterPath+"/"+ currentTrack.coasterFilename);
					currentCourse.ApplyColors(coaster);

				}

				coaster.CreateVertexBuffers(this.device);
				coaster.FillSegmentsVertexBuffers(isEditorMode);
				coaster.CreateSegmentEffect(this.device);
				coaster.LoadTextures(this.device);
				// AI analysis runs after the segment buffers are filled; the editor and score are
				// then bound to the new coaster.
				coaster.AnalyzeForAI();
					
				editor = new CoasterEditor(coaster);

				scoreObj.CurrentZero();
			}


			LoadingScreen.DrawScreen(this.device,counter,light,camera);
			// Help texts are chosen from the current input devices and the player.
			counter.SetHelpTexts(joystick,mouse,player);

			try{Application.DoEvents();}
			catch(System.Exception){}


			// elementals:
			if (GameSetup.isCrowdElementals)
			{
				// The elementals are cleared again and regenerated along the coaster, using the
				// count chosen by the performance grade.
				Elemental.KillAll();
				elementals = Elemental.GenerateLevelElementals(GameSetup.numCrowdElementals,rand,coaster);
			}

			// pickup powerups:
			if (GameSetup.isPowerUps)
			{
				// Every power-up shares the vertex buffer, effect and texture of basePowerUp
				// instead of creating its own.
				powerUps = PowerUp.CreateRandomPlacedPowerUps(coaster,currentEvent,ball,rand);
				for (int i=0;i<powerUps.Length;i++)
				{
					powerUps[i].SetVertexBuffer(basePowerUp);
					powerUps[i].effect = basePowerUp.effect;
				}
				for (int i=0;i<powerUps.Length;i++)
				{
					powerUps[i].texture = basePowerUp.texture;
				}
			}

			try{Application.DoEvents();}
			catch(System.Exception){}

			// initialize player ball:
			if (GameSetup.isPlayerBall)
			{
				// Without a player ball, the camera is put at the setup start position and placed
				// on the ground.
				ball.PlaceBallAtCoasterStart(coaster,camera,counter);
				ball.SetInitialBallProperties();
				ball.updates.UpdateForElement(ball,player.updateLevel, player);
	
			}
			else
			
			{
				camera.pos = GameSetup.startPosition;
				camera.PlaceOnGround(groundMap,100);
			}

			// place the other balls at the start position:
			if (GameSetup.isOtherBalls)
			{
				// Opponents are split into fighters, kids and wimps. Fighters are floor((n-1)/3),
				// at least 1, plus up to three random extras with probabilities skill, skill/2 and
				// skill/10, capped at n. Kids are half the rest rounded up, plus the same kind of
				// extras, capped at the rest; wimps take the remainder. Example: n=7 with no
				// extras gives 2 fighters, 3 kids and 2 wimps.
				Opponent[] xOpponents = Opponent.SelectOpponents(currentEvent.GetRaceData().numOpponents,currentEvent.GetRaceData().raceSkillLevel,player.opponents);
				int fighters = (int) FMath.Floor((currentEvent.GetRaceData().numOpponents-1)/3f);
				if (!(fighters>0)) fighters=1;
				if (rand.NextDouble()	< currentEvent.GetRaceData().raceSkillLevel) fighters++;
				if (rand.NextDouble()	< currentEvent.GetRaceData().raceSkillLevel*0.5f) fighters++;
				if (rand.NextDouble()	< currentEvent.GetRaceData().raceSkillLevel * 0.1f) fighters++;
				if (fighters>currentEvent.GetRaceData().numOpponents) fighters = currentEvent.GetRaceData().numOpponents;
				int tmp=currentEvent.GetRaceData().numOpponents - fighters;
				int kids = (int) FMath.Ceil(tmp/2f);
				if (rand.NextDouble() < currentEvent.GetRaceData().raceSkillLevel) kids++;
				if (rand.NextDouble() < currentEvent.GetRaceData().raceSkillLevel * 0.5f) kids++;
				if (rand.NextDouble() < currentEvent.GetRaceData().raceSkillLevel * 0.1f) kids++;
				if (kids>tmp) kids = tmp;
				int wimps=currentEvent.GetRaceData().numOpponents - fighters - kids;
				// Groups are handed out by slot order: the first slots become fighters, then kids,
				// then wimps.
				for (int i=0;i<GameSetup.numOtherBalls;i++)
				{
					xBalls[i].PlaceOtherBallAtStartPosSingleLine(i,coaster,camera,0f);
					xBalls[i].SetInitialBallProperties();
					xOpponents[i].SetBallProps(xBalls[i]);
					
					float raceLevel = currentEvent.GetRaceData().raceSkillLevel;


					// Fighters (group 0) get no stickiness and +0.01 speed, raised to at least 1.
					// At skill 0.7 or more they lose the handicap and their speed is set to
					// exactly 1.
					if (fighters>0)
					{
						fighters--;
						xBalls[i].rollinProp.stickyCoeffFlat = 0;
						xBalls[i].speedModifier+=0.01f; // advantage for higher classes
						if (xBalls[i].speedModifier<1)
						{
							xBalls[i].speedModifier=1.0f;
						}
						xBalls[i].groupNumber=0;
						if (raceLevel >= 0.7f)
						{
							xBalls[i].isNoHandicapFollowBall=true;
							xBalls[i].speedModifier = 1;
						}
					}
					else if (kids>0)
					{
						kids--;
						xBalls[i].groupNumber=1;
						xBalls[i].rollinProp.stickyCoeffFlat = 0;
						if (raceLevel < 0.25f)
						{
							xBalls[i].isBeginnerHandicapFollowBall = true;
							xBalls[i].rollinProp.stickyCoeffFlat = 0.04f;
						}
						if (raceLevel >= 0.5f)
						{
							xBalls[i].isNoHandicapFollowBall=true;
							xBalls[i].speedModifier = 1;
						}
					}
					else
					{
						// Wimps (group 2) lose 0.1 speed and start at stickiness 0.25 with the
						// beginner handicap. Stickiness falls to 0.15 for skill in (0.2, 0.35),
						// 0.05 in [0.35, 0.5) and 0 from 0.5, where the handicap is dropped. At
						// 0.7 or more they run without handicap at speed 1.
						wimps--;
						xBalls[i].speedModifier-=0.1f;  // more handicap for slowest class
						xBalls[i].groupNumber=2;
						xBalls[i].isBeginnerHandicapFollowBall=true;
						xBalls[i].rollinProp.stickyCoeffFlat = 0.25f;
						if (raceLevel > 0.2f & raceLevel < 0.35f)
						{
							xBalls[i].rollinProp.stickyCoeffFlat = 0.15f;
						}
						if (raceLevel >= 0.35f & raceLevel < 0.5f)
						{
							xBalls[i].rollinProp.stickyCoeffFlat = 0.05f;
						}
						if (raceLevel >= 0.5f & raceLevel < 0.7f)
						{
							xBalls[i].isBeginnerHandicapFollowBall = false;
							xBalls[i].rollinProp.stickyCoeffFlat = 0;
						}
						if (raceLevel >= 0.7f)
						{
							xBalls[i].isNoHandicapFollowBall=true;
							xBalls[i].isBeginnerHandicapFollowBall=false;
							xBalls[i].speedModifier = 1;
							xBalls[i].rollinProp.stickyCoeffFlat = 0;
						}

					}

					// Opponent upgrades are applied at the ball's own update level, with no player
					// passed.
					xBalls[i].updates.UpdateForElement(xBalls[i],xBalls[i].updateLevel, null);
				}
			}
			
			LoadingScreen.DrawScreen(this.device,counter,light,camera);
			try{Application.DoEvents();}
			catch(System.Exception){}


			// music:
			int musicIndex = (int)(FMath.Remainder(currentTrack.indexNum/2f) * 2); // choose one of the first two

			// The music index is derived from the track's indexNum; music starts only after
			// initialisation.
			InitMusic(musicIndex);
			StartMusic();
			


		
			// The deltas are zeroed after the first read so the first frame sees no leftover mouse
			// movement.
			mouse.Create(this); // screen middle center
			mouse.GetMouseData();
			mouse.dx = 0;
			mouse.dy = 0;
			mouse.dz = 0;

			player.currentArea =currentTrack.CurrentCoarse(player);

			counter.StartInfoTextsAtStart();


			// The level timer starts at the race's timerStart value, while total time, laps and
			// help-text timing restart from zero.
			ball.rollinProp.levelTime = currentEvent.GetRaceData().timerStart;
			ball.rollinProp.levelTimeTotal = 0;
			ball.lapCount = 0;
			ball.isLapsCounted = false;
			counter.helpTextLevelStartTime = 0;

		}

	}
}

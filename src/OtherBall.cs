/*
 * Defines a computer-driven ball that races the player along a coaster track. The constructor and
 * SetElement pick an element colour scheme and then call SetInitialBallProperties, which resets
 * physics, gearing, energy and lap state. Move handles one step of size dt: it settles the ball
 * against the track, ground and lava, steers toward a lane or the player, decides on energy use,
 * scales the drive by a handicap factor and passes it to move.MoveRollingBall. ChargeEnergy
 * refills what DrainEnergy removes. The static collision methods exchange the velocity components
 * along the line between overlapping balls' centres.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Imaging;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using Microsoft.DirectX.AudioVideoPlayback;

namespace RollinCoaster
{
	/// <summary>
	///Other balls are ones that can be controlled by AI
	/// </summary>
	public class OtherBall : RollinBall
	{
		/// <summary>
		/// Holds four entries; GenerateName adds them up for the name index and the displayed
		/// level.
		/// </summary>
		public float[] updateLevel; //such as lava speed boost, ball speed boost, advanced store gates
		/// <summary>
		/// Move reads this: groups 0 and 1 spend energy on steep track, when the player is ahead or
		/// when slow, group 2 only on steeper track, and the handicap branches scale group 2 down
		/// and give each group a different early-race bonus.
		/// </summary>
		public int groupNumber; //0=good, 1=medium, 2=bad
		public int numUpdates;
		/// <summary>
		/// Shared by every ball: CollideWithBall increments it for each resolved pair and stops
		/// resolving at 10, and only a reset elsewhere lowers it again.
		/// </summary>
		public static int numCollisionsThisDt = 0;
		public int indexOfBall; //index in the array xBalls[]
		/// <summary>
		/// Multiplies the drive strength in Move after the difficulty factor is applied.
		/// </summary>
		public float speedModifier; //extra speed modifier for if the ball uses energy, so you will actually have a chance when you're far behind
		public int ballType; //the type of ball - 0=regular, 1=bomber, 2=water balls, etc.
		/// <summary>
		/// Changes in Move by a rule based on numSegmentsAway, which is positive when the player is
		/// ahead.
		/// </summary>
		public float performanceScore; //higher values when close behind you, goes down when player is well ahead, can be negative
		public int soundIndexNumRoll = -1;
		public string name = "Yearrg"; // ex: Yearrg
		public string longName = "Yearrg the Yearrgh"; // ex: Yearrg the Hydrogen
		public string longFullName = "Yearg of Water level 10"; // ex: Boron of Fire level 5
		/// <summary>
		/// Energy threshold that acts as a latch: it jumps to 80 once energy falls to it and
		/// returns to 0 once energy reaches 80, so a drained ball stops boosting on gentle track
		/// until it has recharged.
		/// </summary>
		public float rechargeUpToUntilUseEnergy = 0f;
		/// <summary>
		/// Preferred lateral position as a fraction of the track width; the constructor picks it in
		/// the range 0.4 to 0.6.
		/// </summary>
		public float laneWanted = 0.5f;
		public bool isAttackPlayer = false;
		public float attackPlayerTime = 0;
		/// <summary>
		/// These three flags choose which handicap branch Move uses; SetInitialBallProperties
		/// clears all of them, so they must be set again after any reset.
		/// </summary>
		public bool isStrongHandicapFollowBall = false;
		public bool isBeginnerHandicapFollowBall = false;
		public bool isNoHandicapFollowBall = false;
		/// <summary>
		/// rand.Next(4) returns 0 to 3, so exactly one element case runs. The material is created
		/// first because every case writes its AmbientColor.
		/// </summary>
		public OtherBall( System.Random rand, int indexCount )
		{
			soundIndexNumRoll = -1;
			indexOfBall = indexCount;
			effectFilename = "rollinballtech.fx";
			graphicsDataFilename = "/graphics/ball4.c";
			graphicsNormalizationFactor = .1f;
			vertexType = typeof( UserVertexFormats.PNTvertex );
			vertexFormat = UserVertexFormats.PNTvertex.FVF;
			elements = UserVertexFormats.PNTvertex.elements;
			vertexSizePerVertex = UserVertexFormats.PNTvertex.sizePerVert;
						
			material = new Material();
            ColorValue englow = new ColorValue( 1f, 1f, 1f, 0.95f);

			switch( rand.Next( 4 ) )
			{
				case 0:
					element = ElementTypes.Fire;
					material.AmbientColor = new ColorValue( 1.0f, 0.7f, 0.7f );
					rollinProp.reactorLightColor = new Vector3( 1f, 0.1f, 0.1f );
					break;
				case 1:
					element = ElementTypes.Earth;
					material.AmbientColor = new ColorValue( 0.75f, 1f, 0.75f );
					rollinProp.reactorLightColor = new Vector3( 0.1f, 1f, 0.1f );
					break;
				case 2:
					element = ElementTypes.Water;
					material.AmbientColor = new ColorValue( 0.7f, 0.9f, 1f );
					rollinProp.reactorLightColor = new Vector3( .1f, .4f, 1f );
					break;
				case 3:
					element = ElementTypes.Wind;
					material.AmbientColor = new ColorValue( 0.85f, 0.8f, 1f );
					rollinProp.reactorLightColor = new Vector3( 0.3f, .25f, 1f );
					break;
			}
			material.SpecularSharpness = 8.0f;
			
			// Runs before ballType is assigned below; an int field starts at 0, so the gear lookup
			// inside still uses type 0.
			SetInitialBallProperties();
			speedModifier = 1;
			// Example: NextDouble 0.5 gives 0.5*0.2 + 0.4 = 0.5, the middle of the track.
			laneWanted = (float)rand.NextDouble()*0.2f + 0.4f;
			isAttackPlayer = false;
			ballType = 0;
			// Allocated last and filled with zeros; GenerateName reads all four entries, so it
			// must run after this constructor.
			updateLevel = new float[4];
		}

		/// <summary>
		/// Applies the same colours as the constructor for the given element, then resets every
		/// physical and race property. Calling it mid-race therefore also zeroes laps, heat and
		/// gear and refills energy.
		/// </summary>
		public void SetElement( ElementTypes elementType )
		{
			element = elementType;
			switch( element )
			{
				case ElementTypes.Fire:
					material.AmbientColor = new ColorValue( 1.0f, 0.7f, 0.7f );
					rollinProp.reactorLightColor = new Vector3( 1f, 0.1f, 0.1f );
					break;
				case ElementTypes.Earth:
					material.AmbientColor = new ColorValue( 0.75f, 1f, 0.75f );
					rollinProp.reactorLightColor = new Vector3( 0.1f, 1f, 0.1f );
					break;
				case ElementTypes.Water:
					material.AmbientColor = new ColorValue( 0.7f, 0.9f, 1f );
					rollinProp.reactorLightColor = new Vector3( .1f, .4f, 1f );
					break;
				case ElementTypes.Wind:
					material.AmbientColor = new ColorValue( 0.85f, 0.8f, 1f );
					rollinProp.reactorLightColor = new Vector3( 0.3f, .25f, 1f );
					break;
			}
			SetInitialBallProperties();
		}

		/// <summary>
		/// Energy becomes the larger of energyMax and the average of energyMax and 100. Example:
		/// energyMax 200 gives 200, but energyMax 60 gives 80, above the maximum until
		/// ChargeEnergy's final clamp trims it. Heat is cleared.
		/// </summary>
		public void SetPropsAfterLostBall()
		{
			rollinProp.energy = Math.Max( rollinProp.energyMax, (rollinProp.energyMax + 100f)/2.0f );
			rollinProp.heatValue = 0f;
		}
		/// <summary>
		/// Restores the baseline state of a fresh ball: lap counters, stop flags, mass, radius,
		/// gravity, spark rates, friction and restitution, full energy and gear 0. It is called by
		/// the constructor and by SetElement.
		/// </summary>
		public void SetInitialBallProperties()
		{
            rollinProp.stickyCoeffRough = 0.1f;
            rollinProp.stickyCoeffFlat = 0.00f;
            soundIndexNumRoll = -1;
			rollinProp.isForceBreakToZero = false;
			rollinProp.isStopAllMovement = false;
			rollinProp.isEndOfLevelReached = false;
			lapCount = 0;
			isLapsCounted = false;

			rollinProp.heatValue = 0f;
			rollinProp.mass = 1.0f;
			move.gear = 0;
			gearData = new BallGear(0);
			rollinProp.radius = 0.6f;
			rollinProp.grav.X = 0.0f;
			rollinProp.grav.Z = 0.0f;

			rollinProp.numSparksPerSec = 300.0f;
			rollinProp.numBallSparksPerSec = 70.0f;
			rollinProp.numRailingSparksPerSec = 1000.0f;

			rollinProp.energyMax = 100.0f;
			rollinProp.energy = rollinProp.energyMax;

			// A local multiplier. Controller acceleration below is three times the magnitude of
			// the vertical gravity.
			float GRAVITY_IN_EARTH_GEES = 3.0f;

			// Keeps an existing texture array so textures that are already loaded survive a reset;
			// only the file names are reassigned.
			if( textures == null ) textures = new Texture[2];
			textureFilenames = new string[2];
			textureFilenames[0] = @"ball/ball1c.jpg";
			textureFilenames[1] = @"ball/ball1gloss.jpg";

			rollinProp.metalFricCoef = 1.0f;
			rollinProp.snowFricCoef = 0.4f;
            rollinProp.grav.Y = GameSetup.gravityNormal;
            rollinProp.speedBoost = 25f;
            rollinProp.frictionIncreaseWithSpeedDivider = 70f;
			rollinProp.controllerAcc = Math.Abs(rollinProp.grav.Y * GRAVITY_IN_EARTH_GEES);
			rollinProp.controllerRotationSpeed = 1.0f;
			rollinProp.cor = 0.2f;
			rollinProp.groundCOR = 0.1f;
			rollinProp.railingBreak = 0.9f;
			rollinProp.railingBreakRubbing = 1.5f;
			rollinProp.railingCOR = 0.35f;
			// Top speed comes from the highest gear for this ball type. maxSpeed treats
			// maxAngularSpeed as turns per unit time: with radius 0.6, each unit of angular speed
			// adds about 3.77 to maxSpeed.
			rollinProp.maxAngularSpeed = gearData.MaxAngularSpeed(PlayerBall.ballNumGears[ballType]-1);
			rollinProp.maxSpeed = rollinProp.maxAngularSpeed*rollinProp.radius*2f*FMath.PI; 
			isStrongHandicapFollowBall = false;
			isNoHandicapFollowBall = false;
			isBeginnerHandicapFollowBall = false;

		}
		
		#region Update effect, material, and texture
		/// <summary>
		/// Pushes the world and projection matrices, camera and light data, fog, material and the
		/// two textures into the effect before drawing. Any exception is swallowed, so a failed
		/// SetValue skips the remaining parameters for that draw without stopping the game.
		/// </summary>
		public override void UpdateEffect( Camera camera, LightProperties light, Counter counter )
		{
			try
			{
                // The rolling world matrix is scaled by radius times graphicsNormalizationFactor,
                // which fits the mesh to the physical radius.
                Matrix ballScale = move.WorldMatrixRollingBall(rollinProp.radius*graphicsNormalizationFactor);
                effect.SetValue( "worldViewProj", ballScale*camera.viewProj );
                effect.SetValue( "world", ballScale );
				Matrix worldInvTrpMatrix = Matrix.Invert( Matrix.TransposeMatrix(ballScale) );
				effect.SetValue( "worldInverseTranspose", ballScale );
				effect.SetValue( "eyePos", FMath.Vector3To4Pos(camera.pos) );
				effect.SetValue( "aLight", light.ambient );
                effect.SetValue( "dLight", light.diffuse );
                effect.SetValue( "sLight", light.specular );
                effect.SetValue( "lightVec", FMath.Vector3To4Vec(light.lightVec) );
				effect.SetValue( "reactorPos", FMath.Vector3To4Pos(move.position) );
				effect.SetValue( "reactorLight", rollinProp.CalcReactorLight() );
				effect.SetValue( "fogColor", light.fogColor );
				effect.SetValue( "fogStart", light.fogStart );
				effect.SetValue( "fogRange", light.fogRange );
				effect.SetValue( "aMaterial", material.AmbientColor );
				effect.SetValue( "sLightPower", material.SpecularSharpness );
				effect.SetValue( @"tex0", textures[0] );
				effect.SetValue( @"texGloss", textures[1] );
				effect.SetValue( "addLightFactor", light.addLightFactor );
			}
			catch( Exception )
			{
			}

		}
		#endregion
		
		/// <summary>
		/// Runs one AI step. It first resolves where the ball is relative to the coaster, ground
		/// and lava, then builds direction vectors from the spin. It updates performanceScore,
		/// steers, decides whether to boost, applies the handicap factor and finally calls
		/// MoveRollingBall. playerBall is used for distance, handicap and attack targeting.
		/// </summary>
		public void Move( float dt, RollinBall playerBall, Counter counter, Coaster coaster, 
			GroundMap groundMap, LavaMap lava, Track level, bool isStopControls )
		{
			bool isNoControl = false;
			bool usingEnergyThisFrame = false;
			// Contact sides are captured before CheckCoaster overwrites them, so a change from
			// upside to downside can be detected.
			bool WasSidemOfSegment = ride.isOnSide;
			bool WasDownSidemOfSegment = ride.isOnDownside;
			bool WasUpSidemOfSegment = ride.isOnUpside;
			CheckCoaster( coaster, counter );
			// A ball that crossed from the upper to the lower side of the track in one step is
			// pushed back against the plane normal by one diameter at a time until CheckCoaster no
			// longer reports the downside.
			if( WasUpSidemOfSegment && ride.isOnDownside )
			{
				while( ride.isOnDownside )
				{
					move.position -= CommonTasks.PlaneNormal( ride.coasterPlane )*rollinProp.radius*2;
					CheckCoaster( coaster, counter );
				}
			}

			// Sets the centre exactly one radius from the coaster plane. Example: radius 0.6 and
			// distance 0.4 moves it 0.2 along the normal. The ground check below does the same.
			if( ride.isOnSurface )
				move.position += CommonTasks.PlaneNormal(ride.coasterPlane)*(rollinProp.radius - ride.distToCoaster);

			Plane temp_ground;
			float dist;
			bool onGround = CheckGround( groundMap, counter, out temp_ground, out dist );
			if( onGround )
				move.position += CommonTasks.PlaneNormal(temp_ground)*(rollinProp.radius - dist);

			Plane temp_lava;
			float lavaDist;
			bool onLava = CheckLava( lava, level, counter, out temp_lava, out lavaDist );
			ride.distToLava = lavaDist;

			// Every contact result found above must be passed in here before the AI reads
			// move.contact, because the direction vectors below depend on its plane normals.
			move.contact.UpdateContact( 
				ride.coasterPlane, ride.isOnSurface, 
				ride.railingPlane, ride.isOnRailingPlane,
				ride.railingPoint, ride.isOnRailingPoint,
				temp_ground, onGround, dist,
				ride.isOnSide, ride.isOnUpside, ride.isOnDownside,
				move.radius, move.position );

			//-----------------------------------------------------
			//-----------------------------------------------------
			//AI Control Starts Here
			#region AI 
			bool isSpeedBoost = false;
            
            move.isSpeedBoosting = false;
			Vector3 up = new Vector3();
			Vector3 right = new Vector3();
			Vector3 ff = new Vector3();
			Vector3 fg = new Vector3();
			if( ride.isOnSurface )
			{
				// right is the spin axis lying in the contact plane. ff is the forward rolling
				// direction, the negative of normal cross spin, and is used later for the speed
				// boost.
				right = move.contact.ProjectOnPlane( move.angularVel );
				ff = -move.contact.ProjectOnPlane( Vector3.Cross(move.contact.planeNormal, move.angularVel) );
			}
			else if( onGround )
			{
				right = move.contact.ProjectOnGround( move.angularVel );
				ff = -move.contact.ProjectOnPlane( Vector3.Cross(move.contact.planeNormalGround, move.angularVel) );
			}
			else
			{
				right = move.angularVel;
				ff = FMath.ProjectOnPlane(FMath.Up(), Vector3.Cross(FMath.Up(), move.angularVel) );
			}
			fg = move.speed;
			fg.Normalize();
			ff.Normalize();
			// Near-zero spin gives no usable axis, so a fixed right vector is used instead of
			// normalizing a tiny vector.
			if( right.Length() < 0.01f )
			{
				right = FMath.Right();
			}
			right.Normalize();

			// The drive vector given to MoveRollingBall is the unit spin axis; it is scaled by
			// bonusPerformance later.
			up = right;

			float numSegmentsAway =playerBall.ride.segmentNum - ride.segmentNum;
			 
			// Distance to the player in segments: the coaster-position difference times the
			// segment count. Example: 0.05 apart on a 100-segment coaster gives 5, with the player
			// ahead.
			numSegmentsAway =(playerBall.coasterPosition - coasterPosition)*coaster.nSegments;

			// The score rises by 2 per second while the two balls are within one segment of each
			// other. Otherwise it falls at a rate equal to the gap in segments, in either
			// direction. Example: 3 segments apart for dt 0.02 takes off 0.06.
			if( numSegmentsAway >= 1.0f )
				performanceScore -= numSegmentsAway*counter.dt;
			else if( numSegmentsAway <= -1.0f )
				performanceScore += numSegmentsAway*counter.dt;
			else 
				performanceScore += 2*counter.dt;
			
			bool isReset = false;

			if( ride.isOnSurface )
			{
				// When attacking and not already touching, the spin keeps its magnitude but its
				// axis turns perpendicular to both the line from the player and the world up.
				if( isAttackPlayer )
				{
					Vector3 relativePos =  move.position - playerBall.move.position;
					float distToPlayer = relativePos.Length();
					if( distToPlayer > playerBall.rollinProp.radius*2 )
					{
						relativePos.Normalize();
						Vector3 relativeAttackVelocity = Vector3.Cross( relativePos, FMath.Up() );
						relativeAttackVelocity.Normalize();
						move.angularVel = move.angularVel.Length()*relativeAttackVelocity;
					}
				}
				else 
				{
					if( coaster.segments[ride.segmentNum].radAngle  > FMath.PI*0.8f )
					{
						isSpeedBoost = true;
					}
					else 
					{
						isSpeedBoost = false;
					}
					
					// The spin axis is first aligned with the track's right direction, which is
					// straight-ahead rolling, and is then turned by the lane correction below.
					move.angularVel = move.angularVel.Length()*ride.coasterOrientationRight;
					float x = ride.closestX + ride.xf;
					float deltax = x - laneWanted*coaster.nZ;
					// Steering sensitivity grows with speed up to 1 at 125. It grows further by
					// the square of how far x lies inside 2 units of either edge. Example: speed
					// 62.5 at x = 1 gives 0.5 + 1 = 1.5.
					float range = Math.Min( 1f, move.speed.Length()/125f );
					range += (float)FMath.Sq( Math.Max( 0f, 2f - x ) );
					range += (float)FMath.Sq( Math.Max( 0f, 2f - (coaster.segments[ride.segmentNum].nSurf - x) ) );
					

					float xMin = (float)coaster.analyzedXMin[ride.segmentNum, ride.closestZ];
					// Trust in the precomputed line is clamped between 0 and 1 from its strength
					// minus 0.2. Where trust is low, the target leans toward the preferred lane,
					// blended 70/30 with the current x. The target is then kept at least 2 units
					// from each edge.
					float strengthFactor = (float)Math.Max(0, Math.Min(1, 1f*(coaster.analyzedXMinStr[ride.segmentNum, ride.closestZ]-0.2f) ));
					xMin = strengthFactor*xMin + (1-strengthFactor)*(laneWanted*(float)coaster.segments[ride.segmentNum].nSurf*0.7f + x*0.3f);
					xMin = Math.Max( xMin, 2f );
					xMin = Math.Min( xMin, coaster.segments[ride.segmentNum].nSurf - 2.0f );
					float xDeriv = x - xMin;
					 

					range = Math.Max( 0.05f, range );

					// A signed square of the offset from the target, times range, clamped to ±1.
					// It becomes a turn of up to a quarter circle about the track's up axis.
					// Example: an offset of 0.5 with range 1 gives 0.25, a turn of 22.5 degrees.
					if( xDeriv < 0 )
						xDeriv = -Math.Abs( FMath.Pow( xDeriv, 2 ) )*range;
					else 
						xDeriv = FMath.Pow( xDeriv, 2 )*range;

					if( xDeriv > 1 )
						xDeriv = 1;
					if( xDeriv < -1 )
						xDeriv = -1;

					move.angularVel = Vector3.TransformCoordinate( move.angularVel, 
						Matrix.RotationAxis( 
						ride.coasterOrientationUp,
						xDeriv * FMath.PI*0.5f 
						)	);
				}
				
				if( groupNumber < 2 )
				{
					// Groups 0 and 1 boost on steep track, when the player is ahead, when slow and
					// not far ahead of the player, or early in the course. Group 2 boosts only on
					// steeper track, since its threshold is lower. A smaller |Y| of the track's up
					// vector means steeper track.
					if( Math.Abs(ride.coasterMidUp.Y) < 0.86f || 
						(numSegmentsAway >= 0.1f && rollinProp.energy > 50) ||
						(move.speed.Length() < 40 && numSegmentsAway >= -2 && rollinProp.energy > 50f) || 
						(move.speed.Length() < 20 && numSegmentsAway >= -2 ) ||
						coasterPosition < 1f )
					{
						usingEnergyThisFrame = true; 
					} //end if ride is too steep
				}
				else if( groupNumber == 2 ) 
				{
					if( Math.Abs(ride.coasterMidUp.Y) < 0.79f )
					{
						usingEnergyThisFrame = true;
					} //end if ride is too steep
				}
				
			} //end if isOnSurface
			// The order of these two checks forms the latch. At the default threshold 0, an empty
			// ball raises it to 80, and the second check clears it only once energy is back to 80.
			if( rollinProp.energy <= rechargeUpToUntilUseEnergy )
				rechargeUpToUntilUseEnergy = 80f;
			if( rollinProp.energy >= rechargeUpToUntilUseEnergy )
				rechargeUpToUntilUseEnergy = 0;
			// When fast, or fast with low energy, or latched while recharging, boosting is
			// cancelled unless the track is steep.
			if(	move.speed.Length() > 60f && rollinProp.energy < 30f ||
				move.speed.Length() > 80f ||
				rollinProp.energy <= rechargeUpToUntilUseEnergy )
			{
				if( Math.Abs(ride.coasterMidUp.Y) > 0.82f )
					usingEnergyThisFrame = false;
			}
			//if there is tense coming up
			if( ride.segmentNum + 1 < coaster.analyzedA.Length  )
			{
				// Sets a safe speed from the next segment's analyzed value. Example: a value of
				// -60 gives 27, raised by half to 40.5; a value of -100 gives -45, which becomes
				// 20 after the floor. Only a negative value can trigger braking, which drops
				// boosting and shrinks the spin by 100*dt per step, reaching zero at dt 0.01.
				float varianceAhead = 1.8f*coaster.analyzedA[ride.segmentNum+1] + 135;
				if( varianceAhead < 40f )
				{
					varianceAhead*=1.5f;
					if( varianceAhead > 50f )
						varianceAhead = 50f;
				}
				if( varianceAhead < 20f )
				{
					varianceAhead = 20;
				}
				if( coaster.analyzedA[ride.segmentNum+1] < 0f )
				{
					if( move.speed.Length() > varianceAhead )
					{
						usingEnergyThisFrame = false;
						move.angularVel = move.angularVel*Math.Max( 1 - dt*100, 0 );
					}
				}
			}
			// Zeroing the drive vector and the boost leaves MoveRollingBall only the passive
			// physics.
			if( rollinProp.isEndOfLevelReached || isReset || isStopControls )
			{
				up = new Vector3(0,0,0);
				usingEnergyThisFrame = false;
			}

			// Example: a spin of 10π gives 3.
			float amountOfSpin = move.angularVel.Length()/FMath.PI*0.30f;
			 
			float bonusPerformance = gearData.PerformanceFactor( move.gear, amountOfSpin, this, counter);


			float difficultyFactor = 1.0f;
			// difficultyFactor scales the gear's performance output. The strong handicap raises it
			// up to 5 and refills energy when the player leads by a segment, and drops it to 0.2
			// or 0.1 when the AI leads. Later checks override earlier ones.
			if (!isNoHandicapFollowBall)
			{
				if (isStrongHandicapFollowBall)
				{
					if (numSegmentsAway >= 0) difficultyFactor = 2f;
					if (numSegmentsAway >= 1.0f) {
						rollinProp.energy = rollinProp.energyMax;
						difficultyFactor = 5f;
					}
					if (numSegmentsAway <= -2) {
						usingEnergyThisFrame = false;
						difficultyFactor = 0.2f;
					}
					if (numSegmentsAway <= -5)
					{
						usingEnergyThisFrame = false;
						difficultyFactor = 0.1f;
					}
				}
				else if (isBeginnerHandicapFollowBall)
				{
					// Late in the course, or when far behind midway, the beginner handicap clears
					// or caps flat-track stickiness for this ball.
					if (numSegmentsAway > 5 && coasterPosition > 0.5f || coasterPosition > 0.8f || playerBall.coasterPosition > 0.9f)
					{
						if (groupNumber == 2)
						{
							rollinProp.stickyCoeffFlat = Math.Min(rollinProp.stickyCoeffFlat, 0.18f);
						}
						else {
							rollinProp.stickyCoeffFlat = 0;
						}
					}
					if (numSegmentsAway >= 0.1f)
					{
						if (!(groupNumber == 2))
						{
							rollinProp.energy = rollinProp.energyMax;
						}
					}
					if (numSegmentsAway >= -2)
					{
						// Linear in the gap, capped at 2. Example: a gap of 0 gives 1.2, -1 gives
						// 0.7 and 2 gives 2. When the AI is more than half a segment ahead,
						// boosting is off; otherwise groups 0 and 1 boost.
						difficultyFactor = (numSegmentsAway + 2) / 2.0f + 0.2f;
						if (difficultyFactor > 2.0) difficultyFactor = 2.0f;
						if (difficultyFactor <= 0.1f && coasterPosition < 0.9f)
						{
							usingEnergyThisFrame = false;
							difficultyFactor = 0.1f;
						}
						if (numSegmentsAway < -0.5f)	usingEnergyThisFrame = false;
						else
						{
							if (!(groupNumber == 2))
							{
								usingEnergyThisFrame = true;
							}
						}
					}
					if (numSegmentsAway < -2.0f)
					{
						usingEnergyThisFrame = false;
						difficultyFactor = 0.1f;
					}

					if (numSegmentsAway < -5)
					{
						usingEnergyThisFrame = false;
						difficultyFactor = 0f;
					}

					if (groupNumber == 2)
					{
						// Rescales group 2 into the range 0.2 to 1. Example: 1.2 becomes 1.2/1.8 -
						// 0.2, about 0.47.
						difficultyFactor = (difficultyFactor / 1.8f) - 0.2f;
						if (difficultyFactor < 0.2f) difficultyFactor = 0.2f;
						if (difficultyFactor > 1.0f) difficultyFactor = 1.0f;
					}

					//first segments speed up
					if (groupNumber == 0)
					{
						// A start bonus that fades as the ball advances. For group 0, at position
						// 0 it adds 0.2 and at 0.15 it adds 0.1; it applies only below 0.2, so the
						// bonus stops abruptly at that point.
						if (coasterPosition < 0.2f)
						{
							difficultyFactor += (float)Math.Min(1.0f, (0.3f - coasterPosition) / 0.3f) * 0.2f;
						}
					}
					else if (groupNumber == 1)
					{
						if (coasterPosition < 0.2f)
						{
							difficultyFactor += (float)Math.Min(1.0f, (0.2f - coasterPosition) / 0.2f) * 0.2f;
						}
					}
					else if (groupNumber == 2)
					{
						if (coasterPosition < 0.1f)
						{
							difficultyFactor += (float)Math.Min(1.0f, (0.1f - coasterPosition) / 0.1f) * 0.1f;
						}
					}
					// Once the player is near the finish, the factor is at least 1.0 and flat
					// stickiness is removed.
					if (playerBall.coasterPosition > 0.91f)
					{
						difficultyFactor += 0.1f;
						if (difficultyFactor < 1.0) difficultyFactor = 1.0f;
						rollinProp.stickyCoeffFlat = 0;
					}
				}
				else {
					// The default handicap has fixed steps: 1.2 when the player is level or ahead,
					// 2 when the player is at least a segment ahead, and 0.9 or 0.8 when the AI
					// leads by 2 or 5. Group 1 is capped at 1.5 and group 0 never falls below 1.
					// An AI lead between 0 and 2 segments leaves it at 1.
					if (numSegmentsAway >= 0f) difficultyFactor = 1.2f;
					if (numSegmentsAway >= 1.0f) difficultyFactor = 2.0f;
					if (numSegmentsAway <= -2) difficultyFactor = 0.90f;
					if (numSegmentsAway <= -5) difficultyFactor = 0.80f;
					if (groupNumber == 1)
					{
						difficultyFactor = Math.Min(1.5f, difficultyFactor);
					}
					if (groupNumber == 0)
					{
						difficultyFactor = Math.Max(difficultyFactor, 1.0f);
					}
					//first segments speed up
					if (groupNumber == 0)
					{
						if (coasterPosition < 0.3f)
						{
							difficultyFactor += (float)Math.Min(1.0f, (0.3f - coasterPosition) / 0.3f) * 0.2f;
						}
					}
					else if (groupNumber == 1)
					{
						if (coasterPosition < 0.2f)
						{
							difficultyFactor += (float)Math.Min(1.0f, (0.2f - coasterPosition) / 0.2f) * 0.2f;
						}
					}
					else if (groupNumber == 2)
					{
						if (coasterPosition < 0.1f)
						{
							difficultyFactor += (float)Math.Min(1.0f, (0.1f - coasterPosition) / 0.1f) * 0.2f;
						}
					}
				}
			}
			bonusPerformance *= difficultyFactor;
			bonusPerformance *= speedModifier;
			up = bonusPerformance*up;
			String driveString = "";
			// A boost is applied only on the coaster surface with energy left. It adds
			// SpeedBoostAmount along the forward direction for this dt and drains energy at the
			// speedBoost rate plus its increase.
			if( usingEnergyThisFrame )
			{
				if( ride.isOnSurface && rollinProp.energy >= 0.01f )
				{
					driveString = "SPEEDBOOSTING";
					move.isSpeedBoosting = true;
					float amt = SpeedBoostAmount();
					move.speed += ff*amt*dt;
					DrainEnergy( (rollinProp.speedBoost+rollinProp.speedBoostIncrease)*dt, counter );
				}
			}
			#endregion
			//AI Control Ends Here
			//-----------------------------------------------------
			//-----------------------------------------------------


			move.MoveRollingBall( ride, rollinProp, dt, up, isNoControl, counter );
						
			// Blends from the regular look to the hot look as spin rises: a spin of 50 gives 0.5,
			// and 100 or more gives 1.
			textureWeight = move.angularVel.Length()/100f;
			textureWeight = Math.Max(0f, Math.Min(1, textureWeight));//smoothly move from regular to flaming
		} //end Move()

		/// <summary>
		/// Stamps the time of use, which delays ChargeEnergy, then lowers energy without letting it
		/// go below 0.
		/// </summary>
		public void DrainEnergy( float amount, Counter counter )
		{
            rollinProp.timeSecsEnergyWasUsed = counter.timeSecsLevelPlay;
            rollinProp.energy -= amount;
			if( rollinProp.energy < 0 ) rollinProp.energy = 0;
		}
		/// <summary>
		/// Recharges only on the coaster surface and only once more than half a second has passed
		/// since energy was last drained. With that guard in place, the ratio below is always at
		/// least 2, so it clamps to 1. Example: speed 50 gives 0.1*(15+65) = 8 energy per second,
		/// scaled up for energyMax above 100 and capped at 100 per second. Energy is clamped to
		/// energyMax even when not charging.
		/// </summary>
		public void ChargeEnergy( Counter counter )
		{
            float timeToStartCharging = 0.5f;
			if( counter.timeSecsLevelPlay > rollinProp.timeSecsEnergyWasUsed + timeToStartCharging && ride.isOnSurface )
			{
				float chargingTime = (counter.timeSecsLevelPlay - rollinProp.timeSecsEnergyWasUsed + timeToStartCharging)/
					timeToStartCharging;
				if( chargingTime < 0 ) chargingTime = 0;
				if( chargingTime > 1 ) chargingTime = 1;

				float amt = ( 0.1f*((move.speed.Length()*0.3f + 65)*chargingTime));
				amt *= Math.Max(1, rollinProp.energyMax/100f);
				if( amt > 100 ) amt = 100;
				rollinProp.energy += counter.dt*amt;
			}
			if( rollinProp.energy > rollinProp.energyMax ) rollinProp.energy = rollinProp.energyMax;
		}
		//collide with other balls
		public static void CollideWithBall( 
			int currentBallIndex, OtherBall[] xBalls, float DT, Counter counter, Coaster coaster, GroundMap groundMap )
		{
			//needs to loop since you can hit multiple balls within this function
			for( int otherBallIndex = 0; otherBallIndex < GameSetup.numOtherBalls; otherBallIndex ++ )
			{
				// Skips the ball itself and any ball already marked as hit during this pass, so
				// each ball joins at most one exchange until its flag is cleared.
				if( otherBallIndex == currentBallIndex || xBalls[otherBallIndex].move.contact.isImpactOtherBall )
					continue; //don't compare the same ball, and no triple collisions ok
				Vector3 relativeBallPos = xBalls[otherBallIndex].move.position - xBalls[currentBallIndex].move.position;
				// Gap between surfaces; a negative value means the spheres overlap.
				float dist = relativeBallPos.Length() - (xBalls[currentBallIndex].rollinProp.radius + xBalls[otherBallIndex].rollinProp.radius);
				if( dist < 0 && numCollisionsThisDt < 10 )
				{
					numCollisionsThisDt ++;
					//control what happens next, tell the other ball that it hit
					xBalls[currentBallIndex].move.contact.isImpactOtherBall = true;
					xBalls[currentBallIndex].move.contact.impactOtherBallNum = otherBallIndex;
					xBalls[otherBallIndex].move.contact.isImpactOtherBall = true;

					// Each impact point lies on the line between the centres, at the fraction of
					// the distance equal to that ball's share of the summed radii.
					xBalls[currentBallIndex].move.contact.impactPointBall =
						xBalls[currentBallIndex].move.position + relativeBallPos*( 
						xBalls[currentBallIndex].rollinProp.radius/(xBalls[currentBallIndex].rollinProp.radius+xBalls[otherBallIndex].rollinProp.radius));
					xBalls[otherBallIndex].move.contact.impactPointBall = xBalls[otherBallIndex].move.position 
						- relativeBallPos*( 
						xBalls[otherBallIndex].rollinProp.radius/(xBalls[currentBallIndex].rollinProp.radius+xBalls[otherBallIndex].rollinProp.radius));

					//crash
					float c1 = xBalls[currentBallIndex].rollinProp.mass;//Ball 1 mass
					Vector3 v1 = xBalls[currentBallIndex].move.speed;   //Ball 1 velocity
					float c2 = xBalls[otherBallIndex].rollinProp.mass;//Ball 2 mass
					Vector3 v2 = xBalls[otherBallIndex].move.speed;    //Ball 2 velocity
					Vector3 deltaVecPos = relativeBallPos;		        //Rel. vector between ball docking point and object_
					//Position to determine angle of impact:-----------------
					//n = normal unit vector (of impact); t = tangential unit vector;
					Vector3 n = deltaVecPos;
					n.Normalize();
					//Determine velocities before impact:--------------------
					float n1 = Vector3.Dot(v1,n);       //Length of ball 1 velocity vector before impact
					float n2 = Vector3.Dot(v2,n);		//Length of ball 2 velocity vector before impact
					//Velocity vectors after elastic impact:-----------------
					float newn1 = (c1*n1+c2*n2+c2*(n2-n1))/(c1+c2);			//n1'
					float newn2 = (c2*n2+c1*n1+c1*(n1-n2))/(c1+c2);			 //n2'
					//Tangential velocity vectors remain unchanged:----------
					Vector3 t1 = v1-n1*n;
					Vector3 t2 = v2-n2*n;
					//Add components together to get new speed:--------------
					xBalls[otherBallIndex].move.contact.impactStrengthBall = Math.Abs(n1-n2);
					xBalls[currentBallIndex].move.contact.impactStrengthBall = Math.Abs(n1-n2);

					//decrease velocity towards the current ball
					xBalls[currentBallIndex].move.speed = newn1*n + t1;
					xBalls[otherBallIndex].move.speed = newn2*n + t2;
					//and move it out of our way
					xBalls[otherBallIndex].move.position += n*(-dist + xBalls[otherBallIndex].rollinProp.radius*0.05f);

				} //end if dist < 0
			} //end for otherBallIndex
		} //end CollideWithBall

		//collide with other balls
		public static void CollideWithPlayerBall( PlayerBall ball, OtherBall[] xBalls, float DT, Counter counter, 
			Coaster coaster, GroundMap groundMap )
		{
			// Checks the player against every AI ball with no collision cap and no skip for balls
			// already hit. Only the player records which AI ball it struck.
			for( int otherBallIndex = 0; otherBallIndex < GameSetup.numOtherBalls; otherBallIndex ++ )
			{
				
				Vector3 relativeBallPos =  xBalls[otherBallIndex].move.position - ball.move.position;
				float dist = relativeBallPos.Length() - (ball.rollinProp.radius + xBalls[otherBallIndex].rollinProp.radius);
				if( dist < 0 )
				{
					//control what happens next, tell the other ball that it hit
					ball.move.contact.isImpactOtherBall = true;
					
					xBalls[otherBallIndex].move.contact.isImpactOtherBall = true;
					ball.move.contact.impactOtherBallNum = otherBallIndex;
					ball.move.contact.impactPointBall = ball.move.position + relativeBallPos*( ball.rollinProp.radius/(ball.rollinProp.radius+xBalls[otherBallIndex].rollinProp.radius));
					xBalls[otherBallIndex].move.contact.impactPointBall = xBalls[otherBallIndex].move.position 
						- relativeBallPos*( xBalls[otherBallIndex].rollinProp.radius/(ball.rollinProp.radius+xBalls[otherBallIndex].rollinProp.radius));

					//crash
					float c1 = ball.rollinProp.mass;//Ball 1 mass
					Vector3 v1 = ball.move.speed;   //Ball 1 velocity
					float c2 = xBalls[otherBallIndex].rollinProp.mass;//Ball 2 mass
					Vector3 v2 = xBalls[otherBallIndex].move.speed;    //Ball 2 velocity
					Vector3 planeNormal = Vector3.Cross( v1, v2 );
					planeNormal.Normalize();
					Vector3 unitRelativeBallPos = relativeBallPos;
					unitRelativeBallPos.Normalize();
					Vector3 n = Vector3.Cross( unitRelativeBallPos, planeNormal );
					n.Normalize();
					//Determine velocities before impact:-------------------------
					float Ball1DN = Vector3.Dot(v1,unitRelativeBallPos);       //Length of ball 1 velocity vector before impact
					float Ball2DN = Vector3.Dot(v2,unitRelativeBallPos);		//Length of ball 2 velocity vector before impact
					//Velocity vectors after elastic impact:----------------------
					float newn1 = (c1*Ball1DN+c2*Ball2DN+c2*(Ball2DN-Ball1DN))/(c1+c2);			//n1'
					float newn2 = (c2*Ball2DN+c1*Ball1DN+c1*(Ball1DN-Ball2DN))/(c1+c2);			 //n2'
					//Tangential velocity vectors remain unchanged:---------------
					Vector3 t1 = v1-Ball1DN*unitRelativeBallPos;
					Vector3 t2 = v2-Ball2DN*unitRelativeBallPos;
					ball.move.contact.impactStrengthBall = Math.Abs(Ball1DN-Ball2DN);
					xBalls[otherBallIndex].move.contact.impactStrengthBall = Math.Abs(Ball1DN-Ball2DN);

					//decrease velocity towards the current ball
					ball.move.speed = newn1*unitRelativeBallPos + t1;
					xBalls[otherBallIndex].move.speed = newn2*unitRelativeBallPos + t2;
					// Pushes the AI ball along its new velocity by half a step at a time, up to 10
					// times, until the gap is at least 20% of its radius. If its new speed is
					// zero, the position does not change and the loop simply ends after 10 passes.
					int i = 0;
					while( i < 10 && dist < xBalls[otherBallIndex].rollinProp.radius*0.2f )
					{
						i ++;
						xBalls[otherBallIndex].move.position += xBalls[otherBallIndex].move.speed*DT*0.5f;
						dist = ( xBalls[otherBallIndex].move.position - ball.move.position ).Length() 
							- (ball.rollinProp.radius + xBalls[otherBallIndex].rollinProp.radius);
					}
				}
			}
		
		}

		/// <summary>
		/// Recomputes the bounding boxes from the current movement state using the mesh scale
		/// factor.
		/// </summary>
		public void UpdateAABB( )
		{
			move.UpdateAABB( graphicsNormalizationFactor, AABB, AABBobjectSpace);
		} //end UpdateAABB

		/// <summary>
		/// Picks the display name from the element list. The index is 1.5 per upgrade level, plus 4
		/// for each step the group is below 2, plus a random 0 to 25. Example: all levels 0 in
		/// group 0 gives an index from 8 to 32. An index past the end is lowered by 20 until it
		/// fits, so high levels reuse names near the end of the list.
		/// </summary>
		public void GenerateName( System.Random rand)
		{
			float basicVal = updateLevel[0]*1.5f + updateLevel[1]*1.5f + updateLevel[2]*1.5f 
				+ updateLevel[3]*1.5f + (2-groupNumber)*4;
			basicVal += (float)rand.NextDouble()*25f;
			int ind = (int)FMath.Floor(basicVal);
			string[]	elementNames = 
			{ 
			"Lithium", "Beryllium", "Boron", "Carbon", "Sodium", "Magnesium", 
			"Aluminum", "Silicon", "Phosphorus", "Sulfur", 
			"Potassium", "Calcium", "Scandium", "Titanium", "Vanadium", "Chromium", "Manganese", 
			"Iron", "Cobalt", "Nickel", "Copper", "Zinc", 
			"Gallium", "Germanium", "Selenium", "Bromine", "Krypton", 
			"Rubidium", "Strontium", "Yttrium", "Zirconium", "Niobium", "Molybdenum", "Technetium", 
			"Ruthenium", "Rhodium", "Palladium", "Silver", "Cadmium", "Indium", "Tin", "Antimony", "Tellurium", "Iodine", 
			"Cesium", "Barium", "Hafnium", "Tantalum", "Tungsten", 
			"Rhenium", "Osmium", "Iridium", "Platinum", "Gold", "Mercury", 
			"Thallium", "Lead", "Bismuth", "Polonium", "Astatine", 
			"Francium", "Radium", 
			"Lanthanum", "Cerium", "Praseodymium", "Neodymium", "Promethium", "Samarium", "Europium", "Gadolinium", "Terbium", "Dysprosium", "Holmium", "Erbium", "Thulium", "Ytterbium", "Lutetium", 
			"Actinium", "Thorium", "Protactinium", "Uranium", "Neptunium", "Plutonium", "Americium", "Curium", "Berkelium", "Californium", "Einsteinium", "Fermium", "Mendelevium", "Nobelium", "Lawrencium" };
			while( ind >= elementNames.Length )
				ind -= 20;
			name = elementNames[ind];

			// The level shown is the truncated sum of the four upgrade levels. The long names
			// append the element enum's text, for example "<name> of Fire level <n>".
			int totalLevel = (int)(updateLevel[0] + updateLevel[1] + updateLevel[2] + updateLevel[3]);
			longName = name + " " + element;
			longFullName = name + " of " + element + " level " + totalLevel;
			 
		} //end GenerateName
	} //end class OtherBall
} //end namespace RollinCoaster

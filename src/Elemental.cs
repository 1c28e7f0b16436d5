/*
 * Moves a crowd of elemental particle emitters and draws their sparks. Each Elemental holds only
 * its own motion state and picks one element type. Every frame it adds sparks to two particle
 * systems shared by all elementals of that type, one for the lead and one for the trail. The setup
 * order is InitElemental, then LoadTextures, CreateVertexBuffers and CreateEffects with a device,
 * then one of the Generate methods. After that, call UpdateElementals and DrawElementals each
 * frame, and DisposeSparks at the end.
 */
namespace RollinCoaster
{
	using System;
	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;

	/// <summary>
	/// Summary description for Elemental.
	/// </summary>
	public class Elemental
	{
		/// <summary>
		/// Shared per-element arrays, indexed by the integer value of RollinBall.ElementTypes and
		/// sized by InitElemental.
		/// </summary>
		public static Sparks[] sparksTrail;
		public static Sparks[] sparksLead;
		public static ColorValue[] colorLead;
		public static ColorValue[] colorTrail;
		public static float[] size0;
		/// <summary>
		/// Count of element types; indices 0 to numElements-1 are cast to RollinBall.ElementTypes
		/// in several places.
		/// </summary>
		public static int numElements;

		public Vector3 position;
		public Vector3 speed;
		public Vector3 acc;
		public RollinBall.ElementTypes element;
		public bool isFollowPlayerBall;
		public float  followBallSpeed;
		public float  followBallAheadDist;
		public bool isOscillation;
		public bool isHasAStartPos;
		public float closeInTimeUntilThere;
		public float closeInTime;

		/// <summary>
		/// Fixed offset added to the track position after the oscillation, only in FollowCoaster
		/// mode.
		/// </summary>
		public Vector3 posAdd;

		public float  oscA;
		public float  oscAlook;
		public bool   isOscLook;
		public float  oscT;
		public float  oscTlook;
		public float  oscDir;

		public float  oscTime;
		public float  oscTimeLook;
		public int    smoothFactor;

		/// <summary>
		/// Fractional segment index along the coaster: the integer part selects the segment and the
		/// fraction selects the point inside it.
		/// </summary>
		public float coasterPos;
		public float coasterSpeed;
		public MovementType movementType;
		public Vector3 fromPos;
		public Vector3 toPos;
		/// <summary>
		/// Radius around toPos inside which an intro elemental turns from flying inward to
		/// circling.
		/// </summary>
		public float dist1;
		public float dirArg1;
		public float maxDistFromCourse;
		public float averageSpeed;
		public Vector3 averageDirection;

		public enum MovementType
		{
			ToPosition,
			Intro,
			FollowCoaster
		}

		/// <summary>
		/// Must run before any other member, because every other static method indexes these
		/// arrays. Each type first gets default emitters, colors and sizes. Then the four named
		/// element types get their own trail setup and colors, so each of those enum values must be
		/// below numElements.
		/// </summary>
		public static void InitElemental()
		{
			numElements = 4;
			int n = numElements;

			sparksTrail = new Sparks[n];
			sparksLead  = new Sparks[n];
			colorLead   = new ColorValue[n];
			colorTrail  = new ColorValue[n];
			size0       = new float[n];

			for (int i = 0; i < n; i++)
			{
				sparksTrail[i] = new Sparks(1000);
				sparksTrail[i].nameDesc = ((RollinBall.ElementTypes) i).ToString() + "-elemental";

				sparksLead[i] = new Sparks(1000);
				sparksLead[i].nameDesc = ((RollinBall.ElementTypes) i).ToString() + "-elemental";

				sparksTrail[i].SetAsReactorFireTrail();
				sparksLead [i].SetAsLeadElemental();

				size0[i]       = 10.0f;
			
				colorLead[i] = new ColorValue(0.2f,0.2f,0.2f, 1.0f);
				colorTrail[i] = new ColorValue(1.0f,1.0f,1.0f, 0.8f);
			}

			int j = 0;
		
			j = (int)RollinBall.ElementTypes.Earth;
			sparksTrail[j].SetAsReactorEarth();
			colorLead[j]  = new ColorValue(0.05f, 0.3f, 0.01f      );
			colorTrail[j] = new ColorValue(0.2f,  0.5f, 0.1f,  0.1f);

			j = (int)RollinBall.ElementTypes.Fire;
			sparksTrail[j].SetAsReactorFireTrail();
			colorLead[j]  = new ColorValue(0.5f,  0.05f, 0.01f     );
			colorTrail[j] = new ColorValue(1.0f,  1.0f,  1.0f,  0.5f);
			
			j = (int)RollinBall.ElementTypes.Water;
			sparksTrail[j].SetAsReactorWater();
			colorLead[j]  = new ColorValue(0.0f,  0.01f, 0.5f      );
			colorTrail[j] = new ColorValue(0.0f,  0.01f, 0.5f,  0.5f);

			j = (int)RollinBall.ElementTypes.Wind;
			sparksTrail[j].SetAsReactorWind();
			colorLead[j]  = new ColorValue(0.1f,  0.2f,  0.25f     );
			colorTrail[j] = new ColorValue(0.1f,  0.1f,  0.1f,  0.9f);

		}

		/// <summary>
		/// Rebuilds the colors from their base values before scaling, so calling it again does not
		/// fade them further. The thresholds are checked in order and the last one met wins: with
		/// 25 crowd elementals, f = 0.7 and g = 1.0, so only the lead sparks fade.
		/// </summary>
		public static void SetColorsAlpha()
		{
			int j = 0;
		
			j = (int)RollinBall.ElementTypes.Earth;
			colorLead[j]  = new ColorValue(0.05f, 0.3f, 0.01f      );
			colorTrail[j] = new ColorValue(0.2f,  0.5f, 0.1f,  0.1f);

			j = (int)RollinBall.ElementTypes.Fire;
			colorLead[j]  = new ColorValue(0.5f,  0.05f, 0.01f     );
			colorTrail[j] = new ColorValue(1.0f,  1.0f,  1.0f,  0.5f);
			
			j = (int)RollinBall.ElementTypes.Water;
			colorLead[j]  = new ColorValue(0.0f,  0.01f, 0.5f      );
			colorTrail[j] = new ColorValue(0.0f,  0.01f, 0.5f,  0.5f);

			j = (int)RollinBall.ElementTypes.Wind;
			colorLead[j]  = new ColorValue(0.1f,  0.2f,  0.25f     );
			colorTrail[j] = new ColorValue(0.1f,  0.1f,  0.1f,  0.9f);

			float f = 1.0f;
			float g = 1.0f;
			if (GameSetup.numCrowdElementals >= 10) { f = 0.8f; g = 1.00f; }
			if (GameSetup.numCrowdElementals >= 20) { f = 0.7f; g = 1.00f; }
			if (GameSetup.numCrowdElementals >= 30) { f = 0.6f; g = 0.95f; }
			if (GameSetup.numCrowdElementals >= 40) { f = 0.5f; g = 0.95f; }

			for (int i = 0; i < numElements; i++)
			{
				colorLead [i].Alpha *= f;
				colorTrail[i].Alpha *= g;
			}
		}

		/// <summary>
		/// Creates num intro elementals (num = 0 gives an empty array) and then resets the shared
		/// colors for the new crowd size.
		/// </summary>
		public static Elemental[] GenerateIntroElementals(int num, Random rand, bool isIntro)
		{
			Elemental[] el = new Elemental[num];
			for (int i = 0; i < el.Length; i++)
			{
				el[i] = new Elemental();
				el[i].SetAsIntroElemental(rand, isIntro);
			}
			SetColorsAlpha();
			return el;
		}

		public static Elemental[] GenerateLevelElementals(int num, Random rand, Coaster coaster)
		{
			Elemental[] el = new Elemental[num];
			for (int i = 0; i < el.Length; i++)
			{
				el[i] = new Elemental();
				el[i].SetAsFollowCoaster(rand, coaster);
			}
			SetColorsAlpha();
			return el;
		}

		/// <summary>
		/// Picks a random element, a start point, a target near the world center, and the radius
		/// and direction for circling.
		/// </summary>
		public void SetAsIntroElemental(Random rand, bool isIntro)
		{
			element = (RollinBall.ElementTypes)rand.Next(numElements);			
			movementType = MovementType.Intro;	

			// The non-short-circuit | evaluates both sides. Without isIntro this branch is always
			// taken. With it, rand.Next(100) > 25 holds for 74 of 100 values. This branch starts
			// on a ring 3 to 4 worldXSize from the origin, at low height, with speed 40 to 70.
			if (rand.Next(100) > 25 | !isIntro)
			{
				float introY = (float)rand.NextDouble() * 3.0f + 0.1f;
				float R = ((float)rand.NextDouble() * 1.0f + 3.0f) * GameSetup.worldXSize;
				float A = 2.0f * FMath.PI * (float)rand.NextDouble();
				fromPos = new Vector3(R * FMath.Cos(A), introY, R * FMath.Sin(A));	

				averageSpeed = 50.0f + (float)rand.NextDouble() * 30.0f - 10.0f;			
			}
			else
			{
				// The other intro case starts near the far corner (4.5 world sizes on X and Z,
				// give or take 150) and is faster, at 92 to 97.
				fromPos = new Vector3(GameSetup.worldXSize * 4.5f + ((float)rand.NextDouble() * 2.0f - 1.0f) * 150.0f,
					(float)rand.NextDouble() * 30.0f + GameSetup.waterHeight * 1.5f,					
					GameSetup.worldZSize * 4.5f + ((float)rand.NextDouble() * 2.0f - 1.0f) * 150.0f);

				averageSpeed = 100.0f + (float)rand.NextDouble() * 5.0f - 8.0f;
			}
			// The target lies within 20 units of the world center on X and Z.
			toPos = new Vector3(GameSetup.worldXSize / 2.0f + ((float)rand.NextDouble() * 2.0f - 1.0f) * 20.0f,
				(float)rand.NextDouble() * GameSetup.worldHeight * 1.1f + GameSetup.waterHeight * 1.1f,
				GameSetup.worldZSize / 2.0f + ((float)rand.NextDouble() * 2.0f - 1.0f) * 20.0f);

			// dist1 is between 0.45 and 0.7 times worldXSize.
			dist1 = GameSetup.worldXSize * ((float)rand.NextDouble() * 0.5f + 0.9f) / 2.0f;

			// The sign flips the cross product in the Intro update, which sets whether the
			// elemental circles clockwise or counterclockwise.
			if (rand.Next(2) == 0) dirArg1 =  1.0f;
			else                   dirArg1 = -1.0f;

			maxDistFromCourse = GameSetup.worldXSize / 10000.0f;

			position = fromPos;

			averageDirection = toPos-fromPos; 
			averageDirection.Normalize();
		}

		/// <summary>
		/// Sets up track following in one of three ways. About half stay close to the ball,
		/// circling at radius 25 to 26 with a 3 to 4 second period. Otherwise, 70% swing back and
		/// forth along the track direction, with a raised offset and a small circle. The remaining
		/// 30% circle widely, at radius 15 to 75.
		/// </summary>
		public void SetAsFollowCoaster(Random rand, RollinCoaster.Coaster coaster)
		{
			movementType = MovementType.FollowCoaster;
			element = (RollinBall.ElementTypes)rand.Next(numElements);

			// Out-of-range start values are clamped on the first update.
			coasterPos = (float)rand.NextDouble() * ((float)coaster.nZ - 2.0f);
			coasterSpeed = (float)rand.NextDouble() * 0.6f + 0.6f;
			isOscillation = true;

			if (rand.Next(100) < 50)
			{
				coasterPos = 0.3f;
				isOscLook  = false;
				oscA = (float)rand.NextDouble() * 1.0f + 25.0f;
				posAdd = new Vector3();

				oscT = (float)rand.NextDouble() * 1.0f + 3.0f;
				oscTime = (float)rand.NextDouble() * oscT;
				oscDir = 1.0f;
				if (rand.Next(2) == 0) oscDir = -1.0f;
				
				isHasAStartPos = false;
				isFollowPlayerBall = true;
				followBallAheadDist = 1.0f;
				followBallSpeed = coasterSpeed + 0.5f;
			} 
			else
			{
				if (rand.Next(100) < 70)
				{
					isOscLook = true;
					oscAlook = (float)rand.NextDouble() * 40.0f + 20.0f;
					posAdd = new Vector3(((float)rand.NextDouble() * 2.0f - 1.0f) * 20.0f, (float)rand.NextDouble() * 40.0f + 10.0f, ((float)rand.NextDouble() * 2.0f - 1.0f) * 20.0f);
					oscA = (float)rand.NextDouble() * 10.0f + 0.0f;
				} 
				else 
				{
					oscA = (float)rand.NextDouble() * 60.0f + 15.0f;
					posAdd = new Vector3();
					isOscLook = false;
				}

				oscT = (float)rand.NextDouble() * 15.0f + 2.0f;
				oscTlook = (float)rand.NextDouble() * 15.0f + 2.0f;
				oscTime = (float)rand.NextDouble() * oscT;
				oscTimeLook = (float)rand.NextDouble() * oscTlook;
				oscDir = 1.0f;
				if (rand.Next(2) == 0) oscDir = -1.0f;
				
				isHasAStartPos = true;
				closeInTime = 0;
				// The glide from fromPos onto the track lasts 10 to 20 seconds.
				closeInTimeUntilThere = (float)rand.NextDouble() * 10.0f + 10.0f;
				// In the other half, fromPos keeps its existing value, which is the zero vector on
				// a newly constructed Elemental.
				if (rand.Next(100) < 50)
				{
					fromPos = new Vector3(
						(float)rand.NextDouble() * GameSetup.worldXSize, 
						((float)rand.NextDouble() * 2.0f - 1.0f) * 200.0f + coaster.segments[0].pos.Y, 
						(float)rand.NextDouble() * GameSetup.worldZSize);
				}
				isFollowPlayerBall = true;
				followBallAheadDist = (float)FMath.Sq((float)rand.NextDouble() * 2.5f) + 1.0f;
				followBallSpeed = coasterSpeed + 0.5f;
			}
		}

		/// <summary>
		/// Moves the elemental according to movementType. If it is within range of the camera, it
		/// then adds lead and trail sparks along this frame's motion.
		/// </summary>
		public void UpdateElemental(Random rand, Counter counter, RollinCoaster.Coaster coaster, PlayerBall ball, RollinCoaster.Camera camera, bool isIntroElementals)
		{
			float dist = speed.Length();
			Vector3 oldPos = position;

			switch (movementType)
			{
				case MovementType.ToPosition:
					speed = averageDirection * averageSpeed;

					position += speed * counter.dt;
					break;
				case MovementType.Intro:
					// With r = (dist2 - dist1)/dist1: b = 1 - r/2 mixes in the circling direction
					// and a = 1 - r slows the speed, both clamped to [0,1]. At dist2 = 2·dist1, b
					// = 0.5 and a = 0, so the elemental moves half inward, half sideways at full
					// speed. At dist2 ≤ dist1 it only circles, at half speed. From 3·dist1 outward
					// it flies straight in.
					float dist2 = (position - toPos).Length();
					float b     = ((dist2 - dist1)/dist1) * -0.5f + 1.0f;
					float a     = ((dist2 - dist1)/dist1) * -1.0f + 1.0f;
					if (b < 0 ) b = 0;
					if (b > 1 ) b = 1;
					if (a < 0 ) a = 0;
					if (a > 1 ) a = 1;

					Vector3 dir1 = toPos - position;
					dir1.Normalize();
					// The cross product with FMath.Up() is perpendicular to the line to the
					// target, so moving along it circles toPos.
					Vector3 dir2 = ((Vector3.Cross(FMath.Up(), toPos - position)) * (dirArg1));
					dir2.Normalize();
					float speed2 = averageSpeed * ((a * -0.5f + 1.0f));
					speed = (b * dir2 + (1.0f - b) * dir1) * speed2;

					position += speed * counter.dt;
					break;
				case MovementType.FollowCoaster:	
					float speedVal = coasterSpeed;

					if (isFollowPlayerBall)
					{
						// The ball position is multiplied by nSegments - 2 to put it on the same
						// segment-index scale as coasterPos. A positive posDiff means the
						// elemental is past its target spot ahead of the ball.
						float posDiff = coasterPos - ball.coasterPosition * ((float)coaster.nSegments - 2.0f) - followBallAheadDist;
						float factor = 1.0f;
						if (posDiff >= 0)
						{
							// This blends own speed and a pull toward the target. With posDiff =
							// 1, factor = 0.5, giving 0.5·coasterSpeed - 0.5·followBallSpeed. With
							// posDiff = 5, factor is 0 and aOld is -1.5, giving
							// -2.5·followBallSpeed, so the elemental moves backward. The cap of -2
							// on aOld limits the pull to 3·followBallSpeed.
							factor = (2.0f - posDiff)/2;
							float aOld = factor;
							if (factor < 0 ) factor = 0;
							if (aOld < -2.0f) aOld = -2.0f;
							speedVal = speedVal * factor - (1.0f - aOld) * followBallSpeed;
						}
						else
						{
							factor = (2.0f + posDiff)/2;
							float aOld = factor;
							if (factor < 0 ) factor = 0;
							if (aOld < -2.0f) aOld = -2.0f;
							speedVal = speedVal * factor + (1.0f - aOld) * followBallSpeed;
						}
					}

					// Track progress uses dtLevelPlay, while the oscillation and close-in timers
					// below use dt.
					coasterPos += speedVal * counter.dtLevelPlay;
									
					// Clamping to nSegments - 2 keeps i and iNext valid segment indices.
					if (coasterPos <= 0)                           coasterPos = 0;
					if (coasterPos >= (float)coaster.nSegments - 2) coasterPos = (float)coaster.nSegments - 2;

					// Example: coasterPos = 3.25 on a segment with nZ = 9 gives i = 3, zPos = 2.0,
					// zPos1 = 2 and zPos2 = 0.
					int i = (int)FMath.Floor(coasterPos);
					float iFloat = coasterPos - (float)i;
					float zPos  = iFloat * (float)(coaster.segments[i].nZ - 1);
					int   zPos1 = (int)FMath.Floor(zPos);
					float zPos2 = zPos - (float)zPos1;

					// Samples the middle surface column of the segment grid.
					int surf = coaster.segments[i].nSurf;
					Vector3 thisPos = coaster.segments[i].vertPos[surf/2, zPos1];
		
					int iNext = i, zPosNext = zPos1 + 1;			
		
					// At the last row of a segment, move to row 0 of the next segment. On the
					// final segment, hold the current row instead.
					if (zPosNext >= coaster.segments[i].nZ - 1)
					{
						if (i == coaster.nSegments - 2)
						{
							zPosNext = zPos1;
						}
						else
						{
							iNext++;
							zPosNext = 0;
						}
					}
					
					Vector3 nextPos = coaster.segments[iNext].vertPos[surf/2, zPosNext];
					// Linear interpolation between the two track points, by the fraction zPos2.
					Vector3 pos = (nextPos-thisPos) * zPos2 + thisPos;				
					
					position = pos;

					if (isOscillation)
					{
						// The timers wrap by subtracting one period, so the phase stays
						// continuous.
						oscTime += counter.dt;
						if (oscTime > oscT) oscTime -= oscT;
						oscTimeLook += counter.dt;
						if (oscTimeLook > oscTlook) oscTimeLook -= oscTlook;

						if (isOscLook)
						{
							// Swings back and forth along the interpolated forward direction, with
							// amplitude oscAlook.
							float ang = 2.0f * FMath.PI * oscTimeLook/oscTlook;	
							Vector3 fwd0 = coaster.segments[i].forward[surf/2, zPos1];
							Vector3 fwd1 = coaster.segments[iNext].forward[surf/2, zPosNext];
							Vector3 fwd = (fwd1-fwd0) * zPos2 + fwd0;							
							position += oscAlook * (fwd * FMath.Sin(ang));
						}

						// Circles in the plane of the track's right and up vectors. oscDir sets
						// the direction of rotation.
						float ang2 = 2.0f * FMath.PI * oscTime/oscT * oscDir;	
						
						Vector3 right0 = coaster.segments[i].right[surf/2, zPos1];
						Vector3 up0    = coaster.segments[i].up[surf/2, zPos1]; 
						Vector3 right1 = coaster.segments[iNext].right[surf/2, zPosNext];
						Vector3 up1    = coaster.segments[iNext].up[surf/2, zPosNext]; 

						Vector3 right = (right1-right0) * zPos2 + right0;
						Vector3 up    = (up1-up0) * zPos2 + up0;

						position += oscA * (right * FMath.Sin(ang2) + up * FMath.Cos(ang2));

						position += posAdd;
					}
					
					// Blends linearly from fromPos to the track position over
					// closeInTimeUntilThere seconds; at half that time the elemental is halfway.
					// After that the flag is cleared and blending stops.
					if (isHasAStartPos)
					{
						closeInTime += counter.dt;
						if (closeInTime > closeInTimeUntilThere)
						{
							closeInTime = closeInTimeUntilThere;
							isHasAStartPos = false;
						}
						else
						{
							float tt = closeInTime/closeInTimeUntilThere;

							position = tt * position + (1.0f - tt) * fromPos;
						}
					}
					break;
			}

			Vector3 delta = position - oldPos;

			// Sparks are emitted only near the camera.
			if ((position - camera.pos).Length() < GameSetup.maxDistToShowCrowdElementals)
			{				
				int e = (int)element;
				// Aims for 100 sparks per second. The fractional part becomes a probability: dt =
				// 0.016 gives 1 spark, plus a 60% chance of a second.
				float spark = counter.dt * 100.0f;
				int   nSpark = (int)spark;
				if ((float)rand.NextDouble() <= spark-nSpark) nSpark++;

				float s0 = size0[e];
				ColorValue col = colorLead[e];

				for (int i = 0; i < nSpark; i++)
				{
					s0 = (float)rand.NextDouble() * 25.0f + 5.0f;

					// Spreads the lead sparks along this frame's path, from the current position
					// back toward oldPos.
					sparksLead[e].AddSpark(position - delta * ((float)i/(float)nSpark),
						sparksLead[e].CalcSparkVariationAdd(0.2f, rand), col, s0, rand, counter);
				}			

				spark = spark = counter.dt * 100.0f;
				nSpark = (int)spark;
				if ((float)rand.NextDouble() <= spark-nSpark) nSpark++;

				s0 = size0[e];
				col = colorTrail[e];

				for (int i = 0; i < nSpark; i++)
				{
					s0 = (float)rand.NextDouble() * 25.0f + 5.0f;

					// Earth trail sparks get a random size and a random red and green per spark.
					switch ((RollinBall.ElementTypes)e)
					{
						case RollinBall.ElementTypes.Earth:
							s0 = (float)rand.NextDouble() * 13.0f + 1.0f;
							col.Red   = (float)rand.NextDouble() * 0.7f;
							col.Green = (float)rand.NextDouble() * 0.5f + 0.5f;
							break;
					}

					// Places trail sparks behind the elemental along -speed. The offset grows with
					// the lead lifetime and is spread across the frame's dt.
					sparksTrail[e].AddSpark(position + sparksTrail[e].CalcSparkVariationAdd(0.2f, rand) - speed * ((sparksLead[e].lifetime0 * 0.05f) + counter.dt * ((float)i/(float)(nSpark+1))),
						sparksTrail[e].CalcSparkVariationAdd(0.5f, rand), col, s0, rand, counter);
				}
			}
		}
		
		/// <summary>
		/// Ages the sparks of every system and refills the vertex buffers. It runs once per frame,
		/// after all elementals have added their sparks.
		/// </summary>
		public static void UpdateSparks(Counter counter)
		{
			for (int i = 0; i < numElements; i++)
			{
				sparksLead[i].CheckIsAlive  (counter);
				sparksTrail[i].CheckIsAlive (counter);
				sparksLead[i].FillVertexBuffer ();
				sparksTrail[i].FillVertexBuffer();
			}		
		}

		/// <summary>
		/// Needs InitElemental first, because it walks the shared arrays.
		/// </summary>
		public static void LoadTextures(Device dev)
		{
			for (int i = 0; i < numElements; i++)
			{
				sparksLead[i].LoadTexture(dev);			
				sparksTrail[i].LoadTexture(dev);			
			}		
		}

		public static void CreateVertexBuffers(Device dev)
		{
			for (int i = 0; i < numElements; i++)
			{
				sparksLead[i].CreateVertexBuffer(dev);			
				sparksTrail[i].CreateVertexBuffer(dev);			
			}		
		}

		public static void CreateEffects(Device dev)
		{
			for (int i = 0; i < numElements; i++)
			{
				sparksLead[i].CreateEffect(dev);			
				sparksTrail[i].CreateEffect(dev);			
			}		
		}

		/// <summary>
		/// Releases the device resources of both systems for every element.
		/// </summary>
		public static void DisposeSparks()
		{
			for (int i = 0; i < numElements; i++)
			{
				sparksLead[i].Dispose();
				sparksTrail[i].Dispose();
			}
		}

		/// <summary>
		/// Removes all live sparks from every system.
		/// </summary>
		public static void KillAll()
		{
			for (int i = 0; i < numElements; i++)
			{
				sparksLead[i].KillAll();
				sparksTrail[i].KillAll();
			}
		}

		/// <summary>
		/// Each effect is updated and committed before drawing so the new camera and light values
		/// take effect.
		/// </summary>
		public static void DrawElementals(Device device, RollinCoaster.Camera camera, LightProperties light, Counter counter)
		{
			for (int i = 0; i < numElements; i++)
			{
				sparksLead[i].UpdateEffect(camera, light, counter);
				sparksLead[i].effect.CommitChanges();
				sparksLead[i].DrawParticles(device, counter);

				sparksTrail[i].UpdateEffect(camera, light, counter);
				sparksTrail[i].effect.CommitChanges();
				sparksTrail[i].DrawParticles(device, counter);
			}
		}

		public static void UpdateElementals(Elemental[] elementals, Random rand, Counter counter, RollinCoaster.Coaster coaster, PlayerBall ball, RollinCoaster.Camera camera, bool isIntroElemental)
		{
			// While dtLevelPlay is not positive, nothing moves and no sparks age.
			if (counter.dtLevelPlay <= 0) return;

			for (int i = 0; i < elementals.Length; i++)
			{	
				elementals[i].UpdateElemental(rand, counter, coaster, ball, camera, isIntroElemental);
			}
			
			UpdateSparks(counter);
		}
	}
}

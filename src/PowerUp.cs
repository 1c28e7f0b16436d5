/*
 * Builds the collectible pickups placed along a coaster track, and applies their effects when a
 * ball reaches them. Each pickup holds a MainType that picks the ball, movement, lava or score
 * value it changes, an OpType that says how its argument farg is applied, and fargMin/fargMax
 * bounds. Factory methods create pickups and set their colours, size and name, then PutOnCoaster
 * sets their position above a surface vertex of a segment. SetVertexBuffer shares a base
 * instance's mesh and builds the bounding box around the current position, so it should run after
 * PutOnCoaster. Each frame the game calls CheckForPickup with the ball's previous and current
 * positions, and on a hit calls PickUp, which clears isAlive so the pickup is not taken again.
 */
using System;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;
using System.Windows.Forms;

namespace RollinCoaster
{
	public class PowerUp : GenericSceneObject
	{
		/// <summary>
		/// PickUp uses this to choose the value it changes. Star adds to the score, and nothing
		/// changes no value but still shows the pickup message.
		/// </summary>
		public enum MainType { speedUp, JumpJet, Energy, size, Eruption, bounce, acc, speed, angspeed, time, fric, Star, nothing };
		/// <summary>
		/// add adds farg, mult multiplies by farg, and set replaces the value with farg. The int
		/// and float PickOp overloads then clamp the result to fargMin..fargMax, but the Vector3
		/// overload does not clamp.
		/// </summary>
		public enum OpType { add, mult, set };

		public string name;
		public bool isOnCoaster;
		public bool isAlive;
		public Vector3 position;
		public float size;
		/// <summary>
		/// PutOnCoaster records the segment number and the ix/iz vertex indices of the surface grid
		/// point the pickup sits above.
		/// </summary>
		public int segmentNum;
		public int ix, iz;
		public float distToSurface;
		public MainType mainType;
		public OpType opType;
		public int basePowerUpTextureIndex;
		public int basePowerUpVertexBufferIndex;

		/// <summary>
		/// PickUp passes farg into PickOp as the operand. fargMin and fargMax are the clamp bounds
		/// applied to the result.
		/// </summary>
		public float farg = 0.0f;
		public float fargMax = 0.0f;
		public float fargMin = 0.0f;

		public PowerUp(MainType type, OpType op, float farg, float fargMin, float fargMax)
		{
			mainType = type;
			opType = op;
			this.farg = farg;
			this.fargMax = fargMax;
			this.fargMin = fargMin;

			// These are defaults only. The factory methods overwrite size, and the material
			// colours set here are replaced by the factories' own colours.
			this.size = 0.3f;
			this.isAlive = true;
			this.position = new Vector3();
			this.effectFilename = "poweruptech.fx";
			this.textureFilename = "powerups/rough.jpg";
			this.graphicsDataFilename = "/graphics/crystal.c";
			// Scales the mesh in UpdateEffect and also scales the pickup's placement height in
			// PutOnCoaster.
			this.graphicsNormalizationFactor = 0.7f;
				material.AmbientColor = new ColorValue(0.5f, 0.5f, 0.5f, 1.0f);
				material.DiffuseColor = new ColorValue(0.5f, 0.5f, 0.5f, 1.0f);
				material.AmbientColor = new ColorValue(0.5f, 0.5f, 0.5f, 1.0f);
				material.SpecularSharpness = 16.0f;
			
			vertexType = typeof(UserVertexFormats.PNTvertex);
			vertexFormat = UserVertexFormats.PNTvertex.FVF;
			elements = UserVertexFormats.PNTvertex.elements;
			vertexSizePerVertex = UserVertexFormats.PNTvertex.sizePerVert;
		}

		/// <summary>
		/// The world matrix spins the mesh about Y at 0.2π rad per second, so it makes one full
		/// turn every 10 seconds (timeSecs 5 gives π, a half turn). It then scales and translates
		/// the mesh. Any exception from setting a parameter is caught and ignored, so the
		/// parameters after the failing one are not set for that frame.
		/// </summary>
		public override void UpdateEffect(Camera camera, LightProperties light, Counter counter)
		{
			try 
			{
				// With the default size 0.3 and factor 0.7, the mesh is drawn at scale 0.21.
				float sizeCorrect = graphicsNormalizationFactor * this.size;
				Matrix world = Matrix.RotationY(counter.timeSecs * 0.2f * FMath.PI) *
					Matrix.Scaling(sizeCorrect, sizeCorrect, sizeCorrect) * Matrix.Translation(this.position);
				effect.SetValue("worldViewProj", world * camera.viewProj);
				effect.SetValue("world", world);

				Matrix worldInvTrans = Matrix.Invert(Matrix.TransposeMatrix(world));
				effect.SetValue("worldInverseTranspose", world);

				effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));

				effect.SetValue("aLight", light.ambientNormal);
				effect.SetValue("dLight", light.diffuseNormal);
				effect.SetValue("sLight", light.specularNormal);

				effect.SetValue("lightVec", FMath.Vector3To4Vec(light.lightVec));

				effect.SetValue("fogColor", light.fogColor);
				effect.SetValue("fogStart", light.fogStart);
				effect.SetValue("fogRange", light.fogRange);

				effect.SetValue("A", light.hazeDensity); // "hazeDensity"
				effect.SetValue("H", light.hazeHeight); // "hazeHeight"
				effect.SetValue("hazeColor", light.hazeColor); // "hazeColor"

				// The ambient colour is combined with the light's emissive strength by
				// LightProperties.AddEmissivePowerup, so pickups can glow independently of scene
				// lighting.
				effect.SetValue("aMaterial", LightProperties.AddEmissivePowerup(this.material.AmbientColor, this.material.AmbientColor, light.emissiveStrength));
				effect.SetValue("dMaterial", this.material.DiffuseColor);
				effect.SetValue("sMaterial", this.material.SpecularColor);
			
				effect.SetValue("sLightPower", this.material.SpecularSharpness);

				effect.SetValue("tex0", texture);
			}
			catch (System.Exception)
			{
			}			
		}
		
		/// <summary>
		/// Shares the base pickup's vertex and index buffers and its mesh metadata instead of
		/// loading geometry per instance, so every copy references the same GPU buffers. If the
		/// base has no vertex buffer, this only shows a message in debug builds and still copies
		/// the null buffer.
		/// </summary>
		public void SetVertexBuffer(PowerUp basePowerUp)
		{
			if(basePowerUp.vertexBuffer == null)
			{
				if(GameSetup.DEBUG) MessageBox.Show("No vertexbuffer in basePowerUp!");
			}
			
			this.vertexBuffer = basePowerUp.vertexBuffer;
			this.indexBuffer = basePowerUp.indexBuffer;
			
			this.vertexType = basePowerUp.vertexType;
			this.vertexSizePerVertex = basePowerUp.vertexSizePerVertex;
			this.vertexFormat = basePowerUp.vertexFormat;
			this.elements = basePowerUp.elements;
			this.vertexDeclaration = basePowerUp.vertexDeclaration;
			this.vertexCount = basePowerUp.vertexCount;
			this.triangleCount = basePowerUp.triangleCount;
			this.indicesCount = basePowerUp.indicesCount;
			
			// The object-space box is copied from the base box. The world box is that box moved to
			// this.position, so the position must already be set.
			this.AABBobjectSpace = new AxisAlignedBoundingBox(basePowerUp.AABB.maxPt,basePowerUp.AABB.minPt, basePowerUp.AABB.centerPt);
			this.AABB = new AxisAlignedBoundingBox();
			this.AABB.TransformBox(this.AABBobjectSpace, new Vector3(0f, 0f, 0f), this.position );
		}

		/// <summary>
		/// Sets the position as the vertex position plus the vertex normal times a height. For
		/// example, distToSurface 0.1 with size 0.3 and factor 0.7 gives 0.1 + 0.3·0.7·5 = 1.15
		/// units along the normal.
		/// </summary>
		public void PutOnCoaster(Coaster.CoasterSegment segment, int ix, int iz, float distToSurface)
		{
			this.segmentNum = segment.num;
			this.ix = ix;
			this.iz = iz;
			this.distToSurface = distToSurface;

			this.position = segment.vertPos[ix,iz] + segment.vertNorm[ix,iz] * (distToSurface + this.size * this.graphicsNormalizationFactor * 5.0f);
			this.isOnCoaster = true;
		}
		
		/// <summary>
		/// Builds a count-up-level pickup, which is always an Energy add clamped to 0..energyMax.
		/// rand.Next(1000) gives 0..999: values 0..39 (4%) give +50 with a red specular colour, and
		/// every other value gives +5.
		/// </summary>
		public static PowerUp RandomPowerUpCountUpLevel(Random rand, PlayerBall currentBall)
		{
			MainType type = MainType.nothing;
			OpType op = OpType.add;
			float arg, fargMin, fargMax;
			float size = 0.6f;

			op = OpType.add;
			string name = "*";
			type = MainType.Energy;
			arg = 5.0f;
			fargMin = 0f;
			fargMax = currentBall.rollinProp.energyMax;		
				
			ColorValue color0 = ColorValue.FromColor(System.Drawing.Color.Goldenrod);
			ColorValue color1 = ColorValue.FromColor(System.Drawing.Color.Gold);
			ColorValue color2 = ColorValue.FromColor(System.Drawing.Color.LightYellow);

			int random = rand.Next(1000);
			
			if( 0 <= random & random < 40)
			{
				name = "*";
				type = MainType.Energy;
				arg = 50.0f;
				color0 = ColorValue.FromColor(System.Drawing.Color.Goldenrod);
				color1 = ColorValue.FromColor(System.Drawing.Color.Gold);
				color2 = ColorValue.FromColor(System.Drawing.Color.Red);
				size = 0.6f;
			}

			PowerUp powerUp = new PowerUp(type, op, arg, fargMin, fargMax);
			powerUp.material.AmbientColor = color0;
			powerUp.material.DiffuseColor = color1;
			powerUp.material.SpecularColor = color2;
			powerUp.size = size;
			powerUp.name = name;

			return powerUp;
		}
				
		/// <summary>
		/// Builds a count-down-level pickup from one draw in 0..999. Values 0..39 give Energy +50,
		/// 100..199 give time +1, and 300..350 inclusive (51 values) give time +5. All other values
		/// keep the default Energy +5. The ranges don't overlap, so at most one branch applies.
		/// </summary>
		public static PowerUp RandomPowerUpCountDownLevel(Random rand, PlayerBall currentBall)
		{
			MainType type;
			OpType op = OpType.add;
			float arg, fargMin, fargMax;
			float size = 0.6f;
			int randomNumber;

			op = OpType.add;
			randomNumber = rand.Next(1000);
			string name="*";
			
///-----------Typ
			
			type = MainType.Energy;
			arg = 5.0f;
			fargMin = 0f;
			fargMax = currentBall.rollinProp.energyMax;		
				
			ColorValue color0 = ColorValue.FromColor(System.Drawing.Color.Goldenrod);
			ColorValue color1 = ColorValue.FromColor(System.Drawing.Color.Gold);
			ColorValue color2 = ColorValue.FromColor(System.Drawing.Color.LightYellow);

			
			
			
			if( 0 <= randomNumber & randomNumber < 40)
			{
				name = "*";
				type = MainType.Energy;
				arg = 50.0f;
				color0 = ColorValue.FromColor(System.Drawing.Color.Goldenrod);
				color1 = ColorValue.FromColor(System.Drawing.Color.Gold);
				color2 = ColorValue.FromColor(System.Drawing.Color.Red);
				size = 0.6f;
			}

			if(randomNumber >= 100 & randomNumber < 200 )
			{
				name = "+1 secs";

				type = MainType.time;
				arg = 1;
				color0 = ColorValue.FromColor(System.Drawing.Color.Red);
				color1 = ColorValue.FromColor(System.Drawing.Color.Pink);
				color2 = ColorValue.FromColor(System.Drawing.Color.Orange);
			}

			if(randomNumber >= 300 & randomNumber <= 350)
			{
				name = "+5 secs";

				type = MainType.time;
				arg = 5;
				color0 = ColorValue.FromColor(System.Drawing.Color.Blue);
				color1 = ColorValue.FromColor(System.Drawing.Color.Navy);
				color2 = ColorValue.FromColor(System.Drawing.Color.MediumSlateBlue);
			}
			
			PowerUp powerUp = new PowerUp(type, op, arg, fargMin, fargMax);
			powerUp.material.AmbientColor = color0;
			powerUp.material.DiffuseColor = color1;
			powerUp.material.SpecularColor = color2;
			powerUp.size = size;
			powerUp.name = name;

			return powerUp;
		}
		
		/// <summary>
		/// Spreads nStarsTotal + nPowerUpsTotal pickups at even row spacing along all segments
		/// except the last two, weaving them across the track. Each one is a star with probability
		/// starChance, until one kind's quota runs out and forces the other. Returns an empty array
		/// when the total is zero or negative.
		/// </summary>
		public static PowerUp[] CreateRandomPlacedPowerUps(Coaster coaster, RaceEvent currentEvent, PlayerBall ball, Random rand)
		{
			int nStars = currentEvent.GetRaceData().nStarsTotal;
			int nPowerUps = currentEvent.GetRaceData().nPowerUpsTotal;
			int nSum = currentEvent.GetRaceData().nStarsTotal + currentEvent.GetRaceData().nPowerUpsTotal;
			
			if(nSum <= 0)
				return new PowerUp[0];
			
			// For example, 30 stars and 10 power-ups give a 0.75 chance of a star.
			float starChance = (float)currentEvent.GetRaceData().nStarsTotal/(float)nSum;
			
			//	The chances for the other kinds are set in the raceEvent.Setup values
			//	and the sum is calculated in runtime so the wanted amount will have
			//	the wanted chance.

			PowerUp[] powerUp = new PowerUp[nSum];
			
			//	distance in z between powerups
			int sumZ = 0;
			// Totals the rows over segments 0..nSegments-3, the same segments pickups are placed
			// on.
			for (int i = 0; i < coaster.nSegments-2; i++)
			{
				sumZ += coaster.segments[i].nZ;
			}
			
			// For example, sumZ 400 and nSum 40 give deltaZ 10, one pickup every 10 rows.
			float deltaZ = (float)sumZ / (float)nSum;
			if(deltaZ <= 0)
				deltaZ = 1.0f;
			
			int ix = coaster.segments[0].nSurf/2;
			int sign = 0;
			int ix_random = 2;
			float wantedIz = 0;
			int segmentCount = 0;

			for (int n = 0; n < nSum; n++)
			{
				//	move wantedIz
				wantedIz += deltaZ;

				//	do we want to skip to next level? -> most likely
				int wantedIzInt = (int)wantedIz;
				// Carries wantedIz into later segments by subtracting each passed segment's nZ.
				// For example, with nZ 50 per segment, 55 becomes row 5 of the next segment.
				// segmentCount is kept at most nSegments-2 inside and after the loop, and the row
				// falls back to 0 if it is still out of range.
				if(wantedIzInt >= coaster.segments[segmentCount].nZ)
				{
					while(wantedIzInt >= coaster.segments[segmentCount].nZ)
					{
						if(segmentCount > coaster.nSegments-2)
							segmentCount = coaster.nSegments-2;

						wantedIz -= coaster.segments[segmentCount].nZ;
						wantedIzInt = (int)wantedIz;
						segmentCount++;
					}
				
					if(segmentCount > coaster.nSegments-2)
						segmentCount = coaster.nSegments-2;				

					if(wantedIzInt < 0)
						wantedIzInt = 0;
				
				//	emergency exit
					if(wantedIzInt >= coaster.segments[segmentCount].nZ)
						wantedIzInt = 0;
				}
				
				//	decide nextIx
				ix += sign;
				
				// Keeps ix within 2..nSurf-2 and reverses direction at either edge, so pickups
				// zigzag between the track sides.
				if(ix < 2)
				{
					ix = 2;
					sign = 1;
				}
				if(ix > coaster.segments[segmentCount].nSurf-2)
				{
					ix = coaster.segments[segmentCount].nSurf-2;
					sign = -1;
				}
				
				// ix_random starts at 2 with sign 0, so the first three pickups sit on the centre
				// column. After that, every run of 3..8 pickups draws a new direction of -1, 0 or
				// 1.
				ix_random--;
				if(ix_random < 0)
				{
					//	random between 3 to 8
					ix_random = rand.Next(6)+3;
					//	random between -1, 0, 1
					sign = rand.Next(3)-1;
				}

				bool doStar = false;
				if( rand.NextDouble() <= starChance)
					doStar = true;
				
				//	do not exceed the max amount of power ups or stars

				if(nStars <= 0)
					doStar = false;
				// nStars + nPowerUps equals nSum and each pickup uses up one of them, so forcing
				// the kind whose quota remains yields the requested counts exactly.
				if(nPowerUps <= 0)
					doStar = true;
				//--------------	the actual generation --------------------

				if(doStar)
				{
					// Stars use farg 1 with an upper bound of float.MaxValue; PickUp only
					// increments the score for them.
					powerUp[n] = new PowerUp(MainType.Star, OpType.add, 1, 0, float.MaxValue);
					powerUp[n].material.AmbientColor = new ColorValue(255, 255, 0, 125);
					powerUp[n].material.DiffuseColor = new ColorValue(255, 128, 20, 30);
					powerUp[n].material.SpecularColor = new ColorValue(255, 255, 255, 60);
					powerUp[n].size = 0.3f;
					powerUp[n].name = "*";
					nStars--;
		
				}
				else
				{
					// Weighted choice: a uniform value in [0, typesSum) is compared against
					// running sums of the five chances. For example, chances 2,1,1,0,0 give a sum
					// of 4, and a value of 2.5 passes 2 but is below 3, so it selects the second
					// type.
					float typesSum = currentEvent.GetRaceData().powerUpType1Chance 
						+ currentEvent.GetRaceData().powerUpType2Chance
						+ currentEvent.GetRaceData().powerUpType3Chance
						+ currentEvent.GetRaceData().powerUpType4Chance
						+ currentEvent.GetRaceData().powerUpType5Chance;
						
					float powerUpTypeVal = (float)rand.NextDouble() * typesSum;
					
					if(powerUpTypeVal < currentEvent.GetRaceData().powerUpType1Chance)
					{
						powerUp[n] = new PowerUp(MainType.Energy, OpType.add, 100, 0, ball.rollinProp.energyMax);
						powerUp[n].material.AmbientColor = new ColorValue(0, 0, 255, 125);
						powerUp[n].material.DiffuseColor = new ColorValue(0, 128, 255, 30);
						powerUp[n].material.SpecularColor = new ColorValue(255, 255, 255, 60);
						powerUp[n].size = 0.3f;
						powerUp[n].name = "Energy +100";
					}
					else if(powerUpTypeVal < 
						currentEvent.GetRaceData().powerUpType1Chance 
						+ currentEvent.GetRaceData().powerUpType2Chance)
					{
						// Eruption adds to the current lava fraction, and the result, clamped to
						// 0..1, becomes the wanted lava fraction.
						powerUp[n] = new PowerUp(MainType.Eruption, OpType.add, 0.025f, 0, 1);
						powerUp[n].material.AmbientColor = ColorValue.FromColor(System.Drawing.Color.OrangeRed);
						powerUp[n].material.DiffuseColor = ColorValue.FromColor(System.Drawing.Color.Orange);
						powerUp[n].material.SpecularColor = ColorValue.FromColor(System.Drawing.Color.Yellow);
						powerUp[n].size = 0.3f;
						powerUp[n].name = "WARMER";
					}
					else if(powerUpTypeVal < 
						currentEvent.GetRaceData().powerUpType1Chance 
						+ currentEvent.GetRaceData().powerUpType2Chance
						+ currentEvent.GetRaceData().powerUpType3Chance)
					{
						powerUp[n] = new PowerUp(MainType.Eruption, OpType.add, -0.05f, 0, 1);
						powerUp[n].material.AmbientColor = ColorValue.FromColor(System.Drawing.Color.LightBlue);
						powerUp[n].material.DiffuseColor = ColorValue.FromColor(System.Drawing.Color.Cyan);
						powerUp[n].material.SpecularColor = ColorValue.FromColor(System.Drawing.Color.White);
						powerUp[n].size = 0.3f;
						powerUp[n].name = "COLDER";
					}
					else if(powerUpTypeVal < 
						currentEvent.GetRaceData().powerUpType1Chance 
						+ currentEvent.GetRaceData().powerUpType2Chance
						+ currentEvent.GetRaceData().powerUpType3Chance
						+ currentEvent.GetRaceData().powerUpType4Chance)
						
					{
						// Type 4 and any value past the cumulative four chances both create a
						// MainType.nothing pickup, which changes no value when picked up.
						powerUp[n] = new PowerUp(MainType.nothing, OpType.add, -0.05f, 0, 1);
						powerUp[n].material.AmbientColor = ColorValue.FromColor(System.Drawing.Color.White);
						powerUp[n].material.DiffuseColor = ColorValue.FromColor(System.Drawing.Color.White);
						powerUp[n].material.SpecularColor = ColorValue.FromColor(System.Drawing.Color.White);
						powerUp[n].size = 0.3f;
						powerUp[n].name = "ERROR!";
					}
					else
					{
						powerUp[n] = new PowerUp(MainType.nothing, OpType.add, -0.05f, 0, 1);
						powerUp[n].material.AmbientColor = ColorValue.FromColor(System.Drawing.Color.White);
						powerUp[n].material.DiffuseColor = ColorValue.FromColor(System.Drawing.Color.White);
						powerUp[n].material.SpecularColor = ColorValue.FromColor(System.Drawing.Color.White);
						powerUp[n].size = 0.3f;
						powerUp[n].name = "ERROR!";
					}
	
					nPowerUps--;

				}
		
				powerUp[n].PutOnCoaster(coaster.segments[segmentCount], ix, wantedIzInt, 0.1f);
				
			}
		
			return powerUp;
		}
		
		/// <summary>
		/// Puts GameSetup.numPowerUpsInSegment pickups into each segment from 1 to nSegments-2, at
		/// rows 0, deltaIz, 2·deltaIz and so on. The array holds (nSegments-2)·numPerSegment
		/// entries, so numPerSegment must be at least GameSetup.numPowerUpsInSegment.
		/// </summary>
		public static PowerUp[] AddRandomPowerUps(Coaster coaster, RaceEvent currentEvent, int numPerSegment, PlayerBall ball, Random rand)
		{
			PowerUp[] powerUp = new PowerUp[(coaster.nSegments-2)*numPerSegment];
			
			int n = 0;
			
			int ix = coaster.segments[0].nSurf/2;
			int sign = 1;
			int ix_random = 10;
			
			// The spacing is truncated to an integer. For example, nZ 100 and 5 pickups per
			// segment give rows 0, 20, 40, 60, 80.
			int deltaIz = (int)((float)coaster.nZ/(float)GameSetup.numPowerUpsInSegment);
			int iz = 0;
			
			//	segments 0 and the last segment doesn't need any powerups
			//	1 to nSegments-1 have powerups
			for (int i = 1; i < coaster.nSegments-1; i++)
			{
				for(int k = 0; k < GameSetup.numPowerUpsInSegment; k++)
				{
					//	decide ix
					ix += sign;
					
					if(ix < 2)
					{
						ix = 2;
						sign = 1;
					}
					if(ix > coaster.segments[i].nSurf-2)
					{
						ix = coaster.segments[i].nSurf-2;
						sign = -1;
					}
				
					ix_random--;
					// Runs here last 5..19 pickups before a new direction is drawn, longer than in
					// CreateRandomPlacedPowerUps.
					if(ix_random < 0)
					{
						//	random between 5 to 19
						ix_random = rand.Next(15)+5;
						//	random between -1, 0, 1
						sign = rand.Next(3)-1;
					}
				
					//	which one?
					if(currentEvent.GetRaceData().isCountDown)
					{
						powerUp[n] = RandomPowerUpCountDownLevel(rand, ball);
					}
					else
					{	
						powerUp[n] = RandomPowerUpCountUpLevel(rand, ball);
					}
				
					//	where?
					powerUp[n].PutOnCoaster(coaster.segments[i], ix, iz + deltaIz*k, 0.1f);

					n++;
				}
			}
		
			return powerUp;
		}
		
		/// <summary>
		/// Tests the ball's current position first, then the segment it travelled along this frame,
		/// so a fast ball that jumps past a pickup between frames still collects it. The hit radius
		/// is ballRadius + size·5; for example, radius 0.5 and size 0.3 give 2.0. A pickup with
		/// isAlive false never reports a hit.
		/// </summary>
		public bool CheckForPickup(Vector3 ballPos0, Vector3 ballPos1, float ballRadius)
		{
			if(!this.isAlive)
				return false;
			
			float distBallPowerUp = (this.position - ballPos1).Length();
			
			//	bigger than ball-powerUp distance?
			if(distBallPowerUp < ballRadius + this.size * 5) 
				return true;
			
			//	not that close, do the ballpath is near pickup

			Vector3 ballDir = ballPos1-ballPos0;
			float l = ballDir.Length();
			ballDir.Normalize();
			
			//	r=powerup - powerup0
			//	ballDir=(ball1-ball0)/l=(ball1-ball0)/l
			//	alfa = (r*ballDir)/(l*|ballDir|) = (r*ballDir)/l
			float alfa = Vector3.Dot((this.position - ballPos0), ballDir);
			
			//	not close to the power up
			if(alfa < 0 || alfa > l)
				return false;
			
			//	closest distance from line to power up
			Vector3 close = (this.position - ballPos0) - alfa * ballDir;
			// This is the perpendicular distance from the pickup to the path line.
			float distance = close.Length();
			
			if(distance < ballRadius + this.size * 5)
			{
				return true;
			}
				
			return false;
		}
		
		/// <summary>
		/// farg and both bounds are truncated to int before use. For example, add with farg 2.7 and
		/// a value of 3 gives 5, and fargMax 9.9 caps the result at 9.
		/// </summary>
		int PickOp(int iarg0, float farg)
		{
			int k=0;
			switch(this.opType)
			{
				case OpType.add:
					k = iarg0 + (int)farg;
					break;
				case OpType.mult:
					k = iarg0 * (int)farg;
					break;
				case OpType.set:
					k = (int)farg;
					break;
			}

			if(k > (int)fargMax)
				k = (int)fargMax;
			
			if(k < (int)fargMin)
				k = (int)fargMin;
							
			return k;
		}
		
		float PickOp(float arg0, float farg)
		{
			float arg1 = 0.0f;
			
			switch(this.opType)
			{
				case OpType.add:
					arg1 = arg0 + farg;
					break;
				case OpType.mult:
					arg1 = arg0 * farg;
					break;
				case OpType.set:
					arg1 = farg;
					break;
			}
			
			if(arg1 > fargMax)
				arg1 = fargMax;
			
			if(arg1 < fargMin)
				arg1 = fargMin;
			
			return arg1;
		}
		
		/// <summary>
		/// Unlike the scalar overloads, this result is not clamped to fargMin..fargMax. With set,
		/// farg is written to all three components.
		/// </summary>
		Vector3 PickOp(Vector3 vec0, float farg)
		{
			Vector3 vec1 = new Vector3();
			
			switch(this.opType)
			{
				case OpType.add:
					vec1 = FMath.Add(vec0,farg);
					break;
				case OpType.mult:
					vec1 = vec0*farg;
					break;
				case OpType.set:
					vec1.X = farg;
					vec1.Y = farg;
					vec1.Z = farg;
					break;
			}
			
			return vec1;
		}
		
		/// <summary>
		/// isAlive is cleared first so later CheckForPickup calls ignore this pickup. C# overload
		/// resolution picks the PickOp version matching each target's type. The pickup message is
		/// added for every type, including nothing.
		/// </summary>
		public void PickUp(Movement move, RollinProp rollinProp, LavaMap lava, Random random, Counter counter, Score scoreObj)
		{
			this.isAlive = false;

			switch(this.mainType)
			{
				case MainType.acc:
					rollinProp.controllerAcc = PickOp(rollinProp.controllerAcc, this.farg);
					rollinProp.maxAngularSpeed = PickOp(rollinProp.maxAngularSpeed, this.farg);
					break;
				case MainType.angspeed:
					move.angularVel = PickOp(move.angularVel, this.farg);
					break;
				case MainType.bounce:
					rollinProp.cor = PickOp(rollinProp.cor, this.farg);
					break;
				case MainType.fric:
					rollinProp.overalFricCoef = PickOp(rollinProp.overalFricCoef, this.farg);
					break;
				case MainType.Eruption:
					// Reads the current lavaFraction but writes wantedLavaFraction.
					lava.wantedLavaFraction = PickOp(lava.lavaFraction,this.farg);
					break;
				case MainType.time:
					rollinProp.levelTime = PickOp(rollinProp.levelTime, this.farg);
					break;
				case MainType.size:
					rollinProp.radius = PickOp(rollinProp.radius, this.farg);
					break;
				case MainType.speed:
					move.speed = PickOp(move.speed, this.farg);
					break;
				case MainType.speedUp:
					rollinProp.speedUps = PickOp(rollinProp.speedUps, this.farg);
					break;
				case MainType.Energy:
					rollinProp.energy = PickOp(rollinProp.energy, this.farg);

					SoundHandler.Volume(SoundHandler.SoundType.energyUp, 100);	
					SoundHandler.PlaySound(SoundHandler.SoundType.energyUp);

					break;				
				case MainType.JumpJet:
					rollinProp.jumpJets = PickOp(rollinProp.jumpJets, this.farg);
					break;				
				case MainType.nothing:
					break;
				case MainType.Star:
					scoreObj.numStarsCollected++;
					// Random.Next's upper bound is exclusive, so the pitch varies over
					// 39000..44999 per star.
					SoundHandler.SetFreq(SoundHandler.SoundType.starpickUp, random.Next(39000,45000));
					SoundHandler.Volume(SoundHandler.SoundType.starpickUp, 27);
					SoundHandler.PlaySound(SoundHandler.SoundType.starpickUp);
					break;
			}

			counter.AddPickUpMessage(this.name, this.material.AmbientColor, random);
		}
	}
}

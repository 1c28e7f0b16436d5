/*
 * Runs a fixed-capacity particle system for sparks, fire, bubbles and similar effects, drawn as
 * point primitives through an effect. Callers pick a preset, emit particles with the AddSpark
 * methods, which write into parallel arrays used as a ring buffer, and each frame call
 * CheckIsAlive to mark expired slots, FillVertexBuffer to pack live slots into a dynamic vertex
 * buffer, UpdateEffect to pass camera, acceleration and the current time, and DrawParticles to
 * draw them. Vertices carry only the start position, velocity, birth time, lifetime, size and
 * color. Emitting, expiring and effect updates must all use the same clock: either the level-play
 * methods or the NormalTime ones.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using RollinCoaster;

namespace RollinCoaster
{
	public class Sparks : GenericSceneObject
	{
		//this class is used to render the sparks that appear when the ball bounces the the stone floor.
		
		public String nameDesc;
		/// <summary>
		/// numParticles is recounted by CheckIsAlive and FillVertexBuffer and is the point count
		/// DrawParticles draws. particlePointer is the slot most recently written by an AddSpark
		/// method.
		/// </summary>
		public int numParticles, maxNumParticles, particlePointer;
		/// <summary>
		/// The acceleration is sent to the effect as one shared value, so changing it affects every
		/// particle already emitted, not just new ones.
		/// </summary>
		public Vector3 acceleration;
		/// <summary>
		/// These are the base values and spreads used by CalcSize and CalcLifetime for each new
		/// particle.
		/// </summary>
		public float size0, sizeVariation, lifetime0, lifetimeVariation;
		public ColorValue railingSparkColor = new ColorValue();
		
		//particle specific values
		public bool[] isAlive;
		/// <summary>
		/// The arrays from here to color are parallel and indexed by slot, and each is sized to
		/// maxNumParticles by the constructor.
		/// </summary>
		public Vector3[] pos0;//this sets the particle system source
		public Vector3[] v0;
		public float[] size;
		public float[] birthTime;
		public float[] lifeTime;
		public ColorValue[] color;
		
		//sparkline specific values
		public int numInLine;
		/// <summary>
		/// numInLine and lineDir hold the state of the current speed line between calls to
		/// CalcSparkSpeedLines.
		/// </summary>
		public Vector3 lineDir;
		
		/// <summary>
		/// The default emitter has 10000 slots, lifetimes of 0.6 ± 0.15 s, sizes of 6 ± 1.5 and
		/// upward acceleration.
		/// </summary>
		public Sparks() : this(10000,0.6f,0.3f,6,3,new Vector3(0,1,0))
		{
			
		}
		public Sparks(int maxNumParticles) : this(maxNumParticles,0.7f,0.01f,6,5,new Vector3(0,0,0))
		{
		}
		public Sparks(int maxNumParticles, float lifetime0, float lifetimeVariation, float size0, float sizeVariation, Vector3 acceleration)
		{
			// Every slot starts dead. birthTime and lifeTime default to 0, so an unwritten slot
			// counts as expired once the clock is past 0.
			isAlive = new bool[maxNumParticles];
			for(int i=0; i<maxNumParticles; i++)
			{
				isAlive[i] = false;
			}
			this.pos0 = new Vector3[maxNumParticles];
			for(int i=0; i<maxNumParticles; i++)
			{
				pos0[i] = new Vector3();
			}
			this.v0 = new Vector3[maxNumParticles];
			for(int i=0; i<maxNumParticles; i++)
			{
				v0[i] = new Vector3();
			}
			particlePointer = 0;
			size = new float[maxNumParticles];
			birthTime = new float[maxNumParticles];
			lifeTime = new float[maxNumParticles];
			color = new ColorValue[maxNumParticles];
			this.lifetime0 = lifetime0;
			this.lifetimeVariation = lifetimeVariation;
			this.size0 = size0;
			this.sizeVariation = sizeVariation;
			this.acceleration = acceleration;
			this.maxNumParticles = maxNumParticles;
			numParticles = 0;
			//effect and texture
			effectFilename = "sparkstech.fx";
			textureFilename = "particles/dust1.dds";
 			//vertex format type for drawing
			vertexType = typeof(UserVertexFormats.ParticleVertex2);
			vertexFormat = UserVertexFormats.ParticleVertex2.FVF;
			elements = UserVertexFormats.ParticleVertex2.elements;
			vertexSizePerVertex = UserVertexFormats.ParticleVertex2.sizePerVert;
		}
		/// <summary>
		/// Maps an element to a half-transparent tint. An element that has no case returns the
		/// default all-zero ColorValue.
		/// </summary>
		public ColorValue EnergyColor(RollinBall.ElementTypes element)
		{
			const float alpha = 0.5f;
			ColorValue cv = new ColorValue();
			switch (element)
			{
				case RollinBall.ElementTypes.Fire: 	cv = new ColorValue(1, 0.2f, 0.1f, alpha); break;
				case RollinBall.ElementTypes.Water:  	cv = new ColorValue(0.05f, 0.1f, 1f, alpha); break;
				case RollinBall.ElementTypes.Earth:  	cv = new ColorValue(0.5f, 1f, 0.1f, alpha); break;
				case RollinBall.ElementTypes.Wind:  	cv = new ColorValue(0.3f, 0.5f, 0.7f, alpha); break;
			}
			return cv;
		}
		/// <summary>
		/// Each SetAs preset overwrites only the file names and emission parameters. Sparks that
		/// were already added keep the size, lifetime and color they were given.
		/// </summary>
		public void SetAsRailsparks()
		{
			effectFilename = "sparksrailingtech.fx";
			textureFilename = "particles/reactorparticle.png";
			//params
 			this.lifetime0 = 0.3f;
			this.lifetimeVariation = 0.02f;
			this.size0 = 0.3f;
			this.sizeVariation = 0.0f;
			// This preset also sets railingSparkColor, which the speed-line methods later replace
			// when they start a new line.
			this.acceleration =  new Vector3(0, -5, 0);
			this.railingSparkColor = new ColorValue(0.8f, 0.8f, 0.8f, 1f);
		}
		public void SetAsBallsparks()
		{
			effectFilename = "sparksnofadetech.fx";
			textureFilename = "particles/stoneparticle.png";
			lifetime0 = 0.5f;
			lifetimeVariation = 0.0f;
			size0 = 0.12f;
			sizeVariation = 0.1f;
			acceleration = new Vector3(0,-70, 0);
		}
		public void SetAsReactorFire()
		{
			effectFilename = "sparksreactortech.fx";
			textureFilename = "particles/reactorparticle.png";
			lifetime0 = 0.5f;
			lifetimeVariation = 0.2f;
			size0 = 5f;
			sizeVariation = 1f;
			acceleration = new Vector3(0, 0, 0);
		}	
		public void SetAsReactorFireTrail()
		{
			effectFilename = "sparkstech.fx";
			textureFilename = "particles/dust1.dds";
			lifetime0 = 0.9f;
			lifetimeVariation = 0.1f;
			size0 = 10f;
			sizeVariation = 1f;
			acceleration = new Vector3(0, 0, 0);
		}
		public void SetAsReactorWind()
		{
			effectFilename = "sparksreactorwindtech.fx";
			textureFilename = "particles/reactorparticlewind.png";
			lifetime0 = 1.5f;
			lifetimeVariation = 0.5f;
			size0 = 1f;
			sizeVariation = 0.05f;
			acceleration = new Vector3(0, 0, 0);
		}
		public void SetAsReactorWater()
		{
			effectFilename = "sparksreactorwatertech.fx";
			textureFilename = "particles/reactorparticlewater2.png";
			lifetime0 = 0.6f;
			lifetimeVariation = 0.1f;
			size0 = 1f;
			sizeVariation = 0.05f;
			acceleration = new Vector3(0, -15, 0);
		}
		public void SetAsReactorEarth()
		{
			effectFilename = "sparksreactorearthtech.fx";
			textureFilename = "particles/leaves2.png";
			lifetime0 = 1f;
			lifetimeVariation = 0.5f;
			size0 = 5f;
			sizeVariation = 1f;
			acceleration = new Vector3(0, 0.04f, 0);
		}
		public void SetAsLeadElemental()
		{
			effectFilename = "sparksreactortech.fx";
			textureFilename = "particles/reactorparticle.png";
			lifetime0 = 0.4f;
			lifetimeVariation = 0.01f;
			size0 = 10f;
			sizeVariation = 1f;
			acceleration = new Vector3(0, 0, 0);
		}
		public void SetAsBubbles()
		{
			effectFilename = "sparksbubblestech.fx";
			textureFilename = "particles/airbubble.png";
			lifetime0 = 1.2f;
			lifetimeVariation = 0.8f;
			size0 = 0.3f;
			sizeVariation = 0.05f;
			acceleration = new Vector3(0, 5, 0);
		}
		
		/// <summary>
		/// Picks a spark color from the surface type, with one table used when isMixing0 is true
		/// and another when it is false. In both tables, -1 means nothing was hit and any type
		/// outside -1..4 gets the same mid-grey default.
		/// </summary>
		public static ColorValue GetSurfaceColor(int surfaceType, bool isMixing0)
		{
			ColorValue cv = new ColorValue();
			if(isMixing0)
			{
				switch(surfaceType)
				{
					case -1: cv = new ColorValue(0, 0, 0, 1); break;//default if nothing is hit
					case 0: cv =  new ColorValue(0.2f, 0.2f, 0.2f, 0.5f); break;//blank is grey sparks
					case 1: cv =  new ColorValue(135, 155, 155, 80); break;//ice is white sparks
					case 2: cv =  new ColorValue(161, 81, 30, 200); break;//sand
					case 3: cv =  new ColorValue(86, 45, 6, 200); break;//dirt
					case 4: cv =  new ColorValue(129, 134, 130, 255); break;//stone
					default: cv = new ColorValue(0.5f, 0.5f, 0.5f, 0.5f); break;
				}
			}
			else
			{
				switch(surfaceType)
				{
					case -1: cv = new ColorValue(0, 0, 0, 1); break;//default if nothing is hit
					case 0: cv =  new ColorValue(26, 31, 24, 230); break;//blank is green sparks
					case 1: cv =  new ColorValue(1f, 1f, 1f, 1f); break;//ice is white sparks
					case 2: cv =  new ColorValue(7, 49, 0, 255); break;//sand
					case 3: cv =  new ColorValue(88, 132, 44, 255); break;//dirt
					case 4: cv =  new ColorValue(7, 49, 0, 255); break;//stone
					default: cv = new ColorValue(0.5f, 0.5f, 0.5f, 0.5f); break;
				}
			}
				
			return cv;
		}
		//this method calculate variation in sparks new position.
		public Vector3 CalcSparkVariation(Vector3 vec, float variation, Random rand)
		{
			Vector3 res = new Vector3();
			float devMag = 1.0f + ((float)rand.NextDouble() * 2 - 1)*variation;
			float devMag2 = 1.0f + ((float)rand.NextDouble() * 2 - 1)*variation;
			float devMag3 = 1.0f + ((float)rand.NextDouble() * 2 - 1)*variation;
			res.X = vec.X * devMag;
			res.Z = vec.Z * devMag2;
			res.Y = vec.Y * devMag3;
			return res;
		}
		//this method adds variation to sparks new position.
		public Vector3 CalcSparkVariationAdd(float variation, Random rand)
		{			
			float devMag = ((float)rand.NextDouble() * 2 - 1)*variation;
			float devMag2 = ((float)rand.NextDouble() * 2 - 1)*variation;
			float devMag3 = ((float)rand.NextDouble() * 2 - 1)*variation;
			return new Vector3(devMag, devMag2, devMag3);
		}
		/// <summary>
		/// Returns successive velocities for a streak of sparks. numInLine counts down, and when it
		/// reaches 0 a new line length, direction and color are chosen. Because the magnitude
		/// factor is (numInLine + 185) * 0.006, it shrinks along the line: 35 gives 1.32, and 1
		/// gives 1.116.
		/// </summary>
		public Vector3 CalcSparkSpeedLines(float variation, float lineLength, Random rand)
		{
			numInLine--;
			if(numInLine <= 0)
			{
				// Random.Next excludes its upper bound, so a lineLength of 40 gives 28 to 51
				// sparks per line.
				numInLine = rand.Next((int)(lineLength*0.7f),(int)(lineLength*1.3f));
				lineDir = CalcSparkVariationAdd(variation, rand);
				//determine color
				float rnd = (float)rand.NextDouble();
				// The thresholds give each new line a 40%, 40% or 20% chance of getting one of the
				// three colors.
				if(rnd < 0.4f)
					railingSparkColor = new ColorValue(255, 160, 10,  80);
				else if(rnd < 0.8f)
					railingSparkColor = new ColorValue(200, 10, 5, 80);
				else
					railingSparkColor = new ColorValue(100, 10, 10, 80);
			}
			
			Vector3 res = lineDir*(float)((float)numInLine+185)*0.006f;
			return res;
		}
		/// <summary>
		/// Same as the overload above, but the line length is fixed to 30 to 39 sparks.
		/// </summary>
		public Vector3 CalcSparkSpeedLines(float variation, Random rand)
		{
			numInLine--;
			if(numInLine <= 0)
			{
				numInLine = rand.Next(10) + 30;;
				lineDir = CalcSparkVariationAdd(variation, rand);
				//color
				float rnd = (float)rand.NextDouble();
				if(rnd < 0.4f)
					railingSparkColor = new ColorValue(255, 160, 10,  80);
				else if(rnd < 0.8f)
					railingSparkColor = new ColorValue(200, 10, 5, 80);
				else
					railingSparkColor = new ColorValue(100, 10, 10, 80);
			}
			
			Vector3 res = lineDir*(float)((float)numInLine+185)*0.006f;
			return res;
		}
		/// <summary>
		/// The result is spread evenly over lifetime0 ± lifetimeVariation / 2. For ball sparks that
		/// is exactly 0.5 s, since the variation is 0.
		/// </summary>
		public float CalcLifetime(Random rand)
		{
			float res = lifetime0 + ((float)rand.NextDouble()-0.5f) * lifetimeVariation;
			return res;
		}
		public void SetBallSparkLifeTime()
		{
			//not for particles becuase they are reset each frame.
		}
		/// <summary>
		/// The size is spread evenly over size0 ± sizeVariation / 2, using the same scheme as
		/// CalcLifetime.
		/// </summary>
		public float CalcSize(Random rand)
		{
			return (size0 + ((float)rand.NextDouble()-0.5f) * sizeVariation);
		}
		/// <summary>
		/// Rebuilds isAlive and numParticles by checking every slot's age against its lifetime on
		/// the level-play clock. The check should only be used with sparks added by the level-play
		/// AddSpark overloads.
		/// </summary>
		public void CheckIsAlive(Counter counter)
		{
			//using timesecslevelplay to not account for level start up delay by player.
			numParticles=0;
			for(int i=0;i<maxNumParticles;i++)
			{
				// An age exactly equal to the lifetime still counts as alive. For example, born at
				// 2.0 with lifetime 0.5, the spark is alive at 2.5 and dead at 2.51.
				if(counter.timeSecsLevelPlay - birthTime[i] > lifeTime[i])
				{
					isAlive[i] = false;
				}
				else
				{
					numParticles++;
					isAlive[i] = true;
				}
			}
		}
		/// <summary>
		/// Same as CheckIsAlive, but on counter.timeSecs, to pair with AddSparkNormalTime and
		/// UpdateEffectNormalTime.
		/// </summary>
		public void CheckIsAliveNormalTime(Counter counter)
		{
			numParticles=0;
			for(int i=0;i<maxNumParticles;i++)
			{
				if(counter.timeSecs - birthTime[i] > lifeTime[i])
				{
					isAlive[i] = false;
				}
				else
				{
					numParticles++;
					isAlive[i] = true;
				}
			}
		}
		/// <summary>
		/// Setting birthTime to -1 and lifeTime to 0 makes every slot read as expired in the next
		/// CheckIsAlive for any clock value of 0 or more. Resetting particlePointer restarts
		/// emission from the beginning of the ring.
		/// </summary>
		public void KillAll()
		{
			numParticles=0;
			particlePointer=0;
			for(int i=0;i<maxNumParticles;i++)
			{
				isAlive[i] = false;
				birthTime[i] = -1;
				lifeTime[i] = 0;
			}
		}
		/// <summary>
		/// The pointer advances before writing, so after construction or KillAll the first spark
		/// lands in slot 1 and slot 0 is only reused after a wrap. Once all slots are used, each
		/// new spark overwrites the oldest one, whether it is alive or not.
		/// </summary>
		public void AddSpark(Vector3 pos, Vector3 v, ColorValue colv, Random rand, Counter counter)
		{
			particlePointer++;
			if(particlePointer >= maxNumParticles)
				particlePointer = 0;
			isAlive[particlePointer] = true;
			pos0[particlePointer] = pos;
			v0[particlePointer] = v;
			size[particlePointer] = CalcSize(rand);
			// The birth time uses the level-play clock, which must match the clock used by
			// CheckIsAlive and UpdateEffect.
			birthTime[particlePointer] = counter.timeSecsLevelPlay;
			lifeTime[particlePointer] = CalcLifetime(rand);
			color[particlePointer] = colv;
		}
		/// <summary>
		/// This is identical to AddSpark except that the birth time comes from counter.timeSecs.
		/// </summary>
		public void AddSparkNormalTime(Vector3 pos, Vector3 v, ColorValue colv, Random rand, Counter counter)
		{
			particlePointer++;
			if(particlePointer >= maxNumParticles)
				particlePointer = 0;
			isAlive[particlePointer] = true;
			pos0[particlePointer] = pos;
			v0[particlePointer] = v;
			size[particlePointer] = CalcSize(rand);
			birthTime[particlePointer] = counter.timeSecs;
			lifeTime[particlePointer] = CalcLifetime(rand);
			color[particlePointer] = colv;
		}
		/// <summary>
		/// This overload takes an explicit size instead of drawing one from size0 and
		/// sizeVariation.
		/// </summary>
		public void AddSpark(Vector3 pos, Vector3 v, ColorValue colv, float size, Random rand, Counter counter)
		{
			particlePointer++;
			if(particlePointer >= maxNumParticles)
				particlePointer = 0;
			isAlive[particlePointer] = true;
			pos0[particlePointer] = pos;
			v0[particlePointer] = v;
			this.size[particlePointer] = size;
			birthTime[particlePointer] = counter.timeSecsLevelPlay;
			lifeTime[particlePointer] = CalcLifetime(rand);
			color[particlePointer] = colv;
		}
		/// <summary>
		/// Acts on particlePointer, which is the last spark added, so it only makes sense
		/// immediately after an AddSpark call. SetLifetime below works the same way.
		/// </summary>
		public void SetSize(float sizeSet)
		{
			size[particlePointer] = sizeSet;
		}
		/// <summary>
		/// Same as UpdateEffect, plus fog color, start and range from the light. Any exception
		/// thrown while setting a parameter is swallowed, and the parameters after it are skipped.
		/// </summary>
		public void UpdateEffectVer2(Camera camera, LightProperties light, Counter counter)
		{
			try
			{
				//setup  parameters for shader
				effect.SetValue("viewProj", camera.viewProj);
				effect.SetValue("tex0", texture);
				effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
				effect.SetValue("accel", FMath.Vector3To4Pos(acceleration));
				//drift effects
				effect.SetValue("timeSecs", counter.timeSecsLevelPlay);
				effect.SetValue("viewportHeight", GameSetup.windowSizeY);
				effect.SetValue("fogColor",	light.fogColor);
				effect.SetValue("fogStart",	light.fogStart);
				effect.SetValue("fogRange",	light.fogRange);
			}
			catch(Exception)
			{}
		}
		
		/// <summary>
		/// Passes the per-frame values to the effect. If the effect rejects a parameter, the
		/// exception is ignored and the remaining values are not set for that frame.
		/// </summary>
		public override void UpdateEffect(Camera camera, LightProperties light, Counter counter)
		{
			try
			{
				//setup  parameters for shader
				effect.SetValue("viewProj", camera.viewProj);
				effect.SetValue("tex0", texture);
				effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
				effect.SetValue("accel", FMath.Vector3To4Pos(acceleration));
				//drift effects
				effect.SetValue("timeSecs", counter.timeSecsLevelPlay);
				effect.SetValue("viewportHeight", GameSetup.windowSizeY);
			}
			catch(Exception)
			{}
		}	
		public void UpdateEffectNormalTime(Camera camera, LightProperties light, Counter counter)
		{
			try
			{
				//setup  parameters for shader
				effect.SetValue("viewProj", camera.viewProj);
				effect.SetValue("tex0", texture);
				effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
				effect.SetValue("accel", FMath.Vector3To4Pos(acceleration));
				//drift effects
				effect.SetValue("timeSecs", counter.timeSecs);
				effect.SetValue("viewportHeight", GameSetup.windowSizeY);
			}
			catch(Exception)
			{}
		}	
		/// <summary>
		/// Only sets the water height. It is meant to be used in addition to one of the main
		/// UpdateEffect calls.
		/// </summary>
		public void UpdateEffectBubblesXtr()
		{
			try
			{
				//for drift effects.
				effect.SetValue("waterHeight", GameSetup.waterHeight);
			}
			catch(Exception)
			{}
		}
		
		/// <summary>
		/// Creates the buffer only if none exists or the current one has been disposed. It holds
		/// one point vertex per slot, and the vertex declaration is created once and kept.
		/// </summary>
		public void CreateVertexBuffer(Device device)
		{
			if(vertexBuffer != null)
				if(!vertexBuffer.Disposed) { return; }
			if(vertexDeclaration == null)
			{
 				vertexDeclaration = new VertexDeclaration(device, elements);
			}
			vertexBuffer = new VertexBuffer(vertexType,maxNumParticles,device,
							Usage.Dynamic | Usage.WriteOnly | Usage.Points,
							vertexFormat,Pool.Default);
			CommonTasks.AddVB(vertexBuffer);
		}
		/// <summary>
		/// Packs the live slots into the front of the vertex buffer and recounts numParticles, so
		/// CheckIsAlive must run first for the count to exclude expired sparks. If an
		/// OutOfMemoryException occurs, it forces a garbage collection instead of filling the
		/// buffer.
		/// </summary>
		public void FillVertexBuffer()
		{
			try
			{
				UserVertexFormats.ParticleVertex2[] verts = (UserVertexFormats.ParticleVertex2[])vertexBuffer.Lock(0, Microsoft.DirectX.Direct3D.LockFlags.None);
				numParticles = 0;
				for(int i=0;i<maxNumParticles;i++)
				{
					if(isAlive[i])
					{
		 				// numParticles is never larger than i, so a live slot is never packed past
		 				// the buffer's maxNumParticles vertices.
		 				verts[numParticles].initialPositionLocal = pos0[i];
						verts[numParticles].initialVelocity = v0[i];
						verts[numParticles].lifeTime = lifeTime[i];
						verts[numParticles].creationTime = birthTime[i];
						verts[numParticles].particleSize = size[i];
						verts[numParticles].color = color[i].ToArgb();

						numParticles++;
					}
				}
				vertexCount = numParticles;
				triangleCount = numParticles;
				vertexBuffer.Unlock();
			}
			catch(OutOfMemoryException)
			{
				System.GC.Collect();
			}
		}
		/// <summary>
		/// Computes each live spark's current position on the CPU under constant acceleration, then
		/// pulls it toward the ball in proportion to how much of its life has passed. For example,
		/// 0.25 s into a 0.5 s life, amm is 0.5 and the vertex sits halfway between the flight
		/// position and the ball.
		/// </summary>
		public void FillPickupSparksVertexBuffer(RollinBall ball, Counter counter)
		{
			UserVertexFormats.ParticleVertex2[] verts = (UserVertexFormats.ParticleVertex2[])vertexBuffer.Lock(0, Microsoft.DirectX.Direct3D.LockFlags.None);
			numParticles = 0;
			for(int i=0;i<maxNumParticles;i++)
			{
				if(isAlive[i])
				{
					float timeAlive = counter.timeSecsLevelPlay - birthTime[i];
	 				Vector3 pos = pos0[i] + v0[i]*timeAlive + acceleration*FMath.Sq(timeAlive)*0.5f;
					float amm = timeAlive/lifeTime[i];
					//linear approximation of path to interpolate wrt time
					verts[numParticles].initialPositionLocal = pos*(1-amm) + ball.move.position*amm;//interperlate the spark to the ball position
					verts[numParticles].initialVelocity = v0[i];
					verts[numParticles].lifeTime = lifeTime[i];
					verts[numParticles].creationTime = birthTime[i];
					verts[numParticles].particleSize = size[i];
					verts[numParticles].color = color[i].ToArgb();

					numParticles++;
				}
			}
			vertexCount = numParticles;
			triangleCount = numParticles;
			vertexBuffer.Unlock();
		}
		/// <summary>
		/// Draws nothing when the count is zero. Otherwise it draws one point per packed vertex in
		/// every pass of the effect, clamping the count to the buffer capacity.
		/// </summary>
		public void DrawParticles(Device device, Counter counter)
		{
			if(numParticles == 0)
				return;
			if(numParticles > maxNumParticles)
				numParticles = maxNumParticles;
			device.VertexDeclaration = vertexDeclaration;
			int numPasses = effect.Begin(FX.None);
			for (int i=0; i<numPasses; i++)
			{
				effect.BeginPass(i);
				device.SetStreamSource(0, vertexBuffer, 0);
				device.DrawPrimitives(PrimitiveType.PointList, 0, numParticles);
				effect.EndPass();
			}
			effect.End();
		}
		public void DrawPrimitives(Device dev, Counter counter)
		{
			DrawParticles(dev, counter);
		}
		public void SetLifetime(float p)
		{
			lifeTime[particlePointer] = p;
		}
		/// <summary>
		/// Pickup sparks get lifetimes from 0.255 to 0.745 s and are meant to be filled with
		/// FillPickupSparksVertexBuffer, which pulls them toward the ball.
		/// </summary>
		public void SetAsPickupSparks()
		{
			effectFilename = "sparkspickuptech.fx";
			textureFilename = "particles/reactorparticle.png";
			lifetime0 = 0.5f;
			lifetimeVariation = 0.49f;
			size0 = 0.3f;
			sizeVariation = 0.0f;
			acceleration = new Vector3(0, 0, 0);
		}
	}
}

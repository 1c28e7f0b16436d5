/*
 * Draws a field of drifting particles as a Direct3D point list, in one of four styles chosen by
 * snowType. Each style has its own effect and texture, and the Set methods assign motion
 * parameters for it and rewrite the vertex buffer. The buffer holds only each particle's start
 * position, velocity, lifetime, creation time and size, and it is written only when refilled;
 * per-frame change reaches the GPU only through effect parameters such as timeSecs. The order the
 * code needs is the constructor, CreateVertexBuffer, CreateEffect and LoadTexture, then a Set
 * method or FillVertexBuffer, then UpdateEffect followed by DrawParticles each frame.
 */
namespace RollinCoaster
{
	using System;
	using System.Threading;
	using System.Windows.Forms;
	using Microsoft.DirectX.Direct3D;
	using Microsoft.DirectX;
	
	
	
	public class SnowingParticles
	{
		/// <summary>
		/// Selects which effect and texture UpdateEffect and DrawParticles use; each Set method
		/// assigns it together with matching motion parameters.
		/// </summary>
		public enum SnowType
		{
			Flash,
			Ash,
			Lava,
			Terfa
		};

		public int numParticles;
		/// <summary>
		/// Each particle's velocity is initialVelocity plus initialVelocityVariation times a
		/// uniform value in [-1, 1) per axis; acceleration goes to the effect as accel, and only
		/// its Y part feeds CalcLifetime.
		/// </summary>
		public Vector3 initialVelocity;
		public Vector3 initialVelocityVariation;
		public Vector3 acceleration;
		public float size;
		public float sizeVariation;
		/// <summary>
		/// Half-width of the square that particles spawn over in x and z, also passed to the effect
		/// as viewRange; heightRange is the spawn height and is passed under its own name.
		/// </summary>
		public float snowRange;
		public float heightRange;
		// Snow type that shall be displayed.
		public SnowType snowType = SnowType.Flash;
		
		// Effects.
		public Effect effectFlash; 
		public Effect effectAsh;
		public Effect effectLava;
		public Effect effectTerfa;
		
		// Textures.
		public Texture textureFlash;
		public Texture textureAsh;
		public Texture textureLava;
		public Texture textureTerfa;
		
		// Vertex Format etc.
		public System.Type vertexFormatStructureType;
		public VertexFormats vertexFormat;
		public VertexElement[] elements;
		public VertexDeclaration vertexDeclaration;
		public VertexBuffer vertexBuffer;
		
		/// <summary>
		/// Constructor.
		/// </summary>
		public SnowingParticles()
		{
			// Read once here, and it sets the capacity of the buffer CreateVertexBuffer allocates;
			// a larger value later, without a new buffer, would index past the locked array in
			// FillVertexBuffer.
			numParticles = GameSetup.numberOfSnowingParticles;
			
			initialVelocity = new Vector3(0, 2, 0);
			initialVelocityVariation = new Vector3(3, 3, 3);
			acceleration = new Vector3(0, 0.1f, 0);
			size = 3.0f;
			// The variation scales with size, so with these defaults a particle ends up between
			// 2.1 and 3.9.
			sizeVariation = size * 0.3f;
			snowRange = 200;
			heightRange = 100;
			
			effectAsh = null;
			effectFlash = null;
			effectLava = null;
			textureAsh = null;
			textureFlash = null;
			textureLava = null;
			
			// The struct type, FVF flags and element list must describe the same layout, because
			// the buffer is built from the first two and the declaration from the third.
			vertexFormatStructureType = typeof(UserVertexFormats.ParticleVertex);
			vertexFormat = UserVertexFormats.ParticleVertex.FVF;
			elements = UserVertexFormats.ParticleVertex.elements;
			
			vertexBuffer = null;
		}

		/// <summary>
		/// Calculates the lifetime of the particle from initial velocity and height. 
		/// </summary>
		/// <returns>The lifetime of the particle.</returns>
		public float CalcLifetime(float fallVelocity)
		{
			// Calculate lifetime only for free fall.
			float acc = acceleration.Y;
			// The motion counts as unaccelerated when acceleration.Y is tiny relative to the
			// vertical speed; then the lifetime is the time to cover twice heightRange, e.g.
			// heightRange 100 and speed 2 give 100 seconds. Any larger ratio, such as Terfa's -1
			// against about -30, returns the fixed 10 seconds, and so does a speed of zero, whose
			// ratio becomes NaN or infinity and fails the test.
			if( Math.Abs(acc / fallVelocity) < 0.001f )
			{
				float t = 2 * heightRange / fallVelocity;
				// Abs keeps the result positive for rising and falling particles alike; speeds
				// near zero give long lifetimes, for instance 0.5 gives 400 seconds.
				return Math.Abs(t);
			}
			return 10.0f;
		}

		/// <summary>
		/// Creates a VertexBuffer for the snow particles.
		/// </summary>
		/// <param name="device">The device to use.</param>
		public void CreateVertexBuffer(Device device)
		{
			// The declaration is built once and kept, even when the buffer itself is recreated.
			if(vertexDeclaration == null)
			{
				vertexDeclaration = new VertexDeclaration(device, elements);
			}
			
			// Only a missing or disposed buffer is replaced, so repeated calls do nothing while
			// the buffer is alive.
			if(vertexBuffer != null)
				if(!vertexBuffer.Disposed)
					return;
			
			// Room for exactly numParticles points; Dynamic with WriteOnly suits a buffer that is
			// only written from the CPU.
			vertexBuffer = new VertexBuffer(vertexFormatStructureType,
				numParticles, 
				device, 
				Usage.Dynamic | Usage.WriteOnly | Usage.Points,
				vertexFormat, 
				Pool.Default);

			CommonTasks.AddVB(vertexBuffer);
		}

		/// <summary>
		/// Fill the VertexBuffer with Vertex data.
		/// </summary>
		public void FillVertexBuffer()
		{
			// A new Random is seeded from the clock on each call, so every refill gives a
			// different layout.
			Random random = new Random();

			// Lock(0, 0) maps the whole buffer as a ParticleVertex array, so CreateVertexBuffer
			// must have run first, and the Unlock below must follow before drawing.
			UserVertexFormats.ParticleVertex[] vertices = 
				(UserVertexFormats.ParticleVertex[])vertexBuffer.Lock(0, 0);

			Vector3 velo = new Vector3();

			float x, z, y;

			for(int i=0; i<numParticles; i++)
			{
				// Spreads x and z uniformly over [-snowRange, snowRange); with snowRange 200 a
				// random 0.25 gives 400 * 0.25 - 200 = -100. Every particle starts at y =
				// heightRange.
				x = 2.0f * snowRange * (float)random.NextDouble() - snowRange;
				z = 2.0f * snowRange * (float)random.NextDouble() - snowRange;
				y = heightRange;
				
				vertices[i].initialPositionLocal = new Vector3(x, y, z);

				// With the constructor defaults, Y falls in [-1, 5).
				velo.X = initialVelocity.X + initialVelocityVariation.X * ((float)random.NextDouble() * 2.0f - 1.0f);
				velo.Y = initialVelocity.Y + initialVelocityVariation.Y * ((float)random.NextDouble() * 2.0f - 1.0f);
				velo.Z = initialVelocity.Z + initialVelocityVariation.Z * ((float)random.NextDouble() * 2.0f - 1.0f);
				
				vertices[i].initialVelocity = new Vector3(velo.X, velo.Y, velo.Z);
				
				// Lifetime depends on the chosen vertical speed, so acceleration and velocity must
				// be set before this loop.
				vertices[i].lifeTime = CalcLifetime(velo.Y);
				
				// A random creation time within the first lifetime spreads the particles' start
				// times instead of starting them together.
				vertices[i].creationTime = vertices[i].lifeTime * (float)random.NextDouble();
				
				vertices[i].particleSize = size + sizeVariation * ((float)random.NextDouble() * 2.0f - 1.0f);
			}

			vertexBuffer.Unlock();
		}

		
		/// <summary>
		/// Loads and fills the effect into the effect members. 
		/// </summary>
		/// <param name="device">The device to use.</param>
		public void CreateEffect(Device device)
		{
			// All four effects are loaded at once, so switching style needs no reload.
			effectFlash = CommonTasks.CreateEffect(device, "snowflashtech.fx");
			effectAsh = CommonTasks.CreateEffect(device, "snowashtech.fx");
			effectLava = CommonTasks.CreateEffect(device, "snowlavatech.fx");
			effectTerfa = CommonTasks.CreateEffect(device, "snowterfatech.fx");
		}
		
		/// <summary>
		/// Loads the textures into the texture members. 
		/// </summary>
		/// <param name="device">The device to use.</param>
		public void LoadTexture(Device device)
		{
			// Lava and Terfa load the same image file.
			this.textureFlash = CommonTasks.LoadTexture(device, @"particles/lagunaparticle.png");
			this.textureAsh = CommonTasks.LoadTexture(device, @"particles/ashparticle.png");
			this.textureLava = CommonTasks.LoadTexture(device, @"particles/snowinglavaparticle.png");
			this.textureTerfa = CommonTasks.LoadTexture(device, @"particles/snowinglavaparticle.png");
		}

		/// <summary>
		/// Like every Set method, this refills the buffer and so needs CreateVertexBuffer first.
		/// Speeds near -30 with acceleration.Y -1 give every Terfa particle CalcLifetime's fixed 10
		/// seconds.
		/// </summary>
		public void SetTerfa()
		{
			this.snowType = SnowType.Terfa;

			this.initialVelocity = new Vector3(0, -30, 0);
			this.initialVelocityVariation = new Vector3(1, 2, 1);
			this.acceleration = new Vector3(0, -1, 0);
			
			this.heightRange = 200;
			this.snowRange = 200;

			this.size = 2;
			this.sizeVariation = this.size * 0.7f;
			this.FillVertexBuffer();
		}
		
		/// <summary>
		/// Zero acceleration makes lifetimes 2 * 100 / |velocity.Y|, while snowRange 300 spreads
		/// the small particles over a 600-unit square.
		/// </summary>
		public void SetLava()
		{
			this.snowType = SnowType.Lava;

			this.initialVelocity = new Vector3(0, 2, 0);
			this.initialVelocityVariation = new Vector3(3, 3, 3);
			this.acceleration = new Vector3(0, 0, 0);
			
			this.heightRange = 100;
			this.snowRange = 300;

			this.size = 1;
			this.sizeVariation = this.size * 0.3f;
			this.FillVertexBuffer();
		}

		/// <summary>
		/// A vertical speed between -6 and -4 with zero acceleration gives lifetimes of roughly 25
		/// to 37.5 seconds.
		/// </summary>
		public void SetAsh()
		{
			this.snowType = SnowType.Ash;

			this.acceleration = new Vector3(0, 0, 0);

			// Makes swiriling only.
			this.initialVelocity = new Vector3(0, -5, 0);
			this.initialVelocityVariation = new Vector3(1, 1, 1);
			
			this.heightRange = 75;
			this.snowRange = 150;

			this.size = 3;
			this.sizeVariation = this.size * 0.3f;
			this.FillVertexBuffer();
		}
		
		/// <summary>
		/// Zero mean velocity with variation 5 lets vertical speeds land near zero, which makes
		/// some lifetimes very long, e.g. 0.1 gives 2000 seconds.
		/// </summary>
		public void SetFlash()
		{
			this.snowType = SnowType.Flash;

			this.initialVelocity = new Vector3(0, 0, 0);
			this.initialVelocityVariation = new Vector3(5, 5, 5);
			this.acceleration = new Vector3(0.0f, 0, 0);
			
			this.snowRange = 200;
			this.heightRange = 100;

			this.size = 3;
			this.sizeVariation = this.size * 0.3f;
			this.FillVertexBuffer();
		}
		
		/// <summary>
		/// Updates the effect.
		/// </summary>
		/// <param name="camera">The corresponding camera.</param>
		/// <param name="light">The light object.</param>
		public void UpdateEffect(Camera camera,
			LightProperties light, Counter counter)
		{
			// Only the effect of the current snowType gets parameters; an exception from any
			// SetValue is caught and dropped, skipping the remaining calls in that branch for this
			// frame.
			try
			{
				if(snowType == SnowType.Flash)
				{
					effectFlash.SetValue("viewProj", camera.viewProj);
					effectFlash.SetValue("tex0", textureFlash);
					effectFlash.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
					effectFlash.SetValue("accel", FMath.Vector3To4Pos(this.acceleration));
					effectFlash.SetValue("timeSecs", counter.timeSecsLevelPlay);
					effectFlash.SetValue("viewportHeight", GameSetup.windowSizeY);
					effectFlash.SetValue("viewRange", this.snowRange);
					effectFlash.SetValue("heightRange", this.heightRange);
					// Only Flash takes its colour from the light object; Lava and Terfa use white
					// and Ash sets no colorMod.
					effectFlash.SetValue("colorMod", light.flashParticleColor);
				}
				else if(snowType == SnowType.Ash)
				{
					effectAsh.SetValue("viewProj", camera.viewProj);
					effectAsh.SetValue("tex0", textureAsh);
					effectAsh.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
					effectAsh.SetValue("accel", FMath.Vector3To4Pos(this.acceleration));
					effectAsh.SetValue("timeSecs", counter.timeSecsLevelPlay);
					effectAsh.SetValue("viewportHeight", GameSetup.windowSizeY);
					effectAsh.SetValue("viewRange", this.snowRange);
					effectAsh.SetValue("heightRange", this.heightRange);
				}
				else if(snowType == SnowType.Lava)
				{
					effectLava.SetValue("viewProj", camera.viewProj);
					effectLava.SetValue("tex0", textureLava);
					effectLava.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
					effectLava.SetValue("accel", FMath.Vector3To4Pos(this.acceleration));
					effectLava.SetValue("timeSecs", counter.timeSecsLevelPlay);
					effectLava.SetValue("viewportHeight", GameSetup.windowSizeY);
					effectLava.SetValue("viewRange", this.snowRange);
					effectLava.SetValue("heightRange", this.heightRange);
					effectLava.SetValue("colorMod", new ColorValue(1, 1, 1, 1));
				}
				else if(snowType == SnowType.Terfa)
				{
					effectTerfa.SetValue("viewProj", camera.viewProj);
					effectTerfa.SetValue("tex0", textureLava);
					effectTerfa.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
					effectTerfa.SetValue("accel", FMath.Vector3To4Pos(this.acceleration));
					effectTerfa.SetValue("timeSecs", counter.timeSecsLevelPlay);
					effectTerfa.SetValue("viewportHeight", GameSetup.windowSizeY);
					effectTerfa.SetValue("viewRange", this.snowRange);
					effectTerfa.SetValue("heightRange", this.heightRange);
					effectTerfa.SetValue("colorMod", new ColorValue(1, 1, 1, 1));
				}
			}
			catch(Exception)
			{
			}
		}
		
		public void DrawParticles(Device device)
		{
			device.VertexDeclaration = vertexDeclaration;
			// A count of zero or less draws nothing and skips Begin and End.
			if(numParticles<=0)
				return;

			// Begin returns the technique's pass count; the default of 1 is kept only if snowType
			// matches none of the four styles.
			int passes = 1;
			if(snowType == SnowType.Flash)
				passes = effectFlash.Begin(0);
			else if(snowType == SnowType.Ash)
				passes = effectAsh.Begin(0);
			else if(snowType == SnowType.Lava)
				passes = effectLava.Begin(0);
			else if(snowType == SnowType.Terfa)
				passes = effectTerfa.Begin(0);

			// Each pass must sit between BeginPass and EndPass and all passes between Begin and
			// End; every step picks the effect by the same snowType test, so snowType must not
			// change during this call.
			for(int n = 0; n < passes; n++)
			{
				if(snowType == SnowType.Flash)
					effectFlash.BeginPass(n);
				else if(snowType == SnowType.Ash)
					effectAsh.BeginPass(n);
				else if(snowType == SnowType.Lava)
					effectLava.BeginPass(n);
				else if(snowType == SnowType.Terfa)
					effectTerfa.BeginPass(n);

				// The stream is bound again in every pass, and the whole buffer is drawn as
				// numParticles points.
				device.SetStreamSource(0, vertexBuffer, 0);
				device.DrawPrimitives(PrimitiveType.PointList, 0, numParticles);

				if(snowType == SnowType.Flash)
					effectFlash.EndPass();
				else if(snowType == SnowType.Ash)
					effectAsh.EndPass();
				else if(snowType == SnowType.Lava)
					effectLava.EndPass();
				else if(snowType == SnowType.Terfa)
					effectTerfa.EndPass();
			}

			if(snowType == SnowType.Flash)
				effectFlash.End();
			else if(snowType == SnowType.Ash)
				effectAsh.End();
			else if(snowType == SnowType.Lava)
				effectLava.End();
			else if(snowType == SnowType.Terfa)
				effectTerfa.End();
		}

	} // class
}

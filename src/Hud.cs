/*
 * Three HUD pieces built on GenericSceneObject and Gauge: a fading quad whose color and alpha are
 * pushed into a blanking effect, a balance display whose rotation is integrated as a damped
 * pendulum from the mass of four element weights, and textured buttons with an optional text
 * label. BlankScreen alpha is advanced by calling UpdateBlanking each frame after one of the Start
 * methods. ElementalBalance needs InitMovement before UpdatePendulum or Render, because those read
 * weightSize and massDist. Every ButtonImg registers itself in a static array, which the two
 * device scripts walk to rebuild and refill buffers, textures and effects.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster 
{ 
	/// <summary>
	/// Quad spanning -1 to 1 in x and y, drawn with blankscreentech.fx using the color and alpha
	/// set in UpdateEffect.
	/// </summary>
	public class BlankScreen : GenericSceneObject
	{
		public Vector3[] vertPos;
		public short[] indices;

		/// <summary>
		/// Static and reset to black by every constructor; the Start overloads without a color use
		/// it.
		/// </summary>
		public static ColorValue blankBaseColor;
		public ColorValue blankColor;
		/// <summary>
		/// Kept in 0..1 by UpdateBlanking; PermanentBlank writes it directly without clamping.
		/// </summary>
		public float blankingAlpha;
		public float timeToBlank;
		public bool isBlanking;
		public bool isPermanent;
		/// <summary>
		/// Taken from counter.timeSecsTrue; UpdateBlanking measures elapsed time against it.
		/// </summary>
		public float blankStartTime;
		public bool isUnblanking;

		public BlankScreen()
		{
			timeToBlank = 1.0f;
			isBlanking  = false;
			isUnblanking = false;
			blankingAlpha = 1.0f;

			effectFilename = "blankscreentech.fx";
			
			vertexType          = typeof(UserVertexFormats.Position);
			vertexFormat        = UserVertexFormats.Position.FVF;
			elements            = UserVertexFormats.Position.elements;
			vertexSizePerVertex = UserVertexFormats.Position.sizePerVert;
			
			vertexCount   = 4;
			indicesCount  = 6;
			triangleCount = 2;


			blankBaseColor  = new ColorValue(0.0f, 0.0f, 0.0f);
			blankColor  = new ColorValue(0.0f, 0.0f, 0.0f);

			isVisible = true;

			vertPos = new Vector3[4];
			
			vertPos[0] = new Vector3(-1f, -1, 0);
			vertPos[1] = new Vector3(-1f,  1, 0);
			vertPos[2] = new Vector3( 1f,  1, 0);
			vertPos[3] = new Vector3( 1f, -1, 0);

			indices  = new short[6];
			int index = 0;

			// Triangles 0-1-2 and 0-2-3 share the diagonal from corner 0 to corner 2 and together
			// cover the quad.
			indices[index++] = 0;
			indices[index++] = 1;
			indices[index++] = 2;

			indices[index++] = 0;
			indices[index++] = 2;
			indices[index++] = 3;
		}

		/// <summary>
		/// Fades alpha up from 0 to 1 over blankTime seconds, measured from now; nothing changes
		/// until UpdateBlanking is called.
		/// </summary>
		public void StartBlanking(Counter counter, float blankTime, ColorValue color)
		{
			this.timeToBlank = blankTime;
			this.isPermanent = false;
			this.isBlanking = true;
			this.isUnblanking = false;
			this.blankStartTime = counter.timeSecsTrue;

			this.blankColor = color;
		}

		/// <summary>
		/// Sets the final alpha at once; blankStartTime and timeToBlank keep their previous values.
		/// </summary>
		public void PermanentBlank(ColorValue color, float alpha)
		{
			this.isBlanking = true;
			this.isUnblanking = false;
			this.isPermanent = true;
			this.blankColor = color;
			this.blankingAlpha = alpha;
		}

		/// <summary>
		/// Clears all flags so UpdateBlanking returns at once; blankingAlpha keeps its last value.
		/// </summary>
		public void UnBlank()
		{
			this.isBlanking = false;
			this.isUnblanking = false;
			this.isPermanent  = false;
		}

		public void StartBlanking(Counter counter, float blankTime)
		{
			this.StartBlanking(counter, blankTime, BlankScreen.blankBaseColor);
		}

		/// <summary>
		/// isBlanking must also be true here, or UpdateBlanking would return before applying the
		/// reversed fade from 1 to 0.
		/// </summary>
		public void StartUnblanking(Counter counter, float blankTime, ColorValue color)
		{
			this.timeToBlank = blankTime;
			this.isPermanent = false;
			this.isBlanking = true;
			this.isUnblanking = true;
			this.blankStartTime = counter.timeSecsTrue;

			this.blankColor = color;
		}

		public void StartUnblanking(Counter counter, float blankTime)
		{
			this.StartUnblanking(counter, blankTime, BlankScreen.blankBaseColor);
		}

		/// <summary>
		/// Example: timeToBlank 2 and 0.5 s elapsed gives alpha 0.25 when blanking and 0.75 when
		/// unblanking.
		/// </summary>
		public void UpdateBlanking(Counter counter)
		{
			if (!this.isBlanking)
				return;

			float timeSet = counter.timeSecsTrue - this.blankStartTime;

			// The fade stops 0.1 s after timeToBlank, so as long as frames are shorter than that,
			// at least one frame writes the clamped end value (1 or 0). While
			// GameMenu.isExitGameUnderway is set it never stops and alpha stays clamped.
			if (timeSet > (this.timeToBlank+0.1f) & !GameMenu.isExitGameUnderway)
			{
				this.isBlanking   = false;
				this.isUnblanking = false;
			}
			else
			{
				if (this.isUnblanking)
				{
					this.blankingAlpha = 1.0f -  (timeSet / this.timeToBlank);
				}
				else
				{
					this.blankingAlpha = (timeSet / this.timeToBlank);
				}

				// Elapsed time can pass timeToBlank within the 0.1 s margin, so the ratio can
				// leave 0..1.
				if (blankingAlpha < 0.0f)
					this.blankingAlpha = 0.0f;

				if (blankingAlpha > 1.0f)
					this.blankingAlpha = 1.0f;
			}
		}

		/// <summary>
		/// Requires vertexBuffer and indexBuffer to exist already; unlike
		/// ButtonImg.FillVertexBuffer there is no null or disposed check. Lock(0, 0) locks the
		/// whole buffer.
		/// </summary>
		public void FillVertexBuffer()
		{
			UserVertexFormats.Position[] d3dv = (UserVertexFormats.Position[]) this.vertexBuffer.Lock(0, 0);
			
			for (int i = 0; i < vertPos.Length; i++)
			{
				d3dv[i].position = vertPos[i];
			}
			
			this.vertexBuffer.Unlock();
			
			GraphicsStream indexData = indexBuffer.Lock(0, 0, 0);
			for (int i = 0; i < indices.Length; i++)
			{
				indexData.Write(indices[i]); 
			}
			
			indexBuffer.Unlock();			
		}

		public override void UpdateEffect(
			Camera camera, 
			LightProperties light,
			Counter counter)
		{
			// A failing SetValue is ignored, and any parameter after it is left unchanged for the
			// frame.
			try
			{
				this.effect.SetValue("blankingColor", this.blankColor);
				this.effect.SetValue("blankingAlpha", this.blankingAlpha);			
			}
			catch (Exception)
			{
			}		
		}
		
		public void UnPermanent()
		{
			this.isPermanent = false;
		}
	}

	/// <summary>
	/// Scale gauge rotated by the pendulum angle ang, with four element weights riding around it.
	/// Each weight's size comes from its entry in the updates array and moves the centre of mass
	/// that drives the swing.
	/// </summary>
	public class ElementalBalance
	{
		public Gauge[] weights;
		public Gauge   scale;

		public float screenPosX;
		public float screenPosY;

		public float weightsDist;
		public float scalesSize;
		public float[] weightSize;

		public float massPosX;
		public float massPosY;
		public float massDist;
		public float massAng;

		public float totMass;

		/// <summary>
		/// Starting angle and velocity, written by InitMovement only.
		/// </summary>
		public float ang0;
		public float vel0;

		public float ang;
		public float vel;
		public float acc;

		/// <summary>
		/// Angle of each weight about the pivot: index 0 at PI, 1 at 0, 2 at 1.5 PI, 3 at 0.5 PI.
		/// Render adds PI/2 and the current ang.
		/// </summary>
		public float[] angOffsets;

		public ElementalBalance()
		{
			screenPosX = 0.2f;
			screenPosY = 0.2f;
			scalesSize = 0.3f;
			weightsDist = 0.15f;

			string[] texNames = {
									"fire.png", 
									"water.png", 
									"earth.png", 
									"wind.png", 
								};
			string[] NMNames = { 
									"fireNM.jpg", 
									"waterNM.jpg", 
									"earthNM.jpg", 
									"windNM.jpg" };


			this.weights = new Gauge[4];
			// Weights start at half the scale's size; Render later overrides their SizeY from
			// weightSize.
			for (int c = 0; c < 4; c++)
			{
				this.weights[c] = new Gauge(
					scalesSize*0.5f,
					"menu/"+texNames[c],
					"menu/"+NMNames[c]);
			}

			this.scale = new Gauge(
				scalesSize,
				"menu/scales.png",
				"menu/scalesNM.jpg");
		
			this.angOffsets = new float[4]{
				1.0f * FMath.PI,
				0 * FMath.PI,
				1.5f * FMath.PI,
				0.5f * FMath.PI  };
		}

		public void CreateGraphics(Device device)
		{	
			for (int c = 0; c < 4; c++)
			{
				this.weights[c].CreateGauge(device);
			}

			this.scale.CreateGauge(device);
		}
		
		/// <summary>
		/// Reads updates[0..3]. The 0.01 floor gives a total mass of 0.04 when all updates are
		/// zero. Example: updates {1,0,0,0} gives sizes 0.11, 0.01, 0.01, 0.01 and a total of 0.14.
		/// massPosX is (-0.0165 + 0.0015)/0.14, about -0.107; the y terms of weights 2 and 3
		/// cancel, so massPosY is 0.
		/// </summary>
		public void InitMovement(float[] updates)
		{
			this.totMass = 0;

			this.weightSize = new float[4];
			for (int c = 0; c < 4; c++)
			{
				this.weightSize[c] = updates[c] * 0.1f + 0.01f;
				this.totMass += this.weightSize[c];
			}

			// Restarts the swing at 0.2 PI with velocity 1; ReCalcWeights skips this, so the
			// motion continues.
			this.ang0 = FMath.PI * 0.2f;
			this.vel0 = 1.0f;

			this.ang = ang0;
			this.vel = vel0;

			this.massPosX = 0;
			this.massPosY = 0;

			for (int c = 0; c < 4; c++)
			{
				this.massPosX += weightSize[c] * this.weightsDist * FMath.Cos(this.angOffsets[c]);
				this.massPosY += weightSize[c] * this.weightsDist * FMath.Sin(this.angOffsets[c]);
			}

			this.massPosX /= this.totMass;
			this.massPosY /= this.totMass;

			this.massDist = FMath.Sqrt(FMath.Sq(this.massPosX) + FMath.Sq(this.massPosY));
			this.massAng = FMath.AtanFull(this.massPosX, this.massPosY);
		}

		/// <summary>
		/// Same mass computation as InitMovement but keeps ang and vel.
		/// </summary>
		public void ReCalcWeights(float[] updates)
		{
			this.totMass = 0;

			this.weightSize = new float[4];
			for (int c = 0; c < 4; c++)
			{
				this.weightSize[c] = updates[c] * 0.1f + 0.01f;
				this.totMass += this.weightSize[c];
			}

			this.massPosX = 0;
			this.massPosY = 0;

			for (int c = 0; c < 4; c++)
			{
				this.massPosX += weightSize[c] * this.weightsDist * FMath.Cos(this.angOffsets[c]);
				this.massPosY += weightSize[c] * this.weightsDist * FMath.Sin(this.angOffsets[c]);
			}

			this.massPosX /= this.totMass;
			this.massPosY /= this.totMass;

			this.massDist = FMath.Sqrt(FMath.Sq(this.massPosX) + FMath.Sq(this.massPosY));
			// Equal updates cancel in theory, but cos and sin of these offsets leave small float
			// remainders, so massDist is forced to exactly 0 and UpdatePendulum takes its balanced
			// branch.
			if (this.massDist < 0.0001f | (updates[0]==updates[1] & updates[0]==updates[2] & updates[0]==updates[3]))
				this.massDist = 0;
			this.massAng = FMath.AtanFull(this.massPosX, this.massPosY);
		}

		/// <summary>
		/// Semi-implicit Euler: vel is updated from acc before ang is moved by the new vel, each
		/// scaled by counter.dt.
		/// </summary>
		public void UpdatePendulum(Counter counter)
		{
			float g = 0.15f;

			// Guards the division by massDist; a balanced scale gets no restoring torque.
			if (this.massDist > 0.001f)
			{
				this.acc = -g / this.massDist * FMath.Sin(ang+this.massAng);
			}
			else
			{
				this.acc = 0.0f;
			}

			vel += acc * counter.dt;

			ang += vel * counter.dt;

			// Wraps ang into the range -2 PI to 2 PI so the angle does not grow without bound.
			while (ang > FMath.PI * 2.0f)
				ang -= FMath.PI * 2.0f;
			while (ang < -FMath.PI * 2.0f)
				ang += FMath.PI * 2.0f;
			
			
			if (this.massDist > 0.001f)
			{
				// Removes 10% of the velocity per second while there is an off-centre mass.
				vel -= vel * 0.1f * counter.dt;
			}

			// Snaps tiny speeds to 0. Sign(0) is 0, so once vel is 0 the balanced branch below
			// leaves it at rest.
			if (System.Math.Abs(this.vel) < 0.001f)
				this.vel = 0.0f;
			
			// With no mass offset, speed is pulled into the band 0.99..1.01 from either side, so a
			// moving balanced scale keeps turning at about 1 rad/s.
			if (this.massDist < 0.001f)
			{
				if (System.Math.Abs(this.vel) > 1.01f)
					this.vel -= System.Math.Abs(this.vel)*0.2f * counter.dt*System.Math.Sign(this.vel);
				if (System.Math.Abs(this.vel) < 0.99f)
					this.vel += 0.2f * counter.dt * System.Math.Sign(this.vel);
			}
		}
		
		/// <summary>
		/// alphaFac becomes the alpha of the white tint applied to every gauge drawn here.
		/// </summary>
		public void Render(Device device, Counter counter, LightProperties light, Camera camera, float alphaFac)
		{
			System.Drawing.Color color = CommonTasks.ColorFromRGBA(1.0f, 1.0f, 1.0f, alphaFac);

			// Translate by -0.5, rotate by ang, translate back: a rotation by ang about the point
			// (0.5, 0.5).
			Matrix mat = Matrix.Translation(new Vector3(-0.5f, -0.5f, 0)) * Matrix.RotationZ(this.ang) *Matrix.Translation(new Vector3(0.5f, 0.5f, 0)); 

			this.scale.SizeY = 0.4f;

			this.scale.RenderGauge(
				device, mat,
				screenPosX - this.scale.sizeX*0.5f, 
				screenPosY - this.scale.sizeY*0.5f, 
				color, 
				counter, camera, light);

			// Reassigned every frame with the same values the constructor uses.
			this.angOffsets = new float[4]{
											1.0f * FMath.PI,
											0 * FMath.PI,
											1.5f * FMath.PI,
											0.5f * FMath.PI  };
			
			
			for (int c = 0; c < 4; c++)
			{
				// Example: weightSize 0.11 gives a height of 0.0365.
				weights[c].SizeY = weightSize[c] * 0.15f + 0.02f;
				
				// dr1 and dr2 are the horizontal and vertical radii of the ellipse the weights
				// ride on, just outside 45% of the scale's size.
				float dr1 = scale.sizeX*0.45f + weights[c].sizeX*0.5f;
				float dr2 = scale.sizeY*0.45f + weights[c].sizeY*0.5f;

				
				float a = screenPosX + dr1 * FMath.Cos(this.angOffsets[c]+this.ang+FMath.PI*0.5f);
				float b = screenPosY + dr2 * FMath.Sin(this.angOffsets[c]+this.ang+FMath.PI*0.5f);

				mat = Matrix.Translation(new Vector3(-0.5f, -0.5f, 0)) * Matrix.RotationZ(this.ang) *Matrix.Translation(new Vector3(0.5f, 0.5f, 0)); 

				weights[c].RenderGauge(
					device, mat,
					a - weights[c].sizeX * 0.5f, 
					b - weights[c].sizeY * 0.5f, 
					color, 
					counter, camera, light);
			}
		}
	}


	/// <summary>
	/// Textured quad button with an optional TextObject label drawn on top. Each instance is added
	/// to allButtons by its constructor.
	/// </summary>
	public class ButtonImg : GenericSceneObject
	{
		public static float smallSize  = 0.04f;
		public static float largeSize  = 0.077f;
		public static float fixedSizeLarge  = largeSize;
		public static float fixedSizeSmall  = smallSize;

		public float textSizeAdjustment;

		public enum TextAlignX {left, center, right};
		public enum TextAlignY {top, center, bottom};
		public TextAlignX textAlignX;
		public TextAlignY textAlignY;

		public static float setupBoxSize = 0.037f;
		public static float areaSize = 0.35f;
		public static float raceEventSize = 0.2f;
		public static float miniSize = 0.09f;




		public static float[] sizeAdjust;

		/// <summary>
		/// Null until the first constructor runs, so the two device scripts need at least one
		/// button to exist. Grows by one per construction through a copied array; the shown code
		/// never removes entries.
		/// </summary>
		public static ButtonImg[] allButtons = null;
		public TextObject textObject;
		public int stringLength;
		public float offsetX, offsetY;
		public float aspect;
		public float sizeX, sizeY;
		public bool isAdjustWhenCurrent = true;

		public int height, width;

		public ColorValue color;

		public Vector3[] vertPos;
		public Vector2[] vertTex;
		public short[] indices;

		public Texture texAdd, texAddNM;


		/// <summary>
		/// Reads only the image header to get its aspect; the texture itself is loaded in
		/// CreateButton. Example: a 256x128 image (aspect 2) with sizeY 0.077 in a 1024x768 window
		/// gives sizeX = 0.077 * 2 / 1.333, about 0.1155.
		/// </summary>
		public ButtonImg(float sizeY, string textureFilename, string normalmapFilename, int stringLength)
		{
			if (ButtonImg.allButtons == null)
				ButtonImg.allButtons = new ButtonImg[0];
			
			ButtonImg[] hlpAr = new ButtonImg[ButtonImg.allButtons.Length+1];

			for (int c = 0; c < ButtonImg.allButtons.Length; c++)
			{
				hlpAr[c] = ButtonImg.allButtons[c];
			}

			hlpAr[ButtonImg.allButtons.Length] = this;

			ButtonImg.allButtons = hlpAr;


			this.effectFilename = "buttontech.fx";
			this.textureFilename    = textureFilename;
			this.normalMapFilename  = normalmapFilename;
			
			
			vertexType          = typeof(UserVertexFormats.PTvertex);
			vertexFormat        = UserVertexFormats.PTvertex.FVF;
			elements            = UserVertexFormats.PTvertex.elements;
			vertexSizePerVertex = UserVertexFormats.PTvertex.sizePerVert;
			
			vertexCount   = 4;
			indicesCount  = 6;
			triangleCount = 2;

			ImageInformation imgInfo = new ImageInformation();
			try
			{
				imgInfo = TextureLoader.ImageInformationFromFile(GameSetup.executablePath+"/"+GameSetup.texturePath+"/"+textureFilename);
			}
			catch (Exception e)
			{        
				// A read failure is reported only when GameSetup.DEBUG is set; width and height
				// then come from the default-constructed ImageInformation.
				if (GameSetup.DEBUG)
					MessageBox.Show("Unable to open texture for button-object:"+textureFilename+"\n"+e.Message);		
			}

			this.height = imgInfo.Height;
			this.width  = imgInfo.Width;

			this.aspect = (float)this.width / (float) this.height;

			float screenAspect = 1.0f;

			if (GameSetup.isWindowed)
			{
				screenAspect = (float) GameSetup.windowSizeX / (float) GameSetup.windowSizeY;
			}
			else 
			{
				screenAspect = (float) GameSetup.fullScreenX / (float) GameSetup.fullScreenY;
			}
			
			
			this.sizeY = sizeY;
			this.sizeX = sizeY*aspect / screenAspect;
			
			this.isVisible = true;

			this.stringLength = stringLength;
			this.textSizeAdjustment = 0.82f;

			textAlignX = TextAlignX.center;
			textAlignY = TextAlignY.center;
		}

		/// <summary>
		/// Same sizing as the constructor, followed by an immediate texture reload. The vertex
		/// buffer stays as it is because the quad is always unit-sized and the size reaches the
		/// shader as effect values.
		/// </summary>
		public void LoadNewImage(float sizeY, string textureFilename, string normalmapFilename, Device dev)
		{
			this.textureFilename    = textureFilename;
			this.normalMapFilename  = normalmapFilename;

			ImageInformation imgInfo = new ImageInformation();
			try
			{
				imgInfo = TextureLoader.ImageInformationFromFile(GameSetup.executablePath+"/"+GameSetup.texturePath+"/"+textureFilename);
			}
			catch (Exception e)
			{        
				if (GameSetup.DEBUG)
					MessageBox.Show("Unable to open texture for button-object:"+textureFilename+"\n"+e.Message);		
			}

			this.height = imgInfo.Height;
			this.width  = imgInfo.Width;

			this.aspect = (float)this.width / (float) this.height;

			float screenAspect = 1.0f;

			if (GameSetup.isWindowed)
			{
				screenAspect = (float) GameSetup.windowSizeX / (float) GameSetup.windowSizeY;
			}
			else 
			{
				screenAspect = (float) GameSetup.fullScreenX / (float) GameSetup.fullScreenY;
			}
			
			
			this.sizeX = sizeY*aspect / screenAspect;
			this.sizeY = sizeY;

			this.LoadTexture(dev, true);
		}

		/// <summary>
		/// Derives sizeY by inverting the constructor's formula so the image aspect is kept, then
		/// resizes the label.
		/// </summary>
		public float SizeX
		{
			get
			{
				return this.sizeX;			
			}

			set
			{
				this.sizeX = value;

				float screenAspect = 1.0f;
				if (GameSetup.isWindowed)
				{
					screenAspect = (float) GameSetup.windowSizeX / (float) GameSetup.windowSizeY;
				}
				else 
				{
					screenAspect = (float) GameSetup.fullScreenX / (float) GameSetup.fullScreenY;
				}
				
			
				this.sizeY = value / this.aspect * screenAspect;


				if (this.textObject != null)
					this.textObject.SetSize(this.sizeY);
			}
		
		}
		
		
		public float SizeY
		{
			get
			{
				return this.sizeY;			
			}

			set
			{
				this.sizeY = value;
				
				float screenAspect = 1.0f;
				if (GameSetup.isWindowed)
				{
					screenAspect = (float) GameSetup.windowSizeX / (float) GameSetup.windowSizeY;
				}
				else 
				{
					screenAspect = (float) GameSetup.fullScreenX / (float) GameSetup.fullScreenY;
				}
				
			
				this.sizeX = value * this.aspect / screenAspect;


				if (this.textObject != null)
					this.textObject.SetSize(this.sizeY);
			}
		
		}

		
		
		/// <summary>
		/// Offset that centres the button in the 0..1 range; for example, sizeX 0.2 gives 0.4.
		/// </summary>
		public float posXCenter
		{
			get
			{
				return (1.0f - this.sizeX)/2;
			}		
		}

		public float posYCenter
		{
			get
			{
				return (1.0f - this.sizeY)/2;
			}		
		}


		/// <summary>
		/// The stored color is brightened later in UpdateEffect when the button is current.
		/// RenderButton calls this every frame, which resets that brightening.
		/// </summary>
		public void SetOffset(float x, float y, System.Drawing.Color col)
		{
			this.offsetX = x;
			this.offsetY = y;
			this.color = ColorValue.FromColor(col);

			if (this.textObject != null)
			{

				this.textObject.SetOffset(
					x,
					y);
				this.textObject.SetSize(this.sizeY);
			}
		}

		/// <summary>
		/// Has no null check, so textObject must already exist from CreateButton.
		/// </summary>
		public void SetOffset(float x, float y)
		{
			this.offsetX = x;
			this.offsetY = y;
			
			this.textObject.offsetX = x;
			this.textObject.offsetY = y;
		}


		/// <summary>
		/// Unit quad from 0 to 1 with matching texture coordinates, split into triangles 0-3-2 and
		/// 0-1-3.
		/// </summary>
		public void CalculateVB()
		{
			this.vertPos = new Vector3[4];

			this.vertPos[0] = new Vector3(0f, 0f, 0);
			this.vertPos[1] = new Vector3(1f, 0f, 0);
			this.vertPos[2] = new Vector3(0f, 1f, 0);
			this.vertPos[3] = new Vector3(1f, 1f, 0);

			this.vertTex = new Vector2[4];
			
			this.vertTex[0] = new Vector2(0, 0);
			this.vertTex[1] = new Vector2(1.0f, 0);
			this.vertTex[2] = new Vector2(0, 1.0f);
			this.vertTex[3] = new Vector2(1.0f, 1.0f);



		

			this.indices  = new short[6];

			int index = 0;

			this.indices[index++] = 0;
			this.indices[index++] = 3;
			this.indices[index++] = 2;

			this.indices[index++] = 0;
			this.indices[index++] = 1;
			this.indices[index++] = 3;

		}

		public void CreateButton(Device device)
		{
			this.CreateButton(device, "");
		}

		public void CreateButton(Device device, string textString)
		{
			// Order matters: FillVertexBuffer reads vertPos from CalculateVB and needs the buffer
			// from CreateVertexBuffer.
			this.CalculateVB();
			
			this.LoadTexture(device, true);
			this.CreateVertexBuffer(device);
			this.FillVertexBuffer();
			this.CreateEffect(device);

			this.isVisible = true;

			this.textObject = TextObject.CreateTextObject(device, this.stringLength);
			
			this.textObject.SetText(textString);

			this.textObject.SetAll(
				this.offsetX,
				this.offsetY,
				System.Drawing.Color.White,
				this.sizeY);
		}

		/// <summary>
		/// Same as the SizeY setter, using the cached image aspect.
		/// </summary>
		public void Resize(float sizeY)
		{
			this.sizeY = sizeY;

			float screenAspect = 1.0f;
			if (GameSetup.isWindowed)
			{
				screenAspect = (float) GameSetup.windowSizeX / (float) GameSetup.windowSizeY;
			}
			else 
			{
				screenAspect = (float) GameSetup.fullScreenX / (float) GameSetup.fullScreenY;
			}
			
			
			this.sizeX = sizeY*aspect / screenAspect;

			if (this.textObject != null)
				this.textObject.SetSize(this.sizeY);

		


		}

		/// <summary>
		/// Writes vertex and index data for every registered button; buttons whose buffer is null
		/// or disposed are skipped inside FillVertexBuffer.
		/// </summary>
		public static void ResetDeviceScript()
		{
			for (int c = 0; c < ButtonImg.allButtons.Length; c++)
			{
				ButtonImg.allButtons[c].FillVertexBuffer();			
			}		
		}
		
		/// <summary>
		/// Recreates the vertex buffer, texture and effect of every registered button; it writes no
		/// vertex data, which ResetDeviceScript does.
		/// </summary>
		public static void LostDeviceScript(Device dev)
		{
			for (int c = 0; c < ButtonImg.allButtons.Length; c++)
			{
				ButtonImg.allButtons[c].CreateVertexBuffer(dev);
				ButtonImg.allButtons[c].LoadTexture(dev, true);
				ButtonImg.allButtons[c].CreateEffect(dev);
			}		
		}



		
		public void FillVertexBuffer()
		{
			if (vertexBuffer == null)
				return;

			if (vertexBuffer.Disposed)
				return;


			UserVertexFormats.PTvertex [] d3dv = (UserVertexFormats.PTvertex[]) this.vertexBuffer.Lock(0, 0);
			
			for (int i = 0; i < vertPos.Length; i++)
			{
				d3dv[i].position = vertPos[i];
				d3dv[i].tex0 = vertTex[i];
			}
			
			this.vertexBuffer.Unlock();
			
			GraphicsStream indexData = indexBuffer.Lock(0, 0, 0);
			for (int i = 0; i < indices.Length; i++)
			{
				indexData.Write(indices[i]); 
			}
			
			indexBuffer.Unlock();			
		}

		/// <summary>
		/// Draws the quad first, then sizes, aligns and draws the label over it using the same
		/// color alpha and isCurrent state.
		/// </summary>
		public void RenderButton(
			Device device, 
			float offsetX, float offsetY,
			System.Drawing.Color color,
			bool isCurrent,
			
			Texture texAdd,
			Texture texAddNM,
			
			int indexNum,
			Counter counter,
			Camera camera,
			LightProperties light)
		{
			this.SetOffset(
				offsetX,
				offsetY,
				color);
	

			this.UpdateEffect(camera, counter, light, isCurrent, indexNum, texAdd, texAddNM);


			this.effect.CommitChanges();
			
			this.DrawPrimitives(device, counter);

			

			if (this.textObject != null)
			{
				// With adjustm at 1 the (adjustm-1) terms vanish; left alignment becomes offsetX
				// plus 2.5% of sizeX.
				float adjustm = 1.0f;

				// With the default textSizeAdjustment of 0.82, the label is 0.656 times the button
				// height, then capped at 95% of the button width.
				this.textObject.SetSize(this.sizeY * 0.8f *adjustm*this.textSizeAdjustment);


				if (this.textObject.sizeX > this.sizeX*0.95f)
					this.textObject.sizeX = this.sizeX*0.95f;

				float posX = offsetX;
				if (this.textAlignX == TextAlignX.left)
					posX = posX - this.sizeX*0.5f*(adjustm-1) + this.sizeX*0.025f ;
											
				// Example: sizeX 0.2 and a label 0.12 wide gives posX = offsetX + 0.04.
				if (this.textAlignX == TextAlignX.center)
					posX += (this.sizeX - this.textObject.sizeX) / 2;
				else
				if (this.textAlignX == TextAlignX.right)
					posX = posX + this.sizeX*0.5f*(adjustm-1) - this.sizeX*0.025f - this.textObject.sizeX;


				// Default is vertical centring; top and bottom replace it with a 2% margin inside
				// the button.
				float posY = offsetY + (this.sizeY - this.textObject.sizeY) * 0.5f;

				if (this.textAlignY == TextAlignY.top)
					posY = offsetY + 0.02f * this.sizeY;
				else
				if (this.textAlignY == TextAlignY.bottom)
					posY = offsetY + (this.sizeY - this.textObject.sizeY) - 0.02f * this.sizeY;

				this.textObject.SetOffset(posX, posY);
				
				this.textObject.UpdateEffect(
					true,
					isCurrent,
					color.A/255.0f, 
					camera, 
					light,
					counter);

				this.textObject.effect.CommitChanges();

				this.textObject.DrawPrimitives(device, counter);
			}
		}
		
				
		public void UpdateEffect(Camera camera, Counter counter, LightProperties light, bool isCurrent, int indexNum, Texture texAdd, Texture texAddNM)
		{
			this.UpdateEffect(
				camera, 
				counter,
				light,
				isCurrent,
				indexNum,
				texAdd,
				texAddNM,
				true,
				true);
		}

		/// <summary>
		/// Any exception is swallowed, so parameters after a failing call keep their previous
		/// values.
		/// </summary>
		public void UpdateEffect(Camera camera, Counter counter, LightProperties light, bool isCurrent, int indexNum, Texture texAdd, Texture texAddNM, bool isShakeX, bool isShakeY)
		{
			try
			{
				this.effect.SetValue("tex0", this.texture);
				this.effect.SetValue("normalMap", this.normalMapTexture);
				
				// A null texAdd or texAddNM falls back to entry 0 of the GameMenu number textures
				// when those exist.
				if (texAdd == null)
				{
					if (GameMenu.numbers != null)
						this.effect.SetValue("texAdd", GameMenu.numbers[0]);
				}
				else
				{
					this.effect.SetValue("texAdd", texAdd);
				}
				
				if (texAddNM == null)
				{
					if (GameMenu.numbersNM != null)
						this.effect.SetValue("texAddNM", GameMenu.numbersNM[0]);
				}
				else
				{
					this.effect.SetValue("texAddNM", texAddNM);
				}

				
				

				
				// Shake scale from window size relative to 1024x768; at 1024x768 it is sqrt(2),
				// about 1.414.
				float resFactor = FMath.Sqrt(FMath.Sq((float)GameSetup.windowSizeX / 1024f) 
					       +  FMath.Sq((float)GameSetup.windowSizeY / 768.0f));
				
				float quakeBX = (camera.quakeBX + camera.shakePosX) * resFactor;				
				float quakeBY = (camera.quakeBY + camera.shakePosY) * resFactor;

				if (!isShakeX)
					quakeBX = 0;
				if (!isShakeY)
					quakeBY = 0;

				
				this.effect.SetValue("sizeX", this.sizeX);
				this.effect.SetValue("sizeY", this.sizeY);
				this.effect.SetValue("offsetX", this.offsetX + quakeBX);
				this.effect.SetValue("offsetY", this.offsetY + quakeBY);

				float fadeAwayDY = this.sizeY*0.5f;

				float fadeAwayTop, fadeAwayBottom;

				// Only indexed buttons in the player, course and event select menus use the menu's
				// button borders; all others get the wide -1..3 band.
				if (indexNum >= 0 & (GameMenu.currentMenu == GameMenu.MenuType.PlayerSelect 
				   | GameMenu.currentMenu == GameMenu.MenuType.CourseSelect
				   | GameMenu.currentMenu == GameMenu.MenuType.EventSelect))
				{
					fadeAwayTop    = GameMenu.upperButtonsBorder - this.sizeY*0f - fadeAwayDY*0.5f + quakeBY;
					fadeAwayBottom = GameMenu.lowerButtonsBorder + quakeBY;
				}
				else
				{
					fadeAwayTop    = -1f;
					fadeAwayBottom = 3f;
				}

					


				this.effect.SetValue("fadeAwayTop", fadeAwayTop);
				this.effect.SetValue("fadeAwayBottom", fadeAwayBottom);
				this.effect.SetValue("fadeAwayDY", fadeAwayDY);

				// Written back to GameMenu static fields, so they hold the values of the last
				// button updated.
				GameMenu.buttonFadeTop = fadeAwayTop;
				GameMenu.buttonFadeBot = fadeAwayBottom;
				GameMenu.buttonFadeDy  = fadeAwayDY;


				float whiteFac;

				if (isCurrent)
				{
					whiteFac = 0.5f;

					// Adds 0.5 to each channel with a cap of 1; this changes the stored color,
					// which SetOffset resets on the next RenderButton.
					this.color.Red   = System.Math.Min(1, this.color.Red + whiteFac);
					this.color.Green = System.Math.Min(1, this.color.Green + whiteFac);
					this.color.Blue  = System.Math.Min(1, this.color.Blue + whiteFac);
				}

				this.effect.SetValue("colorAdd", this.color);


				this.effect.SetValue("sLight", light.buttonSpecularColor);
				this.effect.SetValue("dLight", light.buttonColor);
				
				
				
				this.effect.SetValue("sLightPower", 16f);
				this.effect.SetValue("eyePos", new Vector4(0, 0, -1, 0));
				// The light direction circles over time at half of counter.timeSecs and is
				// normalized before being sent as a Vector4.
				Vector3 lightDirT = new Vector3(FMath.Cos(counter.timeSecs/2)+0.9f, FMath.Sin(counter.timeSecs/2)-0.5f, 3);
				lightDirT.Normalize();
				this.effect.SetValue("lightDirT", FMath.Vector3To4Vec(lightDirT));
			}
			catch (Exception)
			{
			}		
	
		}

		
		/// <summary>
		/// Recomputes sizeX from the current sizeY and the current screen aspect, for example after
		/// the window or fullscreen size settings change.
		/// </summary>
		public void ReCalcSize()
		{


			float screenAspect = 1.0f;
			if (GameSetup.isWindowed)
			{
				screenAspect = (float) GameSetup.windowSizeX / (float) GameSetup.windowSizeY;
			}
			else 
			{
				screenAspect = (float) GameSetup.fullScreenX / (float) GameSetup.fullScreenY;
			}
			
			
			this.sizeX = sizeY*aspect / screenAspect;

			if (this.textObject != null)
				this.textObject.SetSize(this.sizeY);


		}

		
	}


}

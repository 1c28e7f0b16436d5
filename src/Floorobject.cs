/*
 * Builds and draws a flat water plane. The constructor picks a detailed or reduced shader by
 * machine grade and sets the material, wave and tangent-frame values. CalcGrid lays out a numGrids
 * × numGrids lattice at the water height and grows the bounding box, then FillVertexBuffer writes
 * those points, plus two triangles per cell, into the buffers, so CalcGrid must run first. Each
 * frame UpdateEffect sends camera, light and fog values, and for the detailed shader also
 * scrolling wave offsets, haze and sky reflection. Colours and textures go through
 * UpdateEffectOnce only while isOnceUpdated is false.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectSound;

namespace RollinCoaster
{
	public class Floorobject : GenericSceneObject
	{
		// LAGUNA std
		public bool isLowQEffect;
		/// <summary>
		/// This is the corner with the smallest X and Z, not the centre: the plane extends size.X
		/// along +X and size.Y along +Z from here.
		/// </summary>
		public Vector3 position;
		public Vector2 size;
		public float colorDepthFactor;
		public float alphaDepthFactor;
		public float colorDepthMax;
		public ColorValue deepColor;
		public float skyReflectance;
		public float sunReflectance;
		/// <summary>
		/// Number of points per side, so vertices number numGrids squared; indices are written as
		/// short, which caps the vertex count at 32767.
		/// </summary>
		public int numGrids;
		public Vector3[,] grid;

		// wasteland wave std
		public Vector2 scrollSpeed1;
		public Vector2 scrollSpeed2;
		public Vector2 texOffset1;
		public Vector2 texOffset2;
		/// <summary>
		/// Sent to the shader as its "tileFactor", unlike tileFactor below, which only scales the
		/// vertex texture coordinates.
		/// </summary>
		public float wavesTileFactor = 1.0f;
		public float tileFactor = 1.0f;

		/// <summary>
		/// Multiplying a row vector (x, y, z) by the 3×3 part set in the constructor gives (x, z,
		/// -y), so a normal-map normal (0, 0, 1) becomes the plane's up vector (0, 1, 0).
		/// </summary>
		public Matrix TBN;

		public Floorobject(float xSize, float zSize, float waterHeight)
		{
			// X runs from -4·xSize to +5·xSize, and Z likewise, so the middle of the plane lies at
			// xSize/2, zSize/2; for example, xSize 100 spans -400 to 500.
			position = new Vector3(-xSize*4, waterHeight, -zSize*4);		// center construction
			size = new Vector2(xSize*9, zSize*9);							// 1.2.0. change
			numGrids = 40;													// more grids to compensate
			// With 40 points per side: 39·39 cells, 3042 triangles, 1600 vertices and 9126
			// indices.
			triangleCount = (numGrids-1)*(numGrids-1)*2;
			vertexCount = numGrids*numGrids;
			indicesCount = triangleCount*3;
			grid = new Vector3[numGrids, numGrids];
			effectFilename = "normalmapseatech.fx";							// effect
			isLowQEffect = false;
			// On the lowest performance grade the reduced shader is used, and UpdateEffectOnce and
			// UpdateEffect then skip every parameter that only the detailed shader takes.
			if(GameSetup.computerPerformance == GameSetup.Grade.Min)
			{
				isLowQEffect = true;
				effectFilename = "normalmapseatechLowQ.fx";
			}
			textureFilename = "";
			normalMapFilenames = new string[2];
			normalMapTextures = new Texture[2];
			normalMapFilenames[0] = "/normalmaps/nm1.jpg";
			normalMapFilenames[1] = "/normalmaps/nm1.jpg";
			vertexType = typeof(UserVertexFormats.PNTvertex);
			vertexFormat = UserVertexFormats.PNTvertex.FVF;
			elements = UserVertexFormats.PNTvertex.elements;
			vertexSizePerVertex = UserVertexFormats.PNTvertex.sizePerVert;
			// params
			material = new Material();																	// material
			ColorValue ambient = new ColorValue(1, 1, 1, 0.9f);											// still setLaguna called
			ColorValue diffuse = new ColorValue(0.7f, 0.8f, 0.9f, 0.9f);
			material.AmbientColor = new ColorValue(0.05f, 0.08f, 0.12f, 0.7f);							// 1.1.1.
			material.DiffuseColor = new ColorValue(0, 219, 225, 255);
			material.SpecularColor = new ColorValue(0.3f, 0.3f, 0.3f, 0.7f);
			material.SpecularSharpness = 8;
			skyReflectance = 0.5f;
			sunReflectance = 0.8f;
			deepColor = new ColorValue(20, 27, 35, 255);
			// ---
			float helper = 0.015f;
			scrollSpeed1 = new Vector2(1,0) * helper;
			scrollSpeed2 = new Vector2(0.4f, 0.3f) * helper;
			texOffset1 = new Vector2(0, 0);
			texOffset2 = new Vector2(0.3f, 0.2f);
			// ---
			scrollSpeed1 = new Vector2(1,0) * helper;
			// The second layer scrolls about 0.0149 per time unit along U and 0.0021 along V, so
			// the two normal maps drift apart and the pattern keeps changing.
			scrollSpeed2 = new Vector2(0.99f, 0.14f) * helper;
			texOffset1 = new Vector2(0, 0);
			texOffset2 = new Vector2(0.3f, 0.2f);
			// tbn
			TBN = new Matrix();
			TBN.M11 = +1;
			TBN.M12 = 0;
			TBN.M13 = 0;
			TBN.M21 = 0;
			TBN.M22 = 0;
			TBN.M23 = -1;
			TBN.M31 = 0;
			TBN.M32 = 1;
			TBN.M33 = 0;
		}
		/// <summary>
		/// The preset colour methods do not clear isOnceUpdated, so the effect receives their
		/// values only on the next UpdateEffectOnce run.
		/// </summary>
		public void SetLagunaColors()
		{
			ColorValue deep = new ColorValue(10, 10, 100);
			ColorValue hint = new ColorValue(0, 130, 140);
			ColorValue diffuse = new ColorValue(168, 247, 255);
			deepColor = deep;
			material.AmbientColor = hint;
			material.DiffuseColor = diffuse;
		}
		public void SetWastelandsColors()
		{
			ColorValue deep = new ColorValue(0, 0, 0);
			ColorValue hint = new ColorValue(153, 157, 0);
			ColorValue diffuse = new ColorValue(130, 255, 152);
			deepColor = deep;
			material.AmbientColor = hint;
			material.DiffuseColor = diffuse;
		}
		public void SetPart3Colors()
		{
			ColorValue deep = new ColorValue(36, 55, 54);
			ColorValue hint = new ColorValue(128, 64, 0);
			ColorValue diffuse = new ColorValue(128, 128, 64);
			deepColor = deep;
			material.AmbientColor = hint;
			material.DiffuseColor = diffuse;
		}
		/// <summary>
		/// Clearing isOnceUpdated after an accepted choice makes the next UpdateEffect upload the
		/// new colour; a cancelled dialog leaves everything unchanged.
		/// </summary>
		public void DebugChangeDeepColor()
		{
			ColorDialog dialog = new ColorDialog();
			dialog.Color = CommonTasks.ColorFromRGBA(deepColor.Red, deepColor.Green, deepColor.Blue, deepColor.Alpha);
			dialog.FullOpen = true;
			DialogResult dialogResult = dialog.ShowDialog();
			if(dialogResult != DialogResult.OK) return;
			deepColor = new ColorValue((int)dialog.Color.R, (int)dialog.Color.G, (int)dialog.Color.B, (int)dialog.Color.A);
			this.isOnceUpdated = false;
		}
		public void DebugChangeDColor()
		{
			ColorDialog dialog = new ColorDialog();
			dialog.Color = CommonTasks.ColorFromRGBA(material.DiffuseColor.Red, material.DiffuseColor.Green, material.DiffuseColor.Blue, material.DiffuseColor.Alpha);
			dialog.FullOpen = true;
			DialogResult dialogResult = dialog.ShowDialog();
			if(dialogResult != DialogResult.OK) return;
			material.DiffuseColor = new ColorValue((int)dialog.Color.R, (int)dialog.Color.G, (int)dialog.Color.B, (int)dialog.Color.A);
			this.isOnceUpdated = false;
		}
		public void DebugChangeAColor()
		{
			ColorDialog dialog = new ColorDialog();
			dialog.Color = CommonTasks.ColorFromRGBA(material.AmbientColor.Red, material.AmbientColor.Green, material.AmbientColor.Blue, material.AmbientColor.Alpha);
			dialog.FullOpen = true;
			DialogResult dialogResult = dialog.ShowDialog();
			if(dialogResult != DialogResult.OK) return;
			material.AmbientColor = new ColorValue((int)dialog.Color.R, (int)dialog.Color.G, (int)dialog.Color.B, (int)dialog.Color.A);
			this.isOnceUpdated = false;
		}
		public void CalcGrid()
		{
			// calc aabb
			AABB = new AxisAlignedBoundingBox();										//1.3.0.
			// ---
			for(int x = 0; x < numGrids; x++)
			{
				// The grid step is size.X / (numGrids-1), so the x = numGrids-1 column lands
				// exactly on the far edge.
				float xPart = ((float)x / (float)(numGrids-1)) * size.X;
				for(int z = 0; z < numGrids; z++)
				{
					// Every point shares the water height position.Y, which leaves the bounding
					// box flat in Y.
					grid[x, z] = new Vector3(position.X + xPart, position.Y, position.Z + ((float)z / (float)(this.numGrids-1)) * size.Y);
					AABB.CheckForMaxMin(grid[x, z]);
				}
			}
		}
		public void FillVertexBuffer()
		{
			int count = 0;
			// Vertices go x-major, with z inner, so the vertex for (x, z) sits at index x·numGrids
			// + z; the index formulas below rely on this order.
			UserVertexFormats.PNTvertex[] vertArray = (UserVertexFormats.PNTvertex[])vertexBuffer.Lock(0, 0);
			for(int x = 0; x < numGrids; x++)
			{
				for(int z = 0; z < numGrids; z++)
				{
					vertArray[count].position = grid[x, z];
					vertArray[count].normal = new Vector3(0, 1, 0);
					// Texture coordinates run from 0 to tileFactor across the plane, so a
					// tileFactor of 1 stretches the texture once over the whole grid.
					vertArray[count].tex0 = new Vector2(((float)x / (float)(numGrids-1)) * tileFactor, ((float)z / (float)(numGrids-1)) * tileFactor);
					count++;
				}
			}
			vertexBuffer.Unlock();
			if(count != vertexCount) { if(GameSetup.DEBUG) MessageBox.Show("vertexcount incorrect!"); }
			// INDEX BUFFER
			GraphicsStream stream = indexBuffer.Lock(0,0, 0);
				for(int x = 0; x < (numGrids-1); x++)
				{
					for(int z = 0; z < (numGrids-1); z++)
					{
						// Each cell becomes two triangles; for the cell at x 0, z 0 with 40 per
						// side these are (0, 1, 40) and (40, 1, 41).
						short topLeft = (short)(x*numGrids+z);
						short topRight = (short)(topLeft+1);
						short botLeft = (short)((x+1)*numGrids + z);
						short botRight = (short)(botLeft+1);
						stream.Write(topLeft);
						stream.Write(topRight);
						stream.Write(botLeft);
						
						stream.Write(botLeft);
						stream.Write(topRight);
						stream.Write(botRight);
					}
				}
			indexBuffer.Unlock();
		}
		/// <summary>
		/// Uploads the values that change only with colour presets or debug edits. The detailed
		/// branch also reads normalMapTextures, which this method does not load.
		/// </summary>
		public void UpdateEffectOnce(Camera camera, LightProperties light)
		{
			// called in first update effect of this object. change for colors.
			try
			{
				// mandatory
				effect.SetValue("colorDepthFactor", colorDepthFactor);						// rockfactor
				effect.SetValue("colorDepthMax", colorDepthMax);
				effect.SetValue("mapXSize", GameSetup.worldXSize);
				effect.SetValue("mapZSize", GameSetup.worldZSize);
				// advanced
				effect.SetValue("heightMap", texture);										// 1.2.1.->colorMap = heightMap
				// from lights
				effect.SetValue("aMaterial", material.AmbientColor);
				effect.SetValue("dMaterial", material.DiffuseColor);
				effect.SetValue("deepColor", deepColor);
				effect.SetValue("sunReflectance", sunReflectance);
				effect.SetValue("aLight", light.ambient);
				effect.SetValue("dLight", light.diffuse);
				effect.SetValue("sLight", light.specular);
				effect.SetValue("sLightPower", material.SpecularSharpness);
				effect.SetValue("fogColor", light.fogColor);
				effect.SetValue("fogStart", light.fogStart);
				effect.SetValue("fogRange", light.fogRange);
				// low q
				if(!isLowQEffect)
				{
					effect.SetValue("TBN", TBN);										// 1.4.1.
					effect.SetValue("alphaDepthFactor", alphaDepthFactor);
					effect.SetValue("normalMap0", normalMapTextures[0]);
					effect.SetValue("normalMap1", normalMapTextures[1]);
					effect.SetValue("tileFactor", wavesTileFactor);
					effect.SetValue("skyReflectance", skyReflectance);		
				}
			}
			catch(Exception)
			{
			}
		}
		public override void UpdateEffect(Camera camera, LightProperties light, Counter counter)
		{
			try
			{
				// The once-only upload runs on the first call and again after any debug colour
				// change.
				if(isOnceUpdated == false)
				{
					UpdateEffectOnce(camera, light);
					isOnceUpdated = true;
				}
				Matrix WVP = Matrix.Identity;
				// trivial values
				effect.SetValue("WVP", camera.viewProj);
				effect.SetValue("lightVec", FMath.Vector3To4Vec(light.lightVec));								// 4 because of position!
				effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
				// from lights
				effect.SetValue("aLight", light.ambient);
				effect.SetValue("dLight", light.diffuse);
				effect.SetValue("sLight", light.specular);
				effect.SetValue("fogColor", light.fogColor);
				effect.SetValue("fogStart", light.fogStart);
				effect.SetValue("fogRange", light.fogRange);
				// low q
				if(!isLowQEffect)
				{
					// wave movement
					texOffset1 += scrollSpeed1 * counter.dt;												// 1.3.3.
					if(texOffset1.X >= 1) texOffset1.X -= 1;
					if(texOffset1.Y >= 1) texOffset1.Y -= 1;
					texOffset2 += scrollSpeed2 * counter.dt;
					if(texOffset2.X >= 1) texOffset2.X -= 1;
					if(texOffset2.Y >= 1) texOffset2.Y -= 1;
					effect.SetValue("texOffset1", FMath.Vector2To4(texOffset1));
					effect.SetValue("texOffset2", FMath.Vector2To4(texOffset2));
					// ---
					effect.SetValue("A", light.hazeDensity);
					effect.SetValue("H", light.hazeHeight);
					effect.SetValue("hazeColor", light.hazeColor);
					// saturated reflection
					float sat,sat2;
					Vector3 fac, fac2;
					// The reflection arguments depend on the sun's pitch, so they are recalculated
					// every frame.
					SkyBox.CalcSkyArgsForReflection(light.sunPitchAngle, out sat, out sat2, out fac, out fac2);
					effect.SetValue("saturatedArg", sat);
					effect.SetValue("saturatedArg2", sat2);
					effect.SetValue("AFact", FMath.Vector3To4Vec(fac));
				}
			}
			catch(Exception)
			{
			}
		}
	}
}

/*
 * Builds and draws a sky dome shaped as a flattened ellipsoid. CalcSphere fills grid with stacks+1
 * rings of slices points plus two pole points, CreateVertexBuffer allocates a vertex buffer and a
 * 16-bit index buffer, and FillVertexBuffer writes the vertices and a triangle list of two fans
 * plus the quads between rings. These calls must run in that order, because filling reads grid and
 * the poles and locks both buffers. Each frame, UpdateEffect feeds the effect from CreateEffect
 * with camera, sun and haze values, and DrawSky renders the list once per effect pass. The static
 * courseIndexNum and courseChangeFactor choose and blend per-course sky colours for every
 * instance.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
	public class SkyBox
	{
		public float yRadius;				// die h?he der halben skyBox
		public float xzRadius;				// die halbe l?nge und die halbe breite der skyBox
		public int stacks;					// anzahl latitude-streifen am Himmelskoerper (ohne Null-Flaeche)
		public int slices;					// anzahl longitude-wedges am Himmelskoerper
		/// <summary>
		/// Ring points indexed [stack, slice]. Ring 0 is the lowest, and the vertex buffer stores
		/// ring k from index 1+k*slices onward.
		/// </summary>
		public Vector3[,] grid;
		public Vector2[,] texCoord;
		/// <summary>
		/// Pole points sit exactly at plus and minus yRadius, which no ring reaches, so the two
		/// fans close the dome.
		/// </summary>
		public Vector3 gridCapTop;
		public Vector3 gridCapBottom;
		public Vector2 texCapTop;
		public Vector2 texCapBottom;
		public CubeTexture cube;
		public Microsoft.DirectX.Direct3D.Texture texture;
		public Effect effect;
		/// <summary>
		/// Blend weight read by UpdateEffect. Above 0.001 the result is factor*current +
		/// (1-factor)*previous course. At or below 0.001 the current course's values are used
		/// unblended.
		/// </summary>
		public static float courseChangeFactor=0f;
		/// <summary>
		/// Selects the colour set in CalcSkyArgs and CalcSkyArgsForReflection. Values 0 to 3 have
		/// their own sets, and any other value falls back to the default set.
		/// </summary>
		public static int  courseIndexNum=0;

		public Type vertexType;
		public VertexFormats vertexFormat;
		public VertexElement[] elements;
		public VertexDeclaration vertexDeclaration;
		public VertexBuffer vertexBuffer;
		public int vertexCount;
		public int triangleCount;
		public int vertexSizePerVertex;
		public IndexBuffer indexBuffer;
		private int indicesCount;
		public SkyBox()
		{
			yRadius = 10000f;
			xzRadius = 100000f;
			slices = 10;
			stacks = 6;

			// Array sizes are fixed here from stacks and slices, so changing those fields after
			// construction breaks CalcSphere's indexing.
			grid = new Vector3[stacks+1, slices];
			texCoord = new Vector2[stacks+1, slices];

			// With stacks=6 and slices=10, the 7*10 ring vertices plus 2 poles give 72 vertices.
			// The 6*10*2 quad triangles plus two fans of 10 give 140 triangles, which is 420
			// indices.
			vertexCount = ((stacks+1) * slices + 2);
			triangleCount = (stacks*slices*2 + 2*slices);
			indicesCount = triangleCount * 3;
			vertexType = typeof(UserVertexFormats.Position);
			vertexFormat = UserVertexFormats.Position.FVF;
			elements = UserVertexFormats.Position.elements;
			vertexSizePerVertex = UserVertexFormats.Position.sizePerVert;

			effect = null;
			cube = null;
			vertexDeclaration = null;
		}

		/// <summary>
		/// Fills grid with ellipsoid points whose latitude steps evenly and stays strictly between
		/// the poles, then sets the pole points and texture coordinates.
		/// </summary>
		public void CalcSphere()
		{
			// latitude stacks
			for( int i = 0; i <= stacks; ++i )
			{
				// Angles in radians
				float v   = (float)( i + 1 ) / ( stacks + 2 );
				// With stacks=6, v runs from 1/8 to 7/8, so phi runs from -3π/8 to 3π/8 in π/8
				// steps. The +1 and +2 keep every ring off the poles.
				float phi = FMath.PI*v - FMath.PI/2;
				// vTex is 1 for every ring below the horizon and rises from 0 at phi=0 to 0.75 at
				// the top ring. For example, i=5 gives phi=π/4 and vTex=0.5.
				float vTex;
				if (phi<0)
					vTex = 1.0f;
				else
					vTex = phi/(FMath.PI/2);

				for( int j = 0; j < slices; ++j )
				{
					float u   = (float)j / slices;
					// -FMath.PI --to--> FMath.PI
					float theta = 2*FMath.PI*u - FMath.PI;

					// x and z scale with xzRadius*cos(phi) and y with yRadius*sin(phi), which with
					// the default radii gives a dome ten times wider than it is tall.
					grid[i,j] = new Vector3(xzRadius*FMath.Cos(phi)*FMath.Cos(theta),
						yRadius*FMath.Sin(phi),
						xzRadius*FMath.Cos(phi)*FMath.Sin(theta));
					// Reduces to j/slices, so it stays in [0,1), reaching 0.9 at the last of 10
					// slices.
					float uTex = (theta+FMath.PI)/2/FMath.PI;
					texCoord[i,j] = new Vector2(uTex, vTex);
				}
			}
			gridCapTop = new Vector3(0f, yRadius, 0f);
			gridCapBottom = new Vector3(0f, -yRadius, 0f);
			texCapTop = new Vector2(0.5f, 0f);
			texCapBottom = new Vector2(0.5f, 1f);
		}

		/// <summary>
		/// Allocates only when no vertex buffer exists or the old one was disposed, and the
		/// declaration is created once and then kept. Indices are written as shorts, so vertexCount
		/// must stay at or below 32767.
		/// </summary>
		public void CreateVertexBuffer(Device device)
		{
			if ((vertexBuffer != null) && (!vertexBuffer.Disposed))
				return;
			if (vertexDeclaration == null)
			{
				vertexDeclaration = new VertexDeclaration(device, elements);
			}
			vertexBuffer = new VertexBuffer(vertexType, vertexCount, device, Usage.Dynamic | Usage.WriteOnly, vertexFormat, Pool.Default);
			CommonTasks.AddVB(vertexBuffer);
			indexBuffer = new IndexBuffer(typeof(short), indicesCount, device, Usage.Dynamic | Usage.WriteOnly, Pool.Default);
			CommonTasks.AddIB(indexBuffer);
		}

		/// <summary>
		/// Needs CalcSphere and CreateVertexBuffer to have run. FillCubeVertexBuffer writes the
		/// positions and rewrites all indices in the same layout FillIndexBuffer uses, so the index
		/// buffer ends up identical.
		/// </summary>
		public void FillVertexBuffer()
		{
			FillIndexBuffer();
			FillCubeVertexBuffer();
		}
		/// <summary>
		/// Walks a counter v through the vertex layout: 0 is the first pole, 1..slices is the first
		/// ring, each later ring takes the next slices indices, and the last index is the other
		/// pole. Every triangle refers back to the ring stored slices indices earlier.
		/// </summary>
		public void FillIndexBuffer()
		{
			int v=0;
			GraphicsStream iStream = indexBuffer.Lock(0,0,0);
			{
				int firstTip=v++;						// oberer tipp der ersten reihe
				int nColumn=v;							// wird vom loop unten veraendert

				// Fan around vertex 0. With slices=10, j=0 gives (0,1,2) and j=9 wraps to
				// (0,10,1).
				for(int j=0; j<slices; j++)
				{
					iStream.Write((short)firstTip);
					iStream.Write((short)v);
					if( j+1 < slices)
					{
						// vert linke Ecke schon von linkem drv.
						iStream.Write((short)(v+1) );	// vert rechte Ecke im wedge
					}
					else
					{
						iStream.Write((short)nColumn);	// vert linke Ecke aus 1. Spalte
					}
					v++;
				}
			}

			// Each stack joins the previous ring (v-slices) to the current ring with two triangles
			// per slice, and the last slice wraps to nColumn. In the first stack, j=9 with v=20
			// gives (10,1,20) and (1,20,11).
			for( int i=0; i<stacks; i++)			// stack = horizontaler streifen
			{
				int nColumn = v;					// wird vom loop unten veraendert
				for( int j=0; j<slices; j++)		// j: slice = vertikal-stueck am extrembeispiel erde: wedge
													// zwischen zwei jeweils vom einem endpunkt (pol) aufgespannten ebenen
				{
					if( j+1 == slices)
					{
						iStream.Write((short)(v-slices));
						iStream.Write((short)(nColumn-slices));
						iStream.Write((short)(v));

						iStream.Write((short)(nColumn-slices));
						iStream.Write((short)(v));
						iStream.Write((short)(nColumn));
					}
					else
					{
						iStream.Write((short)(v-slices));
						iStream.Write((short)(v-slices+1));
						iStream.Write((short)(v));

						iStream.Write((short)(v-slices+1));
						iStream.Write((short)(v));
						iStream.Write((short)(v+1));
					}
					v++;
				}
			}

			// With the defaults tailTip is 71, so tailTip-slices+j covers the last ring 61..70,
			// and j2 wraps slice 9 back to 61.
			int tailTip = v++;				// unterer Tipp
			int j2=0;
			for(int j=0; j<slices; j++)
			{
				j2=j+1;
				if (j2==slices) j2=0;

				iStream.Write((short)tailTip);
				iStream.Write((short)(tailTip-slices+j));
				iStream.Write((short)(tailTip-slices+j2));
			}
			indexBuffer.Unlock();

			// v ends at 72 when every vertex was counted. A mismatch only shows a message, and
			// only when GameSetup.DEBUG is set.
			if (v!=vertexCount)
			{
				if (GameSetup.DEBUG)
					System.Windows.Forms.MessageBox.Show("vert should be equal to vertexCount!");
			}
		}

		/// <summary>
		/// fills VertexBuffer.
		/// can only be called after texCapBottom is calced in member function calcSphere
		/// </summary>
		public void FillCubeVertexBuffer()
		{
			int v=0;

			// Locking with size 0 locks the whole buffer. Each position is stored at the same
			// index v that the index stream uses, which keeps the two buffers in step.
			UserVertexFormats.Position[] pData =
				(UserVertexFormats.Position[])vertexBuffer.Lock(0,0);

			GraphicsStream iStream = indexBuffer.Lock(0,0,0);
			{
				int firstTip = v;
				// Vertex 0 holds the bottom pole, and ring 0, the lowest latitude, follows at
				// indices 1..slices.
				pData[v++].position = gridCapBottom;
				int nColumn = v;
				for(int j=0; j<slices; j++)
				{
					iStream.Write((short)firstTip);
					iStream.Write((short)v);
					if (j+1<slices)
					{
						iStream.Write((short)(v+1));
					}
					else
					{
						iStream.Write((short)nColumn);
					}
					pData[v++].position = grid[0,j];
				}
			}
			for(int i=0; i<stacks; i++)
			{
				int nColumn = v;
				for(int j=0; j<slices; j++)
				{
					if (j+1<slices)
					{
						iStream.Write((short)(v-slices));
						iStream.Write((short)(v-slices+1));
						iStream.Write((short)(v));
						iStream.Write((short)(v-slices+1));
						iStream.Write((short)(v));
						iStream.Write((short)(v+1));
					}
					else
					{
						iStream.Write((short)(v-slices));
						iStream.Write((short)(nColumn-slices));
						iStream.Write((short)(v));
						iStream.Write((short)(nColumn-slices));
						iStream.Write((short)(v));
						iStream.Write((short)nColumn);
					}
					// Row i+1 of grid lands at indices 1+(i+1)*slices onward, which is exactly the
					// range the triangles just written refer to.
					pData[v++].position = grid[i+1,j];
				}
			}

			{
				int nColumn = v;
				int tailTip = v;
				// The top pole takes the last index, 71 with the defaults. Its fan wraps to
				// nColumn-slices, the first vertex of the highest ring.
				pData[v++].position = gridCapTop;
				for(int j=0; j<slices; j++)
				{
					iStream.Write((short)tailTip);
					iStream.Write((short)(nColumn-slices+j));
					if (j+1<slices)
					{
						iStream.Write((short)(nColumn-slices+j+1));
					}
					else
					{
						iStream.Write((short)(nColumn-slices));
					}
				}
			}
			vertexBuffer.Unlock();
			indexBuffer.Unlock();

			if (v!=vertexCount)
			{
				if (GameSetup.DEBUG)
					System.Windows.Forms.MessageBox.Show("vert should be equal to vertexCount!");
			}
		}

		/// <summary>
		/// Builds the path from GameSetup's executable and texture folders. On any load failure,
		/// cube keeps its previous value (null after construction), and a message appears only when
		/// GameSetup.DEBUG is set.
		/// </summary>
		public void LoadTexture(Device device, string fname)
		{
			try
			{
				cube = TextureLoader.FromCubeFile(device,
					GameSetup.executablePath+"/"+GameSetup.texturePath+"/"+fname);
			}
			catch (Exception)
			{
				if (GameSetup.DEBUG)
					System.Windows.Forms.MessageBox.Show("For a SkyBox: Could not load texture-image \""+ fname + "\"");
			}
		}

		public void CreateEffect(Device device)
		{
			effect = CommonTasks.CreateEffect(device, "skyboxtech.fx");
		}

		/// <summary>
		/// Maps the sun's pitch in radians to shader inputs. s is the pitch in degrees divided by
		/// 40 above the horizon and by 20 below it, then capped at 1. At 20° s=t=0.5; at -10°
		/// s=-0.5, t=1.5, saturatedArg=0 and saturatedArg2=1.
		/// </summary>
		public static void CalcSkyArgs(float sunPitchAngle, out float saturatedArg, out float saturatedArg2, out Vector3 AFact0, out Vector3 AFact1)
		{
			float s;
			if (sunPitchAngle>0)
			{
				s = sunPitchAngle * 180/FMath.PI / 40;
			}
			else
			{
				s = sunPitchAngle * 180/FMath.PI / 20;
			}
			s = Math.Min(1, s);
			float t = 1-s;
			saturatedArg = Math.Max(0, s);
			saturatedArg2 = Math.Min(1, t);

			// The colour factors use the unclamped t, so below the horizon t exceeds 1 and
			// enlarges these terms before the adjustment further down.
			if (courseIndexNum==0)
			{
				AFact0 = new Vector3(t*0.6f+0.5f, t*0.2f+0.6f, -t*0.2f+0.75f);
				AFact1 = new Vector3(t*0.9f+0.3f, t*0.2f+0.6f, -t*0.2f+0.75f);
			}
			else if	(courseIndexNum==1)
			{
				AFact0 = new Vector3(0.3f, 0.35f, 0.85f);
				AFact1 = new Vector3(t*0.5f+0.7f, t*0.3f+0.7f, -t*0.1f+0.7f);
			}
			else if (courseIndexNum==2)
			{
				AFact0 = new Vector3(t*0.9f+0.6f, t*0.2f+0.6f, -t*0.3f+0.3f);
				AFact1 = new Vector3(t*0.7f+0.7f, t*0.2f+0.7f, -t*0.2f+0.5f);
			}
			else if	(courseIndexNum==3)
			{
				AFact0 = new Vector3(t*0.9f+0.2f, t*0.2f+0.2f, -t*0.3f+0.1f);		// wueste (gruenlich)
				AFact1 = new Vector3(t*0.7f+0.5f, t*0.2f+0.5f, -t*0.2f+0.5f);	// horizont
			}
			else
			{
				AFact0 = new Vector3(t*0.6f+0.5f, t*0.2f+0.6f, -t*0.2f+0.75f);
				AFact1 = AFact0;
			}

			// s is negative here, so these offsets lower the factors. For course 0 at -10°, AFact0
			// (1.4,0.9,0.45) plus (-0.9,-0.4,-0.05) gives (0.5,0.5,0.4). The default set gets no
			// adjustment.
			if (sunPitchAngle<0)
			{
				if (courseIndexNum==0)
				{
					AFact0 = AFact0 + new Vector3(s*1.8f, s*0.8f, s*0.1f);
					AFact1 = AFact1 + new Vector3(s*1.8f, s*0.8f, s*0.1f);
				}
				else if	(courseIndexNum==1)
				{
					AFact0 = AFact0 + new Vector3(s*1.6f, s*1.0f, s*0.3f);
					AFact1 = AFact1 + new Vector3(s*1.6f, s*1.0f, s*0.3f);
				}
				else if	(courseIndexNum==2)
				{
					AFact0 = AFact0 + new Vector3(s*1.3f, s*1.1f, s*0.0f);
					AFact1 = AFact1 + new Vector3(s*1.3f, s*1.1f, s*0.0f);
				}
				else if	(courseIndexNum==3)
				{
					AFact0 = AFact0 + new Vector3(s*1.3f, s*1.1f, s*0.0f);			// wueste
					AFact1 = AFact1 + new Vector3(s*1.3f, s*1.1f, s*0.0f);			// horizont
				}
			}
		}


		/// <summary>
		/// Matches CalcSkyArgs except below the horizon. There every course, including the default
		/// set, gets one shared offset that lowers red and raises blue, because s is negative.
		/// </summary>
		public static void CalcSkyArgsForReflection(float sunPitchAngle, out float saturatedArg, out float saturatedArg2, out Vector3 AFact0, out Vector3 AFact1)
		{
			float s;
			if (sunPitchAngle > 0)
			{
				s = sunPitchAngle*180/FMath.PI/40;
			}
			else
			{
				s = sunPitchAngle*180/FMath.PI/20;
			}
			s = Math.Min(1, s);
			float t = 1-s;
			saturatedArg = Math.Max(0, s);
			saturatedArg2 = Math.Min(1, t);

			if (courseIndexNum==0)
			{
				AFact0 = new Vector3(t*0.6f+0.5f, t*0.2f+0.6f, -t*0.2f+0.75f);
				AFact1 = new Vector3(t*0.9f+0.3f, t*0.2f+0.6f, -t*0.2f+0.75f);
			}
			else if (courseIndexNum==1)
			{
				AFact0 = new Vector3(0.3f, 0.35f, 0.85f);
				AFact1 = new Vector3(t*0.5f+0.7f, t*0.3f+0.7f, -t*0.1f+0.7f);
			}
			else if (courseIndexNum==2)
			{
				AFact0 = new Vector3(t*0.9f+0.6f, t*0.2f+0.6f, -t*0.3f+0.3f);
				AFact1 = new Vector3(t*0.7f+0.7f, t*0.2f+0.7f, -t*0.2f+0.5f);
			}
			else if (courseIndexNum==3)
			{
				AFact0 = new Vector3(t*0.9f+0.2f, t*0.2f+0.2f, -t*0.3f+0.1f);		// wueste
				AFact1 = new Vector3(t*0.7f+0.5f, t*0.2f+0.5f, -t*0.2f+0.5f);	// horizont

			}
			else
			{
				AFact0 = new Vector3(t*0.6f+0.5f, t*0.2f+0.6f, -t*0.2f+0.75f);
				AFact1 = AFact0;
			}
			if (sunPitchAngle<0)
			{
				AFact0 = AFact0 + new Vector3(s*0.5f, s*0.01f, -s*0.5f);
				AFact1 = AFact1 + new Vector3(s*0.5f, s*0.01f, -s*0.5f);
			}
		}

		/// <summary>
		/// Must run after CreateEffect. Any exception, including one from a null effect, is caught
		/// and ignored, so the remaining parameters are not updated for that draw.
		/// </summary>
		public void UpdateEffect(Camera camera, LightProperties light, Counter counter)
		{
			try
			{
				// the translation of the skyBox to the camera position has to be done first;
				// otherwise the skybox would appear at the origin
				Vector3 posXZ = new Vector3(camera.pos.X,0f,camera.pos.Z);
				// Only X and Z follow the camera, so the dome stays centred at height 0 while the
				// viewer moves.
				effect.SetValue("WVP", Matrix.Translation(posXZ) * camera.viewProj);
				effect.SetValue("lightVec", FMath.Vector3To4Vec( light.sunVec));

				float saturatedArg, saturatedArg2;
				Vector3 AFact0 = new Vector3();
				Vector3 AFact1 = new Vector3();
				CalcSkyArgs(light.sunPitchAngle, out saturatedArg, out saturatedArg2, out AFact0, out AFact1);
				if (courseChangeFactor>0.001f)
				{
					// ein anderer parcours ist aktiv: zb wenn 300m parcours aktiv, aber
					// noch nicht alle 3 skyboxen der 1. box gewechselt haben
					float prevSaturatedArg, prevSaturatedArg2;
					Vector3 prevAFact0 = new Vector3();
					Vector3 prevAFact1 = new Vector3();
					// The previous course's values come from CalcSkyArgs by changing the static
					// courseIndexNum for one call and then restoring it. Course 0 is compared with
					// itself.
					int saveCourseIndexNum = courseIndexNum;
					courseIndexNum--;
					if (courseIndexNum<0) courseIndexNum=0;
					CalcSkyArgs(light.sunPitchAngle, out prevSaturatedArg, out prevSaturatedArg2, out prevAFact0, out prevAFact1);
					courseIndexNum = saveCourseIndexNum;

					// Linear blend. For example, a factor of 0.25 gives 0.25*current +
					// 0.75*previous.
					saturatedArg = courseChangeFactor*saturatedArg+(1-courseChangeFactor)*prevSaturatedArg;
					saturatedArg2 = courseChangeFactor*saturatedArg2+(1-courseChangeFactor)*prevSaturatedArg2;
					AFact0 = courseChangeFactor*AFact0+(1-courseChangeFactor)*prevAFact0;
					AFact1 = courseChangeFactor*AFact1+(1-courseChangeFactor)*prevAFact1;
				}
				effect.SetValue("saturatedArg", saturatedArg);
				effect.SetValue("saturatedArg2", saturatedArg2);
				effect.SetValue("AFact0", FMath.Vector3To4Vec(AFact0));
				effect.SetValue("AFact1", FMath.Vector3To4Vec(AFact1));
				effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
				effect.SetValue("A", light.hazeDensity);
				effect.SetValue("H", light.hazeHeight);
				effect.SetValue("hazeColor", light.hazeColor);

			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Returns early until the buffers exist and are not disposed. CreateEffect must already
		/// have run. Each pass rebinds the stream and the indices and draws all triangleCount
		/// triangles as one list.
		/// </summary>
		public void DrawSky(Device device)
		{
			// Uses short-circuit ||, so a null vertexBuffer never reaches .Disposed.
			if ((vertexCount <= 0) || (triangleCount <= 0) || (vertexBuffer == null) ||
				(vertexBuffer.Disposed))
				return;

			device.VertexDeclaration = vertexDeclaration;

			int passes = effect.Begin(0);
			for(int pass = 0; pass < passes; pass++)
			{
				effect.BeginPass(pass);
				device.SetStreamSource(0, vertexBuffer, 0);
				device.Indices = indexBuffer;
				device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, vertexCount, 0, triangleCount);
				effect.EndPass();
			}
			effect.End();
		}
	}
}

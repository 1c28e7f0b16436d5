/*
 * Builds and draws a plain, untextured floor plane with a two-component vertex format. CalcGrid
 * stores only the X and Z of each lattice point and feeds the bounding box using the fixed height.
 * FillVertexBuffer copies those points into the vertex buffer and writes two triangles per grid
 * cell, so CalcGrid must run first. UpdateEffect sends every value each frame, including the
 * height as a separate parameter.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectSound;

namespace RollinCoaster
{
	public class FloorobjectSimple : GenericSceneObject
	{
		// std params
		public Vector3 position;
		public Vector2 size;
		public float colorDepthFactor;
		public float alphaDepthFactor;
		public float colorDepthMax;
		public ColorValue color;
		public int numGrids;
		public Vector2[,] grid;

		public FloorobjectSimple(float xSize, float zSize, float height, LightProperties light)
		{
			// This uses the same footprint as the water plane: -4·size to +5·size on each axis.
			position = new Vector3(-xSize*4, height, -zSize*4);					// center convention
			size = new Vector2(xSize*9, zSize*9);								// 1.2.0. change
			// 50 per side gives 2500 vertices, 4802 triangles and 14406 indices, which stays well
			// within short indices.
			numGrids = 50;														// more grids to compensate change
			triangleCount = (numGrids-1)*(numGrids-1)*2;
			vertexCount = numGrids*numGrids;
			indicesCount = triangleCount*3;
			grid = new Vector2[numGrids, numGrids];
			effectFilename = "pos2floortech.fx";								// effect
			color = new ColorValue(20, 27, 35);
			vertexType = typeof(UserVertexFormats.Position2);
			vertexFormat = UserVertexFormats.Position2.FVF;
			elements = UserVertexFormats.Position2.elements;
			vertexSizePerVertex = UserVertexFormats.Position2.sizePerVert;
		}

		public void CalcGrid()
		{
			// calc aabb
			AABB = new AxisAlignedBoundingBox();
			// ---
			for(int x = 0; x < numGrids; x++)
			{
				float xPart = ((float)x / (float)(numGrids-1)) * size.X;
				for(int z = 0; z < numGrids; z++)
				{	// swap z and y
					// The Vector2 holds world X and Z; the height is not stored per vertex and
					// goes to the shader as "height".
					grid[x, z] = new Vector2(position.X + xPart, position.Z + ((float)z / (float)(this.numGrids-1)) * size.Y); 
					AABB.CheckForMaxMin(new Vector3(grid[x, z].X, position.Y, grid[x, z].Y));
				}
			}
		}
		public void FillVertexBuffer()
		{
			int count = 0;
			UserVertexFormats.Position2[] vertArray = (UserVertexFormats.Position2[])vertexBuffer.Lock(0, 0);
			for(int x = 0; x < numGrids; x++)
			{
				for(int z = 0; z < numGrids; z++)
				{
					// The x-major order matches the x·numGrids + z index formula below.
					vertArray[count++].position = grid[x, z];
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
		public override void UpdateEffect(Camera camera, LightProperties light, Counter counter)
		{
			try
			{
				// trivial values
				effect.SetValue("viewProj", camera.viewProj);
				// The floor turns black whenever the light reports being underwater; otherwise it
				// uses the colour set in the constructor.
				if(light.isUnderWater) effect.SetValue("floorColor", new ColorValue(0,0,0));
				else effect.SetValue("floorColor", color);
				effect.SetValue("height", position.Y);
				effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
				effect.SetValue("fogColor", light.fogColor);
				effect.SetValue("fogStart", light.fogStart);
				effect.SetValue("fogRange", light.fogRange);
				// gas
				effect.SetValue("A", light.hazeDensity);
				effect.SetValue("H", light.hazeHeight);
				effect.SetValue("hazeColor", light.hazeColor);
			}
			catch(Exception)
			{
			}
		}
	}
}

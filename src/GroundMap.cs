using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Key = Microsoft.DirectX.DirectInput.Key;
using KeyboardState = Microsoft.DirectX.DirectInput.KeyboardState;

namespace RollinCoaster {
	//
	public class GroundMap {
		/// <summary>
		/// Sizes surfaceTex and bounds the LoadTextures loop; UpdateEffect reads slots 0, 1 and 2,
		/// so it has to be at least 3.
		/// </summary>
		public int numSurfaceTex = 3;
		public Texture[] surfaceTex;
		/// <summary>
		/// Sent to the effect as "tileScale"; the constructor sets it to 16 again.
		/// </summary>
		public float textureTileScale = 16.0f;
		/// <summary>
		/// Sent to the effect as "colorDeepWater".
		/// </summary>
		public ColorValue deepWaterColor;
		public Texture waterDepthTexture;

		/// <summary>
		/// Set to true by FillVertexBufferDistantMap.
		/// </summary>
		public bool isDistantMap = false;

		// for the snow, grass and volcano effect
		public float volcanoAshAmount;
		/// <summary>
		/// The five colour vectors below are sent to the effect as 4-vectors by
		/// UpdateEffectGroundModifiers and are changed by ChangeModifiers, SetGroundColors and
		/// NudgeGroundColors.
		/// </summary>
		public Vector3 rock0ColorMod;
		public Vector3 rock1ColorMod;
		public Vector3 rock2ColorMod;
		public Vector3 grassColorModAdd;
		public Vector3 grassColorModFac;

		/// <summary>
		/// Vertex counts of the full-detail grid; "Cols" runs along image width and world X and is
		/// the first index of heightmap, "Rows" runs along image height and world Z.
		/// </summary>
		public int numRowsFine;
		public int numColsFine;
		/// <summary>
		/// Coarse counts, set in GenerateSubGrid as ceil(fine / coarseDivider) + 1.
		/// </summary>
		public int numRowsCoarse;
		public int numColsCoarse;

		/// <summary>
		/// Heights as 0..65535, indexed [column, row]; Heightmap() scales them to 0..maxHeight in
		/// world units.
		/// </summary>
		public ushort[,] heightmap;
		public float maxHeight;
		public string filename;
		/// <summary>
		/// Spacing between neighbouring vertices in world units, size / (count - 1), so the first
		/// and last vertex lie exactly sizeX (or sizeZ) apart.
		/// </summary>
		public float dx;
		public float dz;
		/// <summary>
		/// Added to vertex positions in FillVertexBuffer and subtracted again in Height;
		/// FillVertexBufferDistantMap sets them from the level's mapping of the map origin.
		/// </summary>
		public float offsetX;
		public float offsetZ;
		public float sizeX;
		public float sizeZ;

		/// <summary>
		/// Set to true by every method that changes a shader coefficient or colour modifier.
		/// </summary>
		public bool isGroundModifiersHasChanged = true;
		/// <summary>
		/// Created in GenerateSubGrid; every method that uses buffers or the effect needs that call
		/// first.
		/// </summary>
		public SubGrid subGrid;

		public int coarseDivider; // value of N for a coarse level of grid with such a factor
		/// <summary>
		/// Cleared by CreateVertexBuffer and set by FillVertexBufferDistantMap once it has lowered
		/// the index counts for removed quads.
		/// </summary>
		public bool isAlreadyRemoved;

		// sub-grid division (for grids that are too big) - fine
		public int[,] coarseSubCellRows;
		/// <summary>
		/// Per-tile vertex counts along each axis, filled by GenerateSubGrid and read when counting
		/// and filling the buffers.
		/// </summary>
		public int[,] coarseSubCellCols;
		public int[,] fineSubCellRows;
		public int[,] fineSubCellCols;

		/// <summary>
		/// The image is sampled every deSampleFactor-th pixel in both directions.
		/// </summary>
		public int deSampleFactor;

		//
		public GroundMap(float sizeX, float sizeZ, int deSampleFactor, float maxHeight, string filename) {
			// A failed load is caught; the message box appears only when GameSetup.DEBUG is set.
			this.deSampleFactor = deSampleFactor;

			// load in the height-map from a file:
			Bitmap image = null;
			filename = GameSetup.executablePath + "/" + GameSetup.texturePath + "/heightmaps/" + filename;
			try {
				image = new Bitmap(filename);
			} catch (Exception e) {
				if(GameSetup.DEBUG) MessageBox.Show("Error loading heightmap: " + filename + "\n" + e.Message);
			}

			// Integer division drops leftover pixels, e.g. a 1025-pixel-wide image with
			// deSampleFactor 4 gives 256 columns.
			numColsFine = image.Width / deSampleFactor;
			numRowsFine = image.Height / deSampleFactor;

			heightmap = new ushort[numColsFine, numRowsFine];

			for (int z = 0; z < numColsFine; z++) {
				for (int x = 0; x < numRowsFine; x++) {
					// Only red is read; each red step is 257 height units, since 65535 / 255 =
					// 257, so red 128 gives 32896.
					Color c = image.GetPixel(z * deSampleFactor, x * deSampleFactor);
					float y = c.R / 255.0f;
					heightmap[z, x] = (ushort)(65535.0f * y);
				}
			}

			offsetX = 0.0f;
			offsetZ = 0.0f;
			this.sizeX = sizeX;
			this.sizeZ = sizeZ;
			textureTileScale = 16.0f;
			this.maxHeight = maxHeight;

			// Example: sizeX 1000 with 256 columns gives dx = 1000 / 255, about 3.92 units per
			// vertex.
			dx = sizeX / (float)(numColsFine - 1);
			dz = sizeZ / (float)(numRowsFine - 1);

			surfaceTex = new Texture[numSurfaceTex];

			// Scratch values that the height queries overwrite on every call.
			p0 = new Vector3();
			p1 = new Vector3();
			p2 = new Vector3();
			plane = new Plane();

			// Default colouring coefficients; SetGroundColors or ChangeModifiers replace them.
			snowK = 2.15f;
			snowM = -0.37f;
			grassK = 2.45f;
			grassM = 0.92f;
			beachK = 13.5f;
			beachM = 0.06f;
			snowSlopeK = 3.25f;
			snowSlopeM = -0.50f;
			grassSlopeK = 3.00f;
			grassSlopeM = -0.48f;

			isGroundModifiersHasChanged = true;

			deepWaterColor = new ColorValue(20 , 27, 35, 255);
			rock0ColorMod = new Vector3(1.3f, 1.0f, 0.7f);
			rock1ColorMod = new Vector3(1.3f, 1.0f, 0.7f);
			rock2ColorMod = new Vector3(1.3f, 1.0f, 0.7f);
			grassColorModAdd = new Vector3(0.35f, 0.6f, 0.3f);
			grassColorModFac = new Vector3(0.3f, 0.2f, 0.07f);
			volcanoAshAmount = 9.0f;
		}

		/// <summary>
		/// Box-filters the interior with a width x width window and writes the results back only
		/// after every cell is averaged, so each average reads unfiltered neighbours.
		/// </summary>
		public void SmoothMap(int width) {
			// uint sums cannot overflow here: even a 101 x 101 window of 65535 values is about
			// 6.7e8.
			uint[,] tempMap = new uint[numColsFine, numRowsFine];

			if (FMath.Remainder(width / 2.0f) < 0.01f) width--; // keep it odd

			// The width is kept between 3 and the smaller grid dimension.
			if (width < 3) width = 3;
			if (width > numColsFine || width > numRowsFine) width = Math.Min(numColsFine, numRowsFine);

			// Example: width 5 gives filtsize 2, a 5 x 5 window and 25 samples, which is the
			// divisor counted in average.
			int filtsize = (int)Math.Floor(width / 2.0f);

			// Only cells at least filtsize from every edge are written into tempMap. The copy
			// below writes back only those cells, so the edge cells keep their heights.
			for (int z = filtsize; z < numColsFine - filtsize; z++) {
				for (int x = filtsize; x < numRowsFine - filtsize; x++) {
					uint average = 0;
					for (int i = -filtsize; i <= filtsize; i++) {
						for (int j = -filtsize; j <= filtsize; j++) {
							tempMap[z, x] += heightmap[z + i, x + j];
							average++;
						}
					}
					tempMap[z, x] = tempMap[z, x] / average;
				}
			}

			for (int z = filtsize; z < numColsFine - filtsize; z++) {
				for (int x = filtsize; x < numRowsFine - filtsize; x++) {
					heightmap[z, x] = (ushort)(tempMap[z, x]);
				}
			}
		}

		/// <summary>
		/// Blends a tiled overlay image into the heightmap; worldHeightFraction is the share kept
		/// from the current height, so 1 leaves the map unchanged and 0 replaces it fully.
		/// </summary>
		public void AddRepetedOverlay(float worldHeightFraction, int tileFactor, string filename) {
			Bitmap image = null;

			filename = GameSetup.executablePath + "/" + GameSetup.texturePath + "/heightmaps/" + filename;
			try {
				image = new Bitmap(filename);
			} catch (Exception e) {
				if(GameSetup.DEBUG) MessageBox.Show("Error loading heightmap: " + filename + "\n" + e.Message);
			}

			for (int z = 0; z < numColsFine; z++) {
				// The fractional part of the tile position picks the overlay pixel. Example:
				// tileFactor 4 and 257 columns, z = 96 gives 1.5 tiles, so i is halfway across the
				// image; the last column lands on a whole number and samples pixel 0 again.
				float tileRelX = ((float)z / (float)(numColsFine - 1)) * tileFactor;
				int i = (int)((tileRelX - FMath.Floor(tileRelX)) * (image.Width - 1));

				for (int x = 0; x < numRowsFine; x++) {
					float tileRelZ = ((float)x / (float)(numRowsFine - 1)) * tileFactor;
					int j = (int)((tileRelZ - FMath.Floor(tileRelZ)) * (image.Height - 1));

					Color c = image.GetPixel(i, j);
					// Multiplies the three channels, so white gives 255^3 / 256^3, about 0.988,
					// and any zero channel gives 0.
					float heightOverlayFrac = ((float)c.R * (float)c.G * (float)c.B) / (256.0f * 256.0f * 256.0f);

					float newHeight = heightmap[z, x] * worldHeightFraction + heightOverlayFrac * 65535.0f * (1.0f - worldHeightFraction);

					// Only the upper limit is clamped before the ushort cast.
					if (newHeight > 65535.0f) newHeight = 65535.0f;
					heightmap[z, x] = (ushort)newHeight;
				}
			}
		}

		/// <summary>
		/// Replaces or blends every height with a bilinear sample from a window of a world bitmap,
		/// centred on (worldX, worldZ) in 0..255 map units and 255 / worldMapSizeFactor units wide.
		/// </summary>
		public void AddWorldMap(float worldX, float worldZ, string worldFilename, bool isMakeMean) {
			float fracToWorld = 0.96f;

			// load in the world map:
			float worldMapSizeFactor = GameSetup.worldMapSizeFactor;
			// Window example: worldMapSizeFactor 4 and worldX 128 give xm running from 96.125 at
			// the first column to 159.875 at the last.
			Bitmap imageWorld = null;
			worldFilename = GameSetup.executablePath + "/" + GameSetup.texturePath + "/heightmaps/" + worldFilename;
			try {
				imageWorld = new Bitmap(worldFilename);
			} catch (Exception e) {
				if(GameSetup.DEBUG) MessageBox.Show("Error loading world heightmap: " + worldFilename + "\n" + e.Message);
			}
			float bitmapSizeXM = imageWorld.Width; // in pixels
			float bitmapSizeZM = imageWorld.Height; // in pixels

			// conversion from bitmap in pixels to metres, assume 1:1 ratio
			float dbx = 255.0f / ((float)bitmapSizeXM - 1.0f); // pixels to metres
			// For a 256-pixel bitmap dbx and dbz are 1, so the divisions in the interpolation
			// below leave plain linear weights.
			float dbz = 255.0f / ((float)bitmapSizeZM - 1.0f); // pixels to metres

			bool isOutOfRangeX = false;
			bool isOutOfRangeZ = false;
			for (int z = 0; z < numColsFine; z++) {

				// x,z is our interpolated space in the internal heightmap
				// convert x,z to xm,zm in the big game world
				float xm = (z / (numColsFine - 1.0f)) / worldMapSizeFactor * 255.0f + worldX - (255.0f / worldMapSizeFactor / 2.0f);

				// convert xm, zm to fraction (fx,zx) of the big world bitmap
				float fx = xm / 255.0f * ((float)bitmapSizeXM - 1.0f);

				// interpolate from fx to xmm
				int imap = (int)FMath.Floor(fx);
				// Pixel indices above 254 or below 0 count as out of range and give height 0, so
				// imapp = imap + 1 is at most 255.
				isOutOfRangeX = false;
				if (imap > 254) { isOutOfRangeX = true; }
				if (imap < 0) { isOutOfRangeX = true; }
				int imapp = imap + 1;
				float fxP = fx - imap;

				for (int x = 0; x < numRowsFine; x++) {
					// x,z is our interpolated space in the internal heightmap
					// convert x,z to xm,zm in the big game world
					float zm = (x / (numRowsFine - 1.0f)) / worldMapSizeFactor * 255.0f + worldZ - (255.0f / worldMapSizeFactor / 2.0f);

					// convert xm, zm to fraction (fx,zx) of the big world bitmap
					float fz = zm / 255.0f * ((float)bitmapSizeZM - 1.0f);

					// interpolate from fx to xmm
					int jmap = (int)FMath.Floor(fz);
					// Same range rule for the second axis.
					isOutOfRangeZ = false;
					if (jmap > 254) { isOutOfRangeZ = true; }
					if (jmap < 0) { isOutOfRangeZ = true; }
					int jmapp = jmap + 1;
					float fzP = fz - jmap;

					float worldY = 0.0f;
					if (isOutOfRangeX || isOutOfRangeZ) {
						worldY = 0.0f;
					} else {
						// sample the bitmap
						Color p00 = imageWorld.GetPixel(imap, jmap);
						// The four corners of the pixel cell that holds (fx, fz).
						Color p01 = imageWorld.GetPixel(imap, jmapp);
						Color p10 = imageWorld.GetPixel(imapp, jmap);
						Color p11 = imageWorld.GetPixel(imapp, jmapp);

						// p0 and p1 interpolate along X on the two rows, pp between them along Z,
						// giving red 0..255 that is normalised to 0..1.
						float p0 = ((float)p10.R - (float)p00.R) / dbx * fxP + p00.R;
						float p1 = ((float)p11.R - (float)p01.R) / dbx * fxP + p01.R;
						float pp = (p1 - p0) / dbz * fzP + p0;
						worldY = pp / 255.0f;

					}

					float final = 0.0f;
					if (isMakeMean) {
						// Keeps 4% of the local relief centred on mid-height and takes 96% from
						// the world map. Example: local 65535 and world 0.5 give 32767.5 x 0.04 +
						// 32767.5 x 0.96 = 32767.5.
						final = (heightmap[z, x] - 32767.5f) * (1.0f - fracToWorld) + worldY * 65535.0f * fracToWorld;
					} else {
						final = worldY * 65535.0f;
					}
					// The local term can be negative, so both ends are clamped before the cast.
					if (final > 65535.0f) final = 65535.0f;
					if (final < 0.0f) final = 0.0f; // prevent wrap-around

					heightmap[z, x] = (ushort)final;
				}
			}
		}

		/// <summary>
		/// Indices outside the grid return 0; inside, 65535 maps to maxHeight.
		/// </summary>
		public float Heightmap(int ix, int iz) {
			if (ix >= numColsFine || ix < 0 || iz >= numRowsFine || iz < 0)
				return 0.0f;
			else
				return heightmap[ix, iz] / 65535.0f * maxHeight;
		}

		/// <summary>
		/// Splits the grid into subGridCols x subGridRows tiles and records vertex counts per tile
		/// for the fine and coarse levels.
		/// </summary>
		public void GenerateSubGrid(int coarseDivider, int subGridCols, int subGridRows) {
			this.coarseDivider = coarseDivider;

			// 1 sub-grid is no sub-gridding:
			subGrid = new SubGrid(subGridCols, subGridRows);
			// Settings SubGrid reads when it creates and draws buffers; isUseMini decides whether
			// coarse buffers are counted and filled.
			subGrid.isUseMini = GameSetup.isUseMini;
			subGrid.usageName = "ground";
			subGrid.isIndexBuffered = true;
			coarseSubCellRows = new int[subGridCols, subGridRows];
			coarseSubCellCols = new int[subGridCols, subGridRows];
			fineSubCellRows = new int[subGridCols, subGridRows];
			fineSubCellCols = new int[subGridCols, subGridRows];

			// discount top and right edges
			for (int i = 0; i < subGrid.subGridCols; i++) {
				// Each tile but the last gets one extra vertex shared with the next tile. Example:
				// 257 columns in 4 tiles gives 65, 65, 65 and 64 vertices, starting at 0, 64, 128
				// and 192, so the last tile ends at index 255.
				int widthVerts;
				if (i < subGrid.subGridCols - 1)
					widthVerts = numColsFine / subGrid.subGridCols + 1;
				else
					widthVerts = numColsFine / subGrid.subGridCols;
				for (int j = 0; j < subGrid.subGridRows; j++) {
					int heightVerts;
					if (j < subGrid.subGridRows - 1)
						heightVerts = numRowsFine / subGrid.subGridRows + 1;
					else
						heightVerts = numRowsFine / subGrid.subGridRows;


					fineSubCellCols[i, j] = widthVerts;
					fineSubCellRows[i, j] = heightVerts;
				}
			}

			// for the N-reduced-level of detail (1 for no-detail, 2 for 50%, 4 for 25% lots-of-detail, 
			// discount the top and right edges
			numColsCoarse = (int)(FMath.Ceil((float)numColsFine / (float)coarseDivider)) + 1;
			// Example: 257 columns with coarseDivider 4 give ceil(64.25) + 1 = 66 coarse columns.
			numRowsCoarse = (int)(FMath.Ceil((float)numRowsFine / (float)coarseDivider)) + 1;
			// Both branches give every coarse tile count / tiles + 1 vertices, e.g. 66 / 4 + 1 =
			// 17, starting at multiples of 16.
			for (int i = 0; i < subGrid.subGridCols; i++) {
				int widthVerts;
				if (i < subGrid.subGridCols - 1)
					widthVerts = numColsCoarse / subGrid.subGridCols + 1;
				else
					widthVerts = numColsCoarse / subGrid.subGridCols + 1;
				for (int j = 0; j < subGrid.subGridRows; j++) {
					int heightVerts;
					if (j < subGrid.subGridRows - 1)
						heightVerts = numRowsCoarse / subGrid.subGridRows + 1;
					else
						heightVerts = numRowsCoarse / subGrid.subGridRows + 1;

					coarseSubCellCols[i, j] = widthVerts;
					coarseSubCellRows[i, j] = heightVerts;
				}
			}
		}

		/// <summary>
		/// Stops at the first texture that fails to load and returns false, leaving earlier slots
		/// filled; surfaceTexNames needs at least numSurfaceTex names.
		/// </summary>
		public bool LoadTextures(Device device, string[] surfaceTexNames) {
			for (int i = 0; i < numSurfaceTex; i++) {
				Texture tN = CommonTasks.LoadTexture(device, surfaceTexNames[i]);
				if (tN == null)
					return false;
				surfaceTex[i] = tN;
			}

			return true;
		}

		/// <summary>
		/// value is in world units; value = maxHeight / 2 stores 32767 everywhere.
		/// </summary>
		public void GenerateBlankHeightMap(float value) {
			for (int z = 0; z < numColsFine; z++) {
				for (int x = 0; x < numRowsFine; x++) {
					heightmap[z, x] = (ushort)(value / maxHeight * 65535.0f);
				}
			}
		}

		/// <summary>
		/// Grayscale depth image: each pixel is water depth over waterHeight times 255, so ground
		/// at height 0 is 255 and ground at or above the water is black.
		/// </summary>
		public Bitmap GenerateDepthBMPFromHeight(float waterHeight) {
			Bitmap bitmap = new Bitmap(numColsFine, numRowsFine, PixelFormat.Format32bppArgb);

			float[,] localArr = new float[numColsFine, numRowsFine];
			float maxVal = 0.0f;
			for (int z = 0; z < numColsFine; z++) {
				for (int x = 0; x < numRowsFine; x++) {
					if (Heightmap(z, x) < waterHeight) {
						localArr[z, x] = waterHeight - Heightmap(z, x);
					} else {
						localArr[z, x] = 0.0f;
					}
					if (localArr[z, x] > maxVal)
						maxVal = localArr[z, x];
				}
			}
			for (int z = 0; z < numColsFine; z++) {
				for (int x = 0; x < numRowsFine; x++) {
					localArr[z, x] = localArr[z, x] / waterHeight * 255.0f; 
					bitmap.SetPixel(z, x, Color.FromArgb((int)(localArr[z, x]), (int)(localArr[z, x]), (int)(localArr[z, x])));
				}
			}

			return bitmap;
		}
		/// <summary>
		/// Same depth image, but scaled so the deepest point is 255, then saved under the
		/// heightmaps folder. The returned maxVal is the world depth of white; with no water at all
		/// it is 0 and the image is black.
		/// </summary>
		public float GenerateDepthBMPFromHeight(float waterHeight, string outFileName) {
			Bitmap bitmap = new Bitmap(numColsFine, numRowsFine);

			float[,] localArr = new float[numColsFine, numRowsFine];
			float maxVal = 0.0f;
			for (int z = 0; z < numColsFine; z++) {
				for (int x = 0; x < numRowsFine; x++) {
					if (Heightmap(z, x) < waterHeight) {
						localArr[z, x] = waterHeight - Heightmap(z, x);
					} else {
						localArr[z, x] = 0.0f;
					}
					if (localArr[z, x] > maxVal)
						maxVal = localArr[z, x];
				}
			}
			for (int z = 0; z < numColsFine; z++) {
				for (int x = 0; x < numRowsFine; x++) {
					localArr[z, x] = maxVal > 0.0f ? localArr[z, x] / maxVal * 255.0f : 0.0f; 
					bitmap.SetPixel(z, x, Color.FromArgb((int)(localArr[z, x]), (int)(localArr[z, x]), (int)(localArr[z, x])));
				}
			}
			outFileName = GameSetup.executablePath + "/" + GameSetup.texturePath + "/heightmaps/" + outFileName;
			try {
				bitmap.Save(outFileName);
			} catch (Exception e) {
				if(GameSetup.DEBUG) MessageBox.Show("Error saving heightmap: " + outFileName + "\n" + e.Message);
			}
			return maxVal;
		}

		/// <summary>
		/// Safe to call before GenerateSubGrid, since a null subGrid is skipped.
		/// </summary>
		public void DisposeVertexBuffer() {
			if (subGrid != null) {
				subGrid.DisposeVertexIndexBuffers();
			}
		}
		/// <summary>
		/// Turns the per-tile vertex counts from GenerateSubGrid into index, vertex and triangle
		/// counts, then lets subGrid create buffers of those sizes.
		/// </summary>
		public void CreateVertexBuffer(Device device, VertexDeclaration decl) {
			// need counting loop for sub-divided grids
			for (int i = 0; i < subGrid.subGridCols; i++) {					// for further sub-division
				for (int j = 0; j < subGrid.subGridRows; j++) {				// for further sub-division

					// Each quad is two triangles of three indices. Example: a 65 x 65 tile has 64
					// x 64 x 6 = 24576 indices, 4225 vertices and 8192 triangles.
					subGrid.fineIndicesCount[i, j] = (fineSubCellCols[i, j] - 1) * (fineSubCellRows[i, j] - 1) * 6;
					subGrid.fineVertexCount[i, j] = fineSubCellCols[i, j] * fineSubCellRows[i, j];
					subGrid.fineTriangleCount[i, j] = (fineSubCellCols[i, j] - 1) * (fineSubCellRows[i, j] - 1) * 2;

					if (subGrid.isUseMini) {
						subGrid.coarseIndicesCount[i, j] = (coarseSubCellCols[i, j] - 1) * (coarseSubCellRows[i, j] - 1) * 6;
						subGrid.coarseVertexCount[i, j] = coarseSubCellCols[i, j] * coarseSubCellRows[i, j];
						subGrid.coarseTriangleCount[i, j] = (coarseSubCellCols[i, j] - 1) * (coarseSubCellRows[i, j] - 1) * 2;
					}
				} // end reduce system de-sub-gridder loop
			} // end sub-gridder loop

			// Buffers are created from the counts just set, so the counts must be final before
			// this call.
			subGrid.CreateVertexBuffer(device, typeof(UserVertexFormats.PNTvertex), UserVertexFormats.PNTvertex.FVF, decl);
			// create index arrays
			subGrid.CreateIndexBuffer(device);

			// Lets the next FillVertexBufferDistantMap lower the new counts again for removed
			// quads.
			isAlreadyRemoved = false;
		}

		public void FillVertexBuffer() {
			FillVertexBuffer(false, null);
		}
		//
		public void FillVertexBufferDistantMap(Track level, bool isRemoveInside) {
			// Builds the far-terrain mesh in level space, where map coordinates 0..255 are placed
			// by level.Map2Level; quads whose six corners all lie in removeBox are left out when
			// isRemoveInside is set.
			isDistantMap = true;

			// offsetX and offsetZ take the level position of the map origin, so Height subtracts
			// it later.
			Vector3 offsetPos = level.Map2Level(new Vector3(0,0,0));
			offsetX = offsetPos.X;
			offsetZ = offsetPos.Z;
			Vector3[,] pos = new Vector3[numColsFine, numRowsFine];
			Vector3[,] normal = new Vector3[numColsFine, numRowsFine];
			Vector2[,] tex = new Vector2[numColsFine, numRowsFine];

			// Converts grid indices to 0..255 map units, e.g. 257 columns give 255 / 256 per step.
			float USscale = 255.0f / ((float)(numColsFine) - 1);
			float VSscale = 255.0f / ((float)(numRowsFine) - 1);
			Vector3 tempMapPos = new Vector3();
			// Built from the corners (worldXSize, 0, worldZSize) and (0, 0, 0); only X and Z are
			// tested.
			AxisAlignedBoundingBox removeBox = new AxisAlignedBoundingBox(
				new Vector3(GameSetup.worldXSize, 0, GameSetup.worldZSize), 
				new Vector3(0, 0, 0));

			for (int i = 0; i < numColsFine; i++) {
				for (int j = 0; j < numRowsFine; j++) {
					tempMapPos.X = (float)i * USscale;
					tempMapPos.Z = (float)j * VSscale;
					pos[i, j] = level.Map2Level(tempMapPos);
					pos[i, j].Y = Heightmap(i, j);

					tex[i,j] = new Vector2((float)i / (float)(numColsFine - 1), (float)j / (float)(numRowsFine - 1));
				}
			}

			// Face normal from the cell's corner and its two neighbours, negated for orientation;
			// the last row and column have no cell and point up.
			for (int i = 0; i < numColsFine; i++) {
				for (int j = 0; j < numRowsFine; j++) {
					if (i < numColsFine - 1 && j < numRowsFine - 1) {
						normal[i, j] = -FMath.CalcNormal(pos[i, j], pos[i + 1, j], pos[i, j + 1]);
					} else {
						normal[i, j] = FMath.Up();
					}
				}
			}

			// redefine all normals as the average of the 4 adjacent faces
			if (GameSetup.isSmoothNormals) {
				// Runs only over interior vertices and in place, so the [i-1] and [j-1] terms are
				// already averaged when read.
				for (int i = 1; i < numColsFine - 1; i++) {
					for (int j = 1; j < numRowsFine - 1; j++) {
						normal[i, j] = 0.25f * (normal[i - 1, j - 1] + normal[i - 1, j] + normal[i, j - 1] + normal[i, j]);
					}
				}
			}
			

			bool isRemovedThisCall = false;
			// pointer to the grid for the loop-up
			for (int k = 0; k < subGrid.subGridCols; k++) {
				// Vertices are collected column by column, so vertex (column jjj, row kkk) sits at
				// kkk + rows x jjj, the same formula the indices use.
				for (int l = 0; l < subGrid.subGridRows; l++) {
					// in these loops, [i,j] are the overall counters
					short[] ind = new short[subGrid.fineIndicesCount[k, l]];
					// Bounding box of this tile's fine vertices, stored in subGrid.AABB.
					AxisAlignedBoundingBox aabb = new AxisAlignedBoundingBox();
					Vector3[] vertPos = new Vector3[subGrid.fineIndicesCount[k, l]];
					Vector3[] vertNorm = new Vector3[subGrid.fineVertexCount[k, l]];
					Vector2[] vertTexture = new Vector2[subGrid.fineVertexCount[k, l]];

					if (subGrid.fineIndicesCount[k, l] > 0) {
						int kounter = 0;

						for (int jjj = 0; jjj < fineSubCellCols[k, l]; jjj++) {
							// Tile k starts at k x (columns / tiles), the same stride
							// GenerateSubGrid used to size the tiles.
							int i = k * (numColsFine / subGrid.subGridCols) + jjj;
							for (int kkk = 0; kkk < fineSubCellRows[k, l]; kkk++) {
								int j = l * (numRowsFine / subGrid.subGridRows) + kkk;

								aabb.CheckForMaxMin(pos[i, j]);
								vertPos[kounter] = pos[i, j];
								vertNorm[kounter] = normal[i, j];
								vertTexture[kounter] = tex[i, j];

								// increment
								kounter++;
							}
						}

						kounter = 0;
						int intRemoved = 0;
						// Each quad at base a = kkk + rows x jjj gives triangles (a, a+1, a+rows)
						// and (a+rows, a+1, a+rows+1). Example: rows 65 gives 0, 1, 65 and 65, 1,
						// 66.
						for (int jjj = 0; jjj < fineSubCellCols[k, l] - 1; jjj++) {
							for (int kkk = 0; kkk < fineSubCellRows[k, l] - 1; kkk++) {
								// Stops writing when the index array is full.
								if (kounter < ind.Length) {
									ind[kounter] = (short)((kkk + 0) + fineSubCellRows[k, l] * (jjj + 0)); kounter++;
									ind[kounter] = (short)((kkk + 1) + fineSubCellRows[k, l] * (jjj + 0)); kounter++;
									ind[kounter] = (short)((kkk + 0) + fineSubCellRows[k, l] * (jjj + 1)); kounter++;
									ind[kounter] = (short)((kkk + 0) + fineSubCellRows[k, l] * (jjj + 1)); kounter++;
									ind[kounter] = (short)((kkk + 1) + fineSubCellRows[k, l] * (jjj + 0)); kounter++;
									ind[kounter] = (short)((kkk + 1) + fineSubCellRows[k, l] * (jjj + 1)); kounter++;

									if (isRemoveInside) {
										// remove
										Vector3 first = vertPos[ind[kounter - 6]];
										// The six vertex positions of the quad just written.
										Vector3 second = vertPos[ind[kounter - 5]];
										Vector3 third = vertPos[ind[kounter - 4]];
										Vector3 fourth = vertPos[ind[kounter - 3]];
										Vector3 fifth = vertPos[ind[kounter - 2]];
										Vector3 sixth = vertPos[ind[kounter - 1]];
										if (removeBox.IsWithinBox(first.X, first.Z) &&
											removeBox.IsWithinBox(second.X, second.Z) &&
											removeBox.IsWithinBox(third.X, third.Z) &&
											removeBox.IsWithinBox(fourth.X, fourth.Z) &&
											removeBox.IsWithinBox(fifth.X, fifth.Z) &&
											removeBox.IsWithinBox(sixth.X, sixth.Z)) {
												// Moving kounter back six lets the next quad
												// overwrite this one; entries past the last kept
												// quad stay zero.
												kounter -= 6;
												intRemoved += 6;
										}
									}
								} // end kounter if
							} // end for kkk
						} // end for jjj

						// The counts are reduced only while isAlreadyRemoved is false. It is set
						// after the first call that reduces them and cleared only by
						// CreateVertexBuffer, so later calls do not subtract again.
						if (intRemoved > 0 && !isAlreadyRemoved) {
							// Six removed indices are two triangles, so triangles fall by
							// intRemoved / 3.
							subGrid.fineIndicesCount[k,l] -= intRemoved;
							subGrid.fineTriangleCount[k, l] -= intRemoved / 3;
							isRemovedThisCall = true;
						}
						// Uploads this tile; subGrid draws only the reduced index count.
						subGrid.FillFineVertexBuffer(k, l, vertPos, vertNorm, vertTexture); 
						subGrid.FillFineIndexBuffer(k, l, ind);
						subGrid.AABB[k, l] = aabb;
					}
				} // end for l
			} // end for k
			// Set after all tiles so that every tile in this call could lower its counts.
			if (isRemovedThisCall) isAlreadyRemoved = true;
		}
		//
		public void FillVertexBuffer(bool isRemoveThatIsInside, AxisAlignedBoundingBox AABBremove) {

			// Builds both detail levels in local space: fine vertices at i x dx + offsetX and j x
			// dz + offsetZ, coarse ones taken from every coarseDivider-th fine vertex, then fills
			// every tile's buffers.
			Vector3[,] pos = new Vector3[numColsFine, numRowsFine];
			Vector3[,] normal = new Vector3[numColsFine, numRowsFine];
			Vector2[,] tex = new Vector2[numColsFine, numRowsFine];

			// Coarse arrays, sized numColsCoarse x numRowsCoarse by GenerateSubGrid.
			Vector3[,] cosPos = new Vector3[numColsCoarse, numRowsCoarse];
			Vector3[,] cosNormal = new Vector3[numColsCoarse, numRowsCoarse];
			Vector2[,] cosTex = new Vector2[numColsCoarse, numRowsCoarse];

			for (int i = 0; i < numColsFine; i++) {
				for (int j = 0; j < numRowsFine; j++) {
					// standard undistorted pos[i,j] generation:
					pos[i, j] = new Vector3((float)i * dx + offsetX, Heightmap(i, j), (float)j * dz + offsetZ);
					// Texture coordinates run 0..1 over the whole grid; the effect's tileScale
					// repeats the surface textures.
					tex[i, j] = new Vector2((float)i / (float)(numColsFine - 1), (float)j / (float)(numRowsFine - 1));
				}
			}

			// do the same for the reduced de-meshed version
			int ii = 0; int jj = 0; int offsetII = 0; int offsetJJ = 0; // counters

			// ii advances after every coarseDivider fine columns and jj after every stored row.
			// Example: 257 columns with divider 4 store fine columns 0, 4, ..., 256 at ii 0..64.
			for (int i = 0; i < numColsFine; i++) {
				offsetJJ = 0;
				jj = 0;
				for (int j = 0; j < numRowsFine; j++) {
					// store every coarseDivider-th one
					if (offsetJJ == 0 && offsetII == 0) {
						cosPos[ii, jj] = pos[i, j];
						cosTex[ii ,jj] = tex[i, j];
						jj++;
					}
					offsetJJ++;
					if (offsetJJ == coarseDivider)
						offsetJJ = 0;
				}
				offsetII++;
				if (offsetII == coarseDivider) {
					ii++;
					offsetII = 0;
				}
			}

			// re-compute edges of the coarse array
			ii = 0; jj = 0;
			// Fills the last coarse row and column from the last fine row and column, so the
			// coarse mesh reaches the map edge.
			for (int i = 0; i < numColsFine; i += coarseDivider) {
				cosPos[ii, numRowsCoarse - 1] = pos[i, numRowsFine - 1];
				cosTex[ii, numRowsCoarse - 1] = tex[i, numRowsFine - 1];
				ii++;
			}
			for (int j = 0; j < numRowsFine; j += coarseDivider) {
				cosPos[numColsCoarse - 1, jj] = pos[numColsFine - 1, j];
				cosTex[numColsCoarse - 1, jj] = tex[numColsFine - 1, j];
				jj++;
			}
			// The far corner is set explicitly from the fine corner.
			cosPos[numColsCoarse - 1, numRowsCoarse - 1] = pos[numColsFine - 1, numRowsFine - 1];
			cosTex[numColsCoarse - 1, numRowsCoarse - 1] = tex[numColsFine - 1, numRowsFine - 1];

			// Same face-normal rule as the distant map: negated cell normal, up at the last row
			// and column.
			for (int i = 0; i < numColsFine; i++) {
				for (int j = 0; j < numRowsFine; j++) {
					if (i < numColsFine - 1 && j < numRowsFine - 1) {
						normal[i, j] = -FMath.CalcNormal(pos[i, j], pos[i + 1, j], pos[i, j + 1]);
					} else {
						normal[i, j] = FMath.Up();
					}
				}
			}

			// redefine all normals as the average of the 4 adjacent faces
			if (GameSetup.isSmoothNormals) {
				// Runs in place up to the last row and column, so earlier neighbours are read
				// after they have been averaged.
				for (int i = 1; i < numColsFine; i++) {
					for (int j = 1; j < numRowsFine; j++) {
						normal[i, j] = 0.25f * (normal[i - 1, j - 1] + normal[i - 1, j] + normal[i, j - 1] + normal[i, j]);
					}
				}
			}

			// do the same for the reduced version
			ii = 0; jj = 0; offsetII = 0; offsetJJ = 0;

			// Picks coarse normals with the same stepping used for positions.
			for (int i = 0; i < numColsFine; i++) {
				offsetJJ = 0;
				jj = 0;
				for (int j = 0; j < numRowsFine; j++) {
					// store every coarseDivider-th one
					if (offsetJJ == 0 && offsetII == 0) {
						cosNormal[ii, jj] = normal[i, j];
						jj++;
					}
					offsetJJ++;
					if (offsetJJ == coarseDivider)
						offsetJJ = 0;
				}
				offsetII++;
				if (offsetII == coarseDivider) {
					ii++;
					offsetII = 0;
				}
			}

			// re-compute edges of the coarse array
			ii = 0; jj = 0;
			// Edge normals copied like the edge positions.
			for (int i = 0; i < numColsFine; i += coarseDivider) {
				cosNormal[ii, numRowsCoarse - 1] = normal[i, numRowsFine - 1];
				ii++;
			}
			for (int j = 0; j < numRowsFine; j += coarseDivider) {
				cosNormal[numColsCoarse - 1, jj] = normal[numColsFine - 1, j];
				jj++;
			}



			// pointer to the grid for the lookup
			for (int sgCouner = 0; sgCouner < subGrid.subGridCols; sgCouner++) {
				// Same tile layout, vertex order and quad indices as the distant-map fill, without
				// the bounds guard.
				for (int sgRouner = 0; sgRouner < subGrid.subGridRows; sgRouner++) {
					// in these loops, [i,j] are the overall counters
					short[] ind = new short[subGrid.fineIndicesCount[sgCouner, sgRouner]];
					AxisAlignedBoundingBox aabb = new AxisAlignedBoundingBox();
					Vector3[] vertPos = new Vector3[subGrid.fineIndicesCount[sgCouner, sgRouner]];
					Vector3[] vertNorm = new Vector3[subGrid.fineVertexCount[sgCouner, sgRouner]];
					Vector2[] vertTexture = new Vector2[subGrid.fineVertexCount[sgCouner, sgRouner]];

					int kounter = 0;

					for (int jjj = 0; jjj < fineSubCellCols[sgCouner, sgRouner]; jjj++) {
						int i = sgCouner * (numColsFine / subGrid.subGridCols) + jjj;
						for (int kkk = 0; kkk < fineSubCellRows[sgCouner, sgRouner]; kkk++) {
							int j = sgRouner * (numRowsFine / subGrid.subGridRows) + kkk;

							aabb.CheckForMaxMin(pos[i, j]);
							vertPos[kounter] = pos[i, j];
							vertNorm[kounter] = normal[i, j];
							vertTexture[kounter] = tex[i, j];

							// increment
							kounter++;
						}
					}

					kounter = 0;
					int intRemoved = 0;
					for (int jjj = 0; jjj < fineSubCellCols[sgCouner, sgRouner] - 1; jjj++) {
						for (int kkk = 0; kkk < fineSubCellRows[sgCouner, sgRouner] - 1; kkk++) {
							ind[kounter] = (short)((kkk + 0) + fineSubCellRows[sgCouner, sgRouner] * (jjj + 0)); kounter++;
							ind[kounter] = (short)((kkk + 1) + fineSubCellRows[sgCouner, sgRouner] * (jjj + 0)); kounter++;
							ind[kounter] = (short)((kkk + 0) + fineSubCellRows[sgCouner, sgRouner] * (jjj + 1)); kounter++;
							ind[kounter] = (short)((kkk + 0) + fineSubCellRows[sgCouner, sgRouner] * (jjj + 1)); kounter++;
							ind[kounter] = (short)((kkk + 1) + fineSubCellRows[sgCouner, sgRouner] * (jjj + 0)); kounter++;
							ind[kounter] = (short)((kkk + 1) + fineSubCellRows[sgCouner, sgRouner] * (jjj + 1)); kounter++;

							// The quad is dropped only if all six corners are inside AABBremove in
							// X and Z.
							if (isRemoveThatIsInside) {
								// remove
								Vector3 first = vertPos[ind[kounter - 6]];
								Vector3 second = vertPos[ind[kounter - 5]];
								Vector3 third = vertPos[ind[kounter - 4]];
								Vector3 fourth = vertPos[ind[kounter - 3]];
								Vector3 fifth = vertPos[ind[kounter - 2]];
								Vector3 sixth = vertPos[ind[kounter - 1]];
								if (AABBremove.IsWithinBox(first.X, first.Z) &&
									AABBremove.IsWithinBox(second.X, second.Z) &&
									AABBremove.IsWithinBox(third.X, third.Z) &&
									AABBremove.IsWithinBox(fourth.X, fourth.Z) &&
									AABBremove.IsWithinBox(fifth.X, fifth.Z) &&
									AABBremove.IsWithinBox(sixth.X, sixth.Z)) {
										kounter -= 6;
										intRemoved += 6;
								}
							}
						} // end for kkk
					} // end for jjj
					// Counts are lowered on each call that drops quads.
					if (isRemoveThatIsInside && intRemoved > 0) {
						subGrid.fineIndicesCount[sgCouner, sgRouner] -= intRemoved;
						subGrid.fineTriangleCount[sgCouner, sgRouner] -= intRemoved / 3;
					}
					subGrid.FillFineVertexBuffer(sgCouner, sgRouner, vertPos, vertNorm, vertTexture);
					subGrid.FillFineIndexBuffer(sgCouner, sgRouner, ind);
					subGrid.AABB[sgCouner, sgRouner] = aabb;
				} // end for sgRouner
			} // end for sgCouner

			// repeat for de-meshed version
			if (subGrid.isUseMini) {
				// pointer to the grid for the lookup
				for (int sgCouner = 0; sgCouner < subGrid.subGridCols; sgCouner++) {
					// Coarse tiles start at multiples of numColsCoarse / tiles and use
					// coarseSubCellCols vertices, matching GenerateSubGrid.
					for (int sgRouner = 0; sgRouner < subGrid.subGridRows; sgRouner++) {
						// in these loops, [i,j] are the overall counters
						short[] ind = new short[subGrid.coarseIndicesCount[sgCouner, sgRouner]];
						// Assigned to subGrid.AABB after the fine pass, so it replaces the fine
						// box for this tile.
						AxisAlignedBoundingBox aabb = new AxisAlignedBoundingBox();
						Vector3[] vertPos = new Vector3[subGrid.coarseVertexCount[sgCouner, sgRouner]];
						Vector3[] vertNorm = new Vector3[subGrid.coarseVertexCount[sgCouner, sgRouner]];
						Vector2[] vertTexture = new Vector2[subGrid.coarseVertexCount[sgCouner, sgRouner]];

						int kounter = 0;

						for (int jjj = 0; jjj < coarseSubCellCols[sgCouner, sgRouner]; jjj++) {
							int i = sgCouner * (numColsCoarse / subGrid.subGridCols) + jjj;
							for (int kkk = 0; kkk < coarseSubCellRows[sgCouner, sgRouner]; kkk++) {
								int j = sgRouner * (numRowsCoarse / subGrid.subGridRows) + kkk;

								aabb.CheckForMaxMin(cosPos[i, j]);
								vertPos[kounter] = cosPos[i, j];
								vertNorm[kounter] = cosNormal[i, j];
								vertTexture[kounter] = cosTex[i, j];

								// increment
								kounter++;
							}
						}

						// Same two-triangle pattern per quad, with coarse row counts as the
						// stride.
						kounter = 0;
						for (int jjj = 0; jjj < coarseSubCellCols[sgCouner, sgRouner] - 1; jjj++) {
							for (int kkk = 0; kkk < coarseSubCellRows[sgCouner, sgRouner] - 1; kkk++) {
								ind[kounter] = (short)((kkk + 0) + coarseSubCellRows[sgCouner, sgRouner] * (jjj + 0)); kounter++;
								ind[kounter] = (short)((kkk + 1) + coarseSubCellRows[sgCouner, sgRouner] * (jjj + 0)); kounter++;
								ind[kounter] = (short)((kkk + 0) + coarseSubCellRows[sgCouner, sgRouner] * (jjj + 1)); kounter++;
								ind[kounter] = (short)((kkk + 0) + coarseSubCellRows[sgCouner, sgRouner] * (jjj + 1)); kounter++;
								ind[kounter] = (short)((kkk + 1) + coarseSubCellRows[sgCouner, sgRouner] * (jjj + 0)); kounter++;
								ind[kounter] = (short)((kkk + 1) + coarseSubCellRows[sgCouner, sgRouner] * (jjj + 1)); kounter++;
							} // end for kkk
						} // end for jjj
						subGrid.FillCoarseVertexBuffer(sgCouner, sgRouner, vertPos, vertNorm, vertTexture);
						subGrid.FillCoarseIndexBuffer(sgCouner, sgRouner, ind);
						subGrid.AABB[sgCouner, sgRouner] = aabb;
					} // end for sgRouner
				} // end for sgCouner
			} // end isUseMini if
		}

		//
		public void ChangeModifiers(KeyboardState state, float dt, LightProperties light, GroundMap groundMap) {
			// Debug key controls: holding 1, 2 or 3 picks the X, Y or Z channel, Q, W, E, R or T
			// picks rock0, rock1, rock2, grass add or grass factor, and LeftShift turns an
			// increase into a decrease. Colour changes go to groundMap while the change flag is
			// set on this object.
			if (state == null)
				return;

			// Rates are per unit of dt; 0.5 x dt with dt 0.02 moves a channel by 0.01 per call.
			if (state[Key.D1]) {
				if (state[Key.Q]) { // rock0ColorMod.x
					if (state[Key.LeftShift]) {
						groundMap.rock0ColorMod.X -= 0.5f * dt;
					} else {
						groundMap.rock0ColorMod.X += 0.5f * dt;
					}
					this.isGroundModifiersHasChanged = true;
				}

				if (state[Key.W]) { // rock1ColorMod.x
					if (state[Key.LeftShift]) {
						groundMap.rock1ColorMod.X -= 0.5f * dt;
					} else {
						groundMap.rock1ColorMod.X += 0.5f * dt;
					}
					this.isGroundModifiersHasChanged = true;
				}

				if (state[Key.E]) { // rock2ColorMod.x
					if (state[Key.LeftShift]) {
						groundMap.rock2ColorMod.X -= 0.5f * dt;
					} else {
						groundMap.rock2ColorMod.X += 0.5f * dt;
					}
					this.isGroundModifiersHasChanged = true;
				}

				if (state[Key.R]) { // grassColorModAdd.x
					if (state[Key.LeftShift]) {
						groundMap.grassColorModAdd.X -= 0.5f * dt;
					} else {
						groundMap.grassColorModAdd.X += 0.5f * dt;
					}
					this.isGroundModifiersHasChanged = true;
				}

				if (state[Key.T]) { // grassColorModFac.x
					if (state[Key.LeftShift]) {
						groundMap.grassColorModFac.X -= 0.5f * dt;
					} else {
						groundMap.grassColorModFac.X += 0.5f * dt;
					}
					this.isGroundModifiersHasChanged = true;
				}
			} // end if 1

			if (state[Key.D2]) {
				if (state[Key.Q]) { // rock0ColorMod.y
					if (state[Key.LeftShift]) {
						groundMap.rock0ColorMod.Y -= 0.5f * dt;
					} else {
						groundMap.rock0ColorMod.Y += 0.5f * dt;
					}
					this.isGroundModifiersHasChanged = true;
				}

				if (state[Key.W]) { // rock1ColorMod.y
					if (state[Key.LeftShift]) {
						groundMap.rock1ColorMod.Y -= 0.5f * dt;
					} else {
						groundMap.rock1ColorMod.Y += 0.5f * dt;
					}
					this.isGroundModifiersHasChanged = true;
				}

				if (state[Key.E]) { // rock2ColorMod.y
					if (state[Key.LeftShift]) {
						groundMap.rock2ColorMod.Y -= 0.5f * dt;
					} else {
						groundMap.rock2ColorMod.Y += 0.5f * dt;
					}
					this.isGroundModifiersHasChanged = true;
				}

				if (state[Key.R]) { // grassColorModAdd.y
					if (state[Key.LeftShift]) {
						groundMap.grassColorModAdd.Y -= 0.5f * dt;
					} else {
						groundMap.grassColorModAdd.Y += 0.5f * dt;
					}
					this.isGroundModifiersHasChanged = true;
				}

				if (state[Key.T]) { // grassColorModFac.y
					if (state[Key.LeftShift]) {
						groundMap.grassColorModFac.Y -= 0.5f * dt;
					} else {
						groundMap.grassColorModFac.Y += 0.5f * dt;
					}
					this.isGroundModifiersHasChanged = true;
				}
			} // end if 2

			if (state[Key.D3]) {
				if (state[Key.Q]) { // rock0ColorMod.z
					if (state[Key.LeftShift]) {
						groundMap.rock0ColorMod.Z -= 0.5f * dt;
					} else {
						groundMap.rock0ColorMod.Z += 0.5f * dt;
					}
					this.isGroundModifiersHasChanged = true;
				}

				if (state[Key.W]) { // rock1ColorMod.z
					if (state[Key.LeftShift]) {
						groundMap.rock1ColorMod.Z -= 0.5f * dt;
					} else {
						groundMap.rock1ColorMod.Z += 0.5f * dt;
					}
					this.isGroundModifiersHasChanged = true;
				}

				if (state[Key.E]) { // rock2ColorMod.z
					if (state[Key.LeftShift]) {
						groundMap.rock2ColorMod.Z -= 0.5f * dt;
					} else {
						groundMap.rock2ColorMod.Z += 0.5f * dt;
					}
					this.isGroundModifiersHasChanged = true;
				}

				if (state[Key.R]) { // grassColorModAdd.z
					if (state[Key.LeftShift]) {
						groundMap.grassColorModAdd.Z -= 0.5f * dt;
					} else {
						groundMap.grassColorModAdd.Z += 0.5f * dt;
					}
					this.isGroundModifiersHasChanged = true;
				}

				if (state[Key.T]) { // grassColorModFac.z
					if (state[Key.LeftShift]) {
						groundMap.grassColorModFac.Z -= 0.5f * dt;
					} else {
						groundMap.grassColorModFac.Z += 0.5f * dt;
					}
					this.isGroundModifiersHasChanged = true;
				}
			} // end if 3


			// Here LeftShift raises the haze height and plain H lowers it, the opposite of the
			// colour keys.
			if (state[Key.H]) { // haze Height
				if (state[Key.LeftShift]) {
					light.hazeHeightLevel += 100.0f * dt;
					light.hazeHeightMenu += 100.0f * dt;
				} else {
					light.hazeHeightLevel -= 100.0f * dt;
					light.hazeHeightMenu -= 100.0f * dt;
				}
				isGroundModifiersHasChanged = true;
			}

			// T is also a colour key, so T with a digit held changes both the colour channel and
			// haze density.
			if (state[Key.T]) { // haze Density
				if (state[Key.LeftShift]) {
					light.hazeDensityLevel += 0.0001f * dt;
					light.hazeDensityMenu += 0.0001f * dt;
				} else {
					light.hazeDensityLevel -= 0.0001f * dt;
					light.hazeDensityMenu -= 0.0001f * dt;
				}
				isGroundModifiersHasChanged = true;
			}

			if (state[Key.Y]) { // haze Density
				if (state[Key.LeftShift]) {
					light.hazeDensityLevel += 0.001f * dt;
					light.hazeDensityMenu += 0.001f * dt;
				} else {
					light.hazeDensityLevel -= 0.001f * dt;
					light.hazeDensityMenu -= 0.001f * dt;
				}
				isGroundModifiersHasChanged = true;
			}

			// Numpad keys and +/- change the snow, grass, beach and slope K and M coefficients.
			if (state[Key.NumPad1]) { // snow K
				if (state[Key.LeftShift]) snowK -= 0.9f * dt; else snowK += 0.9f * dt;
				isGroundModifiersHasChanged = true;
			}

			if (state[Key.NumPad2]) { // snow m
				if (state[Key.LeftShift]) snowM -= 0.05f * dt; else snowM += 0.05f * dt;
				isGroundModifiersHasChanged = true;
			}

			if (state[Key.NumPad4]) { // grass K
				if (state[Key.LeftShift]) grassK -= 0.9f * dt; else grassK += 0.9f * dt;
				isGroundModifiersHasChanged = true;
			}

			if (state[Key.NumPad5]) { // grass m
				if (state[Key.LeftShift]) grassM -= 0.05f * dt; else grassM += 0.05f * dt;
				isGroundModifiersHasChanged = true;
			}

			if (state[Key.NumPad7]) { // beach K
				if (state[Key.LeftShift]) beachK -= 0.9f * dt; else beachK += 0.9f * dt;
				isGroundModifiersHasChanged = true;
			}

			if (state[Key.NumPad8]) { // beach m
				if (state[Key.LeftShift]) beachM -= 0.05f * dt; else beachM += 0.05f * dt;
				isGroundModifiersHasChanged = true;
			}

			if (state[Key.Add]) { // snowSlope K
				if (state[Key.LeftShift]) snowSlopeK -= 0.9f * dt; else snowSlopeK += 0.9f * dt;
				isGroundModifiersHasChanged = true;
			}

			if (state[Key.Subtract]) { // snowSlope m
				if (state[Key.LeftShift]) snowSlopeM -= 0.05f * dt; else snowSlopeM += 0.05f * dt;
				isGroundModifiersHasChanged = true;
			}

			if (state[Key.NumPad9]) { // grassSlope K
				if (state[Key.LeftShift]) grassSlopeK -= 0.9f * dt; else grassSlopeK += 0.9f * dt;
				isGroundModifiersHasChanged = true;
			}

			if (state[Key.NumPad6]) { // grassSlope m
				if (state[Key.LeftShift]) grassSlopeM -= 0.05f * dt; else grassSlopeM += 0.05f * dt;
				isGroundModifiersHasChanged = true;
			}
		} // end change modifers

		/// <summary>
		/// Sends every colouring coefficient to subGrid.effect; any exception, including a missing
		/// subGrid or effect, is swallowed and the values set before it stay.
		/// </summary>
		public void UpdateEffectGroundModifiers() {
			try {
				subGrid.effect.SetValue("snowK", snowK);
				subGrid.effect.SetValue("snowM", snowM);

				subGrid.effect.SetValue("grassK", grassK);
				subGrid.effect.SetValue("grassM", grassM);

				subGrid.effect.SetValue("beachK", beachK);
				subGrid.effect.SetValue("beachM", beachM);

				subGrid.effect.SetValue("snowSlopeK", snowSlopeK);
				subGrid.effect.SetValue("snowSlopeM", snowSlopeM);

				subGrid.effect.SetValue("grassSlopeK", grassSlopeK);
				subGrid.effect.SetValue("grassSlopeM", grassSlopeM);

				subGrid.effect.SetValue("rock0ColorMod", FMath.Vector3To4Vec(rock0ColorMod));
				subGrid.effect.SetValue("rock1ColorMod", FMath.Vector3To4Vec(rock1ColorMod));
				subGrid.effect.SetValue("rock2ColorMod", FMath.Vector3To4Vec(rock2ColorMod));

				subGrid.effect.SetValue("grassColorModAdd", FMath.Vector3To4Vec(grassColorModAdd));
				subGrid.effect.SetValue("grassColorModFac", FMath.Vector3To4Vec(grassColorModFac));

				subGrid.effect.SetValue("volcanoAshAmount", volcanoAshAmount);
			} catch (Exception) { }
		}

		/// <summary>
		/// Sends camera, light, texture, water and fog values to the effect before drawing.
		/// </summary>
		public void UpdateEffect(Camera camera, LightProperties light, Track currentLevel) {
			// Clearing eruptionFrac turns off the eruption bulge that Height adds, until other
			// code sets it again.
			GameSetup.eruptionFrac = 0.0f;

			try {
				subGrid.effect.SetValue("viewProj", camera.viewProj);

				// Ambient weight is half the ratio of the ambient and diffuse colour lengths.
				// Example: ambient 0.3 and diffuse 0.6 on each channel give 0.5 x 0.52 / 1.04 =
				// 0.25.
				float brightA = FMath.Sqrt(FMath.Sq(light.ambient.Red) + FMath.Sq(light.ambient.Green) + FMath.Sq(light.ambient.Blue));
				float brightD = FMath.Sqrt(FMath.Sq(light.diffuse.Red) + FMath.Sq(light.diffuse.Green) + FMath.Sq(light.diffuse.Blue));
				float Ka = brightA / brightD * 0.5f;
				subGrid.effect.SetValue("ambientComponent", Ka);

				subGrid.effect.SetValue("tex0", surfaceTex[0]);
				subGrid.effect.SetValue("tex1", surfaceTex[1]);
				subGrid.effect.SetValue("texSnow", surfaceTex[2]);
				subGrid.effect.SetValue("colorDepthFactor", 1.0f);
				subGrid.effect.SetValue("colorDeepWater", deepWaterColor);
				subGrid.effect.SetValue("maxHeight", maxHeight);
				subGrid.effect.SetValue("tileScale", textureTileScale);
				subGrid.effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
				Vector4 localLightVec = new Vector4(light.lightVec.X, light.lightVec.Y, light.lightVec.Z, 0.0f);
				localLightVec.Normalize();
				subGrid.effect.SetValue("lightVec", localLightVec);
				subGrid.effect.SetValue("fogColor", light.fogColor);
				subGrid.effect.SetValue("fogStart", light.fogStart);
				subGrid.effect.SetValue("fogRange", light.fogRange);
				subGrid.effect.SetValue("A", light.hazeDensity);
				subGrid.effect.SetValue("H", light.hazeHeight);
				subGrid.effect.SetValue("hazeColor", light.hazeColor);
				// Under water the ambient colour tints the ground instead of the diffuse one.
				if (light.isUnderWater)
					subGrid.effect.SetValue("colorMod", light.ambient);
				else
					subGrid.effect.SetValue("colorMod", light.diffuse);
				subGrid.effect.SetValue("alphaFactor", 1.0f);
				// Sent both as a fraction of GameSetup.worldHeight and in world units.
				subGrid.effect.SetValue("waterHeight", GameSetup.waterHeight / GameSetup.worldHeight);
				subGrid.effect.SetValue("waterHeightAbs", GameSetup.waterHeight);

				// (128, 0, 128) is the middle of the 0..255 map; its level position is shared
				// through GameSetup.midMap, which Height uses as the eruption centre.
				Vector3 mapMiddle = new Vector3(128.0f, 0.0f, 128.0f);
				float worldSizeScale = sizeX;
				mapMiddle = currentLevel.Map2Level(mapMiddle);
				// Maps narrower than 6000 units use the world size scaled by worldMapSizeFactor;
				// wider ones use their own sizeX.
				if (sizeX < 6000.0f)
					worldSizeScale = GameSetup.worldXSize * GameSetup.worldMapSizeFactor;
				else
					worldSizeScale = sizeX;
				subGrid.effect.SetValue("worldSizeX", worldSizeScale);
				subGrid.effect.SetValue("worldMidX", mapMiddle.X);
				subGrid.effect.SetValue("worldMidZ", mapMiddle.Z);

				GameSetup.midMap = mapMiddle;
			} catch (Exception) { }
		}

		/// <summary>
		/// Same parameters as UpdateEffect plus "eruptionFrac"; it does not clear
		/// GameSetup.eruptionFrac.
		/// </summary>
		public void UpdateEffectErupt(Camera camera, LightProperties light, Track currentLevel, float eruptionFrac) {
			try {
				subGrid.effect.SetValue("viewProj", camera.viewProj);

				float brightA = FMath.Sqrt(FMath.Sq(light.ambient.Red) + FMath.Sq(light.ambient.Green) + FMath.Sq(light.ambient.Blue));
				float brightD = FMath.Sqrt(FMath.Sq(light.diffuse.Red) + FMath.Sq(light.diffuse.Green) + FMath.Sq(light.diffuse.Blue));
				float Ka = brightA / brightD * 0.5f;
				subGrid.effect.SetValue("ambientComponent", Ka);

				subGrid.effect.SetValue("tex0", surfaceTex[0]);
				subGrid.effect.SetValue("tex1", surfaceTex[1]);
				subGrid.effect.SetValue("texSnow", surfaceTex[2]);
				subGrid.effect.SetValue("colorDepthFactor", 1.0f);
				subGrid.effect.SetValue("colorDeepWater", deepWaterColor);
				subGrid.effect.SetValue("maxHeight", maxHeight);
				subGrid.effect.SetValue("tileScale", textureTileScale);
				subGrid.effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
				Vector4 localLightVec = new Vector4(light.lightVec.X, light.lightVec.Y, light.lightVec.Z, 0.0f);
				localLightVec.Normalize();
				subGrid.effect.SetValue("lightVec", localLightVec);
				subGrid.effect.SetValue("fogColor", light.fogColor);
				subGrid.effect.SetValue("fogStart", light.fogStart);
				subGrid.effect.SetValue("fogRange", light.fogRange);
				subGrid.effect.SetValue("A", light.hazeDensity);
				subGrid.effect.SetValue("H", light.hazeHeight);
				subGrid.effect.SetValue("hazeColor", light.hazeColor);
				if (light.isUnderWater)
					subGrid.effect.SetValue("colorMod", light.ambient);
				else
					subGrid.effect.SetValue("colorMod", light.diffuse);
				subGrid.effect.SetValue("alphaFactor", 1.0f);
				subGrid.effect.SetValue("waterHeight", GameSetup.waterHeight / GameSetup.worldHeight);
				subGrid.effect.SetValue("waterHeightAbs", GameSetup.waterHeight);

				Vector3 mapMiddle = new Vector3(128.0f, 0.0f, 128.0f);
				float worldSizeScale = sizeX;
				// A map with sizeX exactly 255 keeps (128, 0, 128) and its own size; otherwise
				// wide maps send 1000 instead of sizeX.
				if (sizeX != 255.0f) {
					mapMiddle = currentLevel.Map2Level(mapMiddle);
					if (sizeX < 6000.0f)
						worldSizeScale = GameSetup.worldXSize * GameSetup.worldMapSizeFactor;
					else
						worldSizeScale = 1000.0f;
				}
				subGrid.effect.SetValue("worldSizeX", worldSizeScale);
				subGrid.effect.SetValue("worldMidX", mapMiddle.X);
				subGrid.effect.SetValue("worldMidZ", mapMiddle.Z);

				GameSetup.midMap = mapMiddle;

				subGrid.effect.SetValue("eruptionFrac", eruptionFrac);
			} catch (Exception) { }
		}

		/// <summary>
		/// Requires the buffers to have been created and filled.
		/// </summary>
		public void DrawGroundMap(Device device, Counter counter) {
			subGrid.DrawSubGrid(device, counter);
		}


		/// <summary>
		/// Turns 0..255 map coordinates into the cell (ix0, iz0) and the position inside it;
		/// returns true when the cell had to be clamped.
		/// </summary>
		public bool FindIndexMapCoords(float xMap, float zMap, out int ix0, out int iz0, out float fracX, out float fracZ) {
			bool clashed = false;
			float x = xMap / 255.0f;
			float z = zMap / 255.0f;

			// Example: 257 columns and xMap 127.5 give ixE 128, so ix0 is 128 and fracX is 0.
			float ixE = x * (float)(numColsFine - 1);
			float izE = z * (float)(numRowsFine - 1);

			// rounds down as a cast:
			ix0 = (int)ixE;
			iz0 = (int)izE;

			// Clamping to count - 2 keeps ix0 + 1 and iz0 + 1 inside the grid; after clamping the
			// fractions can fall outside 0..1.
			if (ix0 < 0) { clashed = true; ix0 = 0; }
			if (ix0 > numColsFine - 2) { clashed = true; ix0 = numColsFine - 2; }
			if (iz0 < 0) { clashed = true; iz0 = 0; }
			if (iz0 > numRowsFine - 2) { clashed = true; iz0 = numRowsFine - 2; }

			fracX = ixE - ix0;
			fracZ = izE - iz0;

			return clashed;
		}

		//
		public bool FindIndex(float x, float z, out int ix0, out int iz0, out float fracX, out float fracZ) {
			// Same as FindIndexMapCoords, but x and z are local world positions divided by sizeX
			// and sizeZ; the offsets are not subtracted here.
			bool clashed = false;
			float worldFracX = x / sizeX;
			float worldFracZ = z / sizeZ;

			float ixE = worldFracX * (float)(numColsFine - 1);
			float izE = worldFracZ * (float)(numRowsFine - 1);

			// rounds down as a cast:
			ix0 = (int)ixE;
			iz0 = (int)izE;

			if (ix0 < 0) { clashed = true; ix0 = 0; }
			if (ix0 > numColsFine - 2) { clashed = true; ix0 = numColsFine - 2; }
			if (iz0 < 0) { clashed = true; iz0 = 0; }
			if (iz0 > numRowsFine - 2) { clashed = true; iz0 = numRowsFine - 2; }

			fracX = ixE - ix0;
			fracZ = izE - iz0;

			return clashed;
		}

		//
		public Plane PlaneGround(float x, float z, out bool outOfBounds) {
			// Plane of the ground triangle under (x, z); out of bounds it returns a default Plane
			// and sets outOfBounds.
			Plane result;
			float fracX;
			float fracZ;
			int ix0;
			int iz0;
			//
			outOfBounds = FindIndex(x, z, out ix0, out iz0, out fracX, out fracZ);
			// Any clamp counts as out of bounds here, including points just beyond the last cell.
			if (outOfBounds) {
				result = new Plane();
				return result;
			}

			//
			int ix = (ix0 + 1);
			// Each cell is split along its diagonal from (ix0, iz0) to (ix0+1, iz0+1); fracX <
			// fracZ picks the triangle with corner (ix0, iz0+1), otherwise the one with (ix0+1,
			// iz0).
			int iz = (iz0 + 1);

			int jx = 0, jz = 0;
			
			if (fracX < fracZ) {
				jx = ix0; jz = iz0 + 1;
			} else {
				jx = ix0 + 1; jz = iz0;
			}

			//
			p0.X = ix0; p0.Y = Heightmap(ix0, iz0); p0.Z = iz0;
			// X and Z are grid indices while Y is in world units, so the plane's A and C are per
			// grid step, not per world unit.
			p1.X = jx; p1.Y = Heightmap(jx, jz); p1.Z = jz;
			p2.X = ix; p2.Y = Heightmap(ix, iz); p2.Z = iz;
			//
			result = Plane.FromPoints(p0, p1, p2);
			// Normalised so that the normal (A, B, C) has unit length.
			result.Normalize();
			return result;
		}

		/// <summary>
		/// Ground height at local world (x, z): finds the cell like FindIndex, fits the plane of
		/// the chosen triangle and solves it at the exact grid position. Writes the shared p0, p1,
		/// p2 and plane fields, so calls must not overlap.
		/// </summary>
		public float Height(float x, float z) {
			float trueX = x;
			float trueZ = z;
			float ret;
			x -= offsetX; // these are only used for the de-meshed version - ignore raising this up (and double-moving things)
			z -= offsetZ;

			// Points outside the map are clamped to the edge cell but keep their unclamped ixE and
			// izE, so the edge triangle's slope is extended outward.
			float worldFracX = x / sizeX;
			float worldFracZ = z / sizeZ;
			float ixE = worldFracX * (float)(numColsFine - 1);
			float izE = worldFracZ * (float)(numRowsFine - 1);

			// rounds down as a cast:
			int ix0 = (int)ixE;
			int iz0 = (int)izE;


			if (ix0 < 0) ix0 = 0;
			if (ix0 > numColsFine - 2) ix0 = numColsFine - 2;
			if (iz0 < 0) iz0 = 0;
			if (iz0 > numRowsFine - 2) iz0 = numRowsFine - 2;

			float fracX = ixE - ix0;
			float fracZ = izE - iz0;

			int ix = ix0 + 1;
			int iz = iz0 + 1;

			int jx, jz;
			if (fracX < fracZ) {
				jx = ix0; jz = iz0 + 1;
			} else {
				jx = ix0 + 1; jz = iz0;
			}

			//
			p0.X = ix0; p0.Y = Heightmap(ix0, iz0); p0.Z = iz0;
			// The three corners always have distinct grid positions forming a right triangle, so
			// plane.B is never zero in the division below.
			p1.X = jx; p1.Y = Heightmap(jx, jz); p1.Z = jz;
			p2.X = ix; p2.Y = Heightmap(ix, iz); p2.Z = iz;
			//
			plane = Plane.FromPoints(p0, p1, p2);
			plane.Normalize();

			// Solves A x + B y + C z + D = 0 for y.
			ret = -(plane.D + ixE * plane.A + izE * plane.C) / plane.B;

			// add in a sphere of distortion radiating away from the central point of the volcano (by default, but anywhere can be chosen

			if (GameSetup.eruptionFrac > 0.0f) {
				// Horizontal distance from the eruption centre in GameSetup.midMap.
				float sphereRadius = FMath.Sqrt(FMath.Sq(GameSetup.midMap.X - trueX) + FMath.Sq(GameSetup.midMap.Z - trueZ));
				float maxSphereRadius = GameSetup.eruptionFrac * 4000.0f;
				float deltaSphereRadius = (sphereRadius - maxSphereRadius) / maxSphereRadius;
				// fade is 1000 / (r + 1000) - 0.2, kept within 0..1.
				float fade = FMath.Saturate(1000.0f / (sphereRadius + 1000.0f) - 0.2f);
				// Example: eruptionFrac 0.25 and r = 1000 give maxR 1000, delta 0 and fade 0.3, so
				// term is -0.5 + 0.075 = -0.425.
				float term = -FMath.Saturate(-deltaSphereRadius * deltaSphereRadius + FMath.Sqrt(GameSetup.eruptionFrac)) + fade * GameSetup.eruptionFrac;

				// That example lowers the ground by 0.425 x 1200 = 510 units.
				ret += term * 1200.0f;
			}
			return ret;
		}


		//
		public float HeightMapCoords(float xMap, float zMap) {
			// Same triangle fit as Height, but for 0..255 map coordinates, with no offsets and no
			// eruption term.
			float ret;

			float x = xMap / 255.0f;
			float z = zMap / 255.0f;

			float ixE = x * (float)(numColsFine - 1);
			float izE = z * (float)(numRowsFine - 1);

			// rounds down as a cast:
			int ix0 = (int)ixE;
			int iz0 = (int)izE;

			if (ix0 < 0) ix0 = 0;
			if (ix0 > numColsFine - 2) ix0 = numColsFine - 2;
			if (iz0 < 0) iz0 = 0;
			if (iz0 > numRowsFine - 2) iz0 = numRowsFine - 2;

			float fracX = ixE - ix0;
			float fracZ = izE - iz0;

			int ix = (ix0 + 1);
			int iz = (iz0 + 1);

			int jx, jz;
			if (fracX < fracZ) {
				jx = ix0; jz = iz0 + 1;
			} else {
				jx = ix0 + 1; jz = iz0;
			}

			//
			p0.X = ix0; p0.Y = Heightmap(ix0, iz0); p0.Z = iz0;
			p1.X = jx; p1.Y = Heightmap(jx, jz); p1.Z = jz;
			p2.X = ix; p2.Y = Heightmap(ix, iz); p2.Z = iz;
			//
			plane = Plane.FromPoints(p0, p1, p2);

			plane.Normalize();
			ret = -(plane.D + x * (float)(numColsFine - 1) * plane.A + z * (float)(numRowsFine - 1) * plane.C) / plane.B;
			return ret;
		}

		//
		public void SetGroundColors(RaceArea currentCourse) {
			// Copies the course's colouring coefficients at once; NudgeGroundColors eases toward
			// them instead.
			this.snowK = currentCourse.snowK;
			this.snowM = currentCourse.snowM;

			this.grassK = currentCourse.grassK;
			this.grassM = currentCourse.grassM;

			this.beachK = currentCourse.beachK;
			this.beachM = currentCourse.beachM;

			this.grassSlopeK = currentCourse.grassSlopeK;
			this.grassSlopeM = currentCourse.grassSlopeM;

			this.snowSlopeK = currentCourse.snowSlopeK;
			this.snowSlopeM = currentCourse.snowSlopeM;

			this.rock0ColorMod = currentCourse.rock0ColorMod;
			this.rock1ColorMod = currentCourse.rock1ColorMod;
			this.rock2ColorMod = currentCourse.rock2ColorMod;
			this.grassColorModAdd = currentCourse.grassColorModAdd;
			this.grassColorModFac = currentCourse.grassColorModFac;
			this.volcanoAshAmount = currentCourse.volcanoAshAmount;
			// Also sets the shared screen blanking colour from the course.
			BlankScreen.blankBaseColor = currentCourse.blankerColor;

			isGroundModifiersHasChanged = true;
		}

		//
		public void NudgeGroundColors(RaceArea currentCourse, float dt) {
			// Moves each value a share dt x speedK of its gap toward the course value. Example:
			// gap 1 and dt 0.1 leave a gap of 0.995; while dt x speedK stays between 0 and 1
			// values approach without passing the target.
			float speedK = 0.05f;

			this.snowK -= (this.snowK - currentCourse.snowK) * dt * speedK;
			this.snowM -= (this.snowM - currentCourse.snowM) * dt * speedK;

			this.grassK -= (this.grassK - currentCourse.grassK) * dt * speedK;
			this.grassM -= (this.grassM - currentCourse.grassM) * dt * speedK;

			this.beachK -= (this.beachK - currentCourse.beachK) * dt * speedK;
			this.beachM -= (this.beachM - currentCourse.beachM) * dt * speedK;

			this.grassSlopeK -= (this.grassSlopeK - currentCourse.grassSlopeK) * dt * speedK;
			this.grassSlopeM -= (this.grassSlopeM - currentCourse.grassSlopeM) * dt * speedK;

			this.snowSlopeK -= (this.snowSlopeK - currentCourse.snowSlopeK) * dt * speedK;
			this.snowSlopeM -= (this.snowSlopeM - currentCourse.snowSlopeM) * dt * speedK;

			this.rock0ColorMod -= (this.rock0ColorMod - currentCourse.rock0ColorMod) * dt * speedK;
			this.rock1ColorMod -= (this.rock1ColorMod - currentCourse.rock1ColorMod) * dt * speedK;
			this.rock2ColorMod -= (this.rock2ColorMod - currentCourse.rock2ColorMod) * dt * speedK;
			this.grassColorModAdd -= (this.grassColorModAdd - currentCourse.grassColorModAdd) * dt * speedK;
			this.grassColorModFac -= (this.grassColorModFac - currentCourse.grassColorModFac) * dt * speedK;
			// Volcano ash moves ten times faster, at half the gap per unit of dt.
			this.volcanoAshAmount -= (this.volcanoAshAmount - currentCourse.volcanoAshAmount) * dt * (1.0f / 2.0f);

			isGroundModifiersHasChanged = true;

			BlankScreen.blankBaseColor = currentCourse.blankerColor;
		}

		/// <summary>
		/// Scratch corners and plane written by PlaneGround, Height and HeightMapCoords.
		/// </summary>
		private Vector3 p0;
		private Vector3 p1;
		private Vector3 p2;
		private Plane plane;

		// sugar modifiers
		public float snowK;
		/// <summary>
		/// Slope (K) and offset (M) coefficients sent to the effect under the same names by
		/// UpdateEffectGroundModifiers.
		/// </summary>
		public float grassK;
		public float beachK;

		public float snowM;
		public float grassM;
		public float beachM;

		public float snowSlopeM;
		public float snowSlopeK;
		public float grassSlopeM;
		public float grassSlopeK;

		//
		public short[] indices;
		public Vector3[] vertPos;
		public Vector3[] vertNorm;
		public Vector2[] vertTex;
	}
}

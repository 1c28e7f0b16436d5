using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    /// <summary>
    /// A terrain split into subGridCols x subGridRows cells, each with its own fine vertex and
    /// index buffer and, when isUseMini is set, a coarse (reduced) pair. Cells are culled one by
    /// one against the camera frustum, and far cells draw their coarse level. The owner (GroundMap,
    /// LavaMap) sets the counts, creates the buffers, fills them cell by cell and sets the effect.
    /// </summary>
    public class SubGrid
    {
        public int subGridCols;
        public int subGridRows;

        public bool isUseMini = false;          // a coarse level exists and is drawn for far cells
        public bool isIndexBuffered = true;     // draw with the index buffers, else as plain lists
        public string usageName = "";           // for messages only
        public Effect effect = null;

        public Type vertexType = null;
        public VertexFormats vertexFormat;
        public VertexDeclaration vertexDeclaration = null;

        // fine level, per cell
        public int[,] fineVertexCount;
        public int[,] fineIndicesCount;
        public int[,] fineTriangleCount;
        public VertexBuffer[,] fineVertexBuffer;
        public IndexBuffer[,] fineIndexBuffer;

        // coarse level, per cell
        public int[,] coarseVertexCount;
        public int[,] coarseIndicesCount;
        public int[,] coarseTriangleCount;
        public VertexBuffer[,] coarseVertexBuffer;
        public IndexBuffer[,] coarseIndexBuffer;

        // culling, per cell
        public AxisAlignedBoundingBox[,] AABB;
        public bool[,] isVisible;
        public bool[,] isCoarse;

        public SubGrid(int subGridCols, int subGridRows)
        {
            this.subGridCols = subGridCols;
            this.subGridRows = subGridRows;

            fineVertexCount = new int[subGridCols, subGridRows];
            fineIndicesCount = new int[subGridCols, subGridRows];
            fineTriangleCount = new int[subGridCols, subGridRows];
            fineVertexBuffer = new VertexBuffer[subGridCols, subGridRows];
            fineIndexBuffer = new IndexBuffer[subGridCols, subGridRows];

            coarseVertexCount = new int[subGridCols, subGridRows];
            coarseIndicesCount = new int[subGridCols, subGridRows];
            coarseTriangleCount = new int[subGridCols, subGridRows];
            coarseVertexBuffer = new VertexBuffer[subGridCols, subGridRows];
            coarseIndexBuffer = new IndexBuffer[subGridCols, subGridRows];

            AABB = new AxisAlignedBoundingBox[subGridCols, subGridRows];
            isVisible = new bool[subGridCols, subGridRows];
            isCoarse = new bool[subGridCols, subGridRows];
            for (int i = 0; i < subGridCols; i++)
                for (int j = 0; j < subGridRows; j++)
                    AABB[i, j] = new AxisAlignedBoundingBox();
        }

        /// <summary>
        /// Creates a vertex buffer for every cell with a non-zero vertex count, fine and (with
        /// isUseMini) coarse, from the counts the owner has set. The buffers are in the default
        /// pool and registered with CommonTasks, so they are released before a device reset and
        /// built again afterwards.
        /// </summary>
        public void CreateVertexBuffer(Device device, Type vertexType, VertexFormats vertexFormat, VertexDeclaration decl)
        {
            this.vertexType = vertexType;
            this.vertexFormat = vertexFormat;
            this.vertexDeclaration = decl;

            for (int i = 0; i < subGridCols; i++)
            {
                for (int j = 0; j < subGridRows; j++)
                {
                    fineVertexBuffer[i, j] = NewVertexBuffer(device, fineVertexCount[i, j]);
                    if (isUseMini)
                        coarseVertexBuffer[i, j] = NewVertexBuffer(device, coarseVertexCount[i, j]);
                }
            }
        }

        private VertexBuffer NewVertexBuffer(Device device, int count)
        {
            if (count <= 0) return null;
            VertexBuffer vb = null;
            try
            {
                vb = new VertexBuffer(vertexType, count, device, Usage.WriteOnly | Usage.Dynamic, vertexFormat, Pool.Default);
                CommonTasks.AddVB(vb);
            }
            catch (Exception ex)
            {
                if (GameSetup.DEBUG) MessageBox.Show("Unable to allocate " + usageName + " sub-grid vertex buffer.\nException: " + ex.Message);
            }
            return vb;
        }

        /// <summary>
        /// Creates the 16-bit index buffers for every cell with a non-zero index count.
        /// </summary>
        public void CreateIndexBuffer(Device device)
        {
            if (!isIndexBuffered) return;
            for (int i = 0; i < subGridCols; i++)
            {
                for (int j = 0; j < subGridRows; j++)
                {
                    fineIndexBuffer[i, j] = NewIndexBuffer(device, fineIndicesCount[i, j]);
                    if (isUseMini)
                        coarseIndexBuffer[i, j] = NewIndexBuffer(device, coarseIndicesCount[i, j]);
                }
            }
        }

        private IndexBuffer NewIndexBuffer(Device device, int count)
        {
            if (count <= 0) return null;
            IndexBuffer ib = null;
            try
            {
                ib = new IndexBuffer(typeof(short), count, device, Usage.WriteOnly | Usage.Dynamic, Pool.Default);
                CommonTasks.AddIB(ib);
            }
            catch (Exception ex)
            {
                if (GameSetup.DEBUG) MessageBox.Show("Unable to allocate " + usageName + " sub-grid index buffer.\nException: " + ex.Message);
            }
            return ib;
        }

        public void FillFineVertexBuffer(int i, int j, Vector3[] vertPos, Vector3[] vertNorm, Vector2[] vertTex)
        {
            FillVertexBuffer(fineVertexBuffer[i, j], fineVertexCount[i, j], vertPos, vertNorm, vertTex);
        }

        public void FillCoarseVertexBuffer(int i, int j, Vector3[] vertPos, Vector3[] vertNorm, Vector2[] vertTex)
        {
            FillVertexBuffer(coarseVertexBuffer[i, j], coarseVertexCount[i, j], vertPos, vertNorm, vertTex);
        }

        public void FillFineIndexBuffer(int i, int j, short[] indices)
        {
            FillIndexBuffer(fineIndexBuffer[i, j], fineIndicesCount[i, j], indices);
        }

        public void FillCoarseIndexBuffer(int i, int j, short[] indices)
        {
            FillIndexBuffer(coarseIndexBuffer[i, j], coarseIndicesCount[i, j], indices);
        }

        /// <summary>
        /// Writes count position/normal/texture vertices. The owner's arrays may be longer than the
        /// cell (GroundMap sizes its position array by the index count), so only count entries,
        /// and no more than the shortest array, are written.
        /// </summary>
        private void FillVertexBuffer(VertexBuffer vb, int count, Vector3[] vertPos, Vector3[] vertNorm, Vector2[] vertTex)
        {
            if (vb == null || vb.Disposed) return;
            UserVertexFormats.PNTvertex[] data = (UserVertexFormats.PNTvertex[])vb.Lock(0, LockFlags.None);
            int n = Math.Min(Math.Min(count, data.Length), Math.Min(vertPos.Length, Math.Min(vertNorm.Length, vertTex.Length)));
            for (int v = 0; v < n; v++)
            {
                data[v].position = vertPos[v];
                data[v].normal = vertNorm[v];
                data[v].tex0 = vertTex[v];
            }
            vb.Unlock();
        }

        /// <summary>
        /// Writes the first count indices. When quads were removed the owner has already lowered
        /// the count (never above the size the buffer was created with), and the kept quads are at
        /// the front of the array.
        /// </summary>
        private void FillIndexBuffer(IndexBuffer ib, int count, short[] indices)
        {
            if (ib == null || ib.Disposed || indices == null) return;
            int n = Math.Min(indices.Length, count);
            GraphicsStream stm = ib.Lock(0, 0, LockFlags.None);
            for (int k = 0; k < n; k++)
                stm.Write(indices[k]);
            ib.Unlock();
        }

        /// <summary>
        /// Culls every cell against the camera frustum, and picks the coarse level for cells whose
        /// box centre is farther than GameSetup.useMiniDistance (only when a coarse level exists).
        /// </summary>
        public virtual void CheckVisibility(Camera camera)
        {
            for (int i = 0; i < subGridCols; i++)
            {
                for (int j = 0; j < subGridRows; j++)
                {
                    isVisible[i, j] = camera.isVisible(AABB[i, j]);
                    isCoarse[i, j] = isUseMini && (camera.pos - AABB[i, j].centerPt).Length() > GameSetup.useMiniDistance;
                }
            }
        }

        /// <summary>
        /// Draws the visible cells as triangle lists with every pass of the effect. The effect's
        /// parameters must already be set and committed by the owner.
        /// </summary>
        public virtual void DrawSubGrid(Device device, Counter counter)
        {
            if (effect == null || effect.Disposed) return;

            device.VertexDeclaration = vertexDeclaration;
            int passes = effect.Begin(0);
            for (int pass = 0; pass < passes; pass++)
            {
                effect.BeginPass(pass);
                for (int i = 0; i < subGridCols; i++)
                {
                    for (int j = 0; j < subGridRows; j++)
                    {
                        if (!isVisible[i, j]) continue;

                        VertexBuffer vb;
                        IndexBuffer ib;
                        int vertexCount, triangleCount;
                        if (isCoarse[i, j] && coarseVertexBuffer[i, j] != null)
                        {
                            vb = coarseVertexBuffer[i, j];
                            ib = coarseIndexBuffer[i, j];
                            vertexCount = coarseVertexCount[i, j];
                            triangleCount = coarseTriangleCount[i, j];
                        }
                        else
                        {
                            vb = fineVertexBuffer[i, j];
                            ib = fineIndexBuffer[i, j];
                            vertexCount = fineVertexCount[i, j];
                            triangleCount = fineTriangleCount[i, j];
                        }
                        if (vb == null || vb.Disposed || triangleCount <= 0) continue;

                        device.SetStreamSource(0, vb, 0);
                        if (isIndexBuffered)
                        {
                            if (ib == null || ib.Disposed) continue;
                            device.Indices = ib;
                            device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, vertexCount, 0, triangleCount);
                        }
                        else
                        {
                            device.DrawPrimitives(PrimitiveType.TriangleList, 0, triangleCount);
                        }
                        // Counted in the first pass only, so each cell counts once per draw.
                        if (pass == 0 && counter != null) counter.AddTrianglesDrawn(triangleCount);
                    }
                }
                effect.EndPass();
            }
            effect.End();
        }

        /// <summary>
        /// Releases every cell's buffers (they are in the default pool). The counts, boxes, effect
        /// and declaration stay, so CreateVertexBuffer/CreateIndexBuffer can rebuild them.
        /// </summary>
        public void DisposeVertexIndexBuffers()
        {
            for (int i = 0; i < subGridCols; i++)
            {
                for (int j = 0; j < subGridRows; j++)
                {
                    DisposeVB(fineVertexBuffer[i, j]);
                    DisposeVB(coarseVertexBuffer[i, j]);
                    DisposeIB(fineIndexBuffer[i, j]);
                    DisposeIB(coarseIndexBuffer[i, j]);
                }
            }
        }

        private static void DisposeVB(VertexBuffer vb)
        {
            if (vb != null && !vb.Disposed)
            {
                CommonTasks.RemoveVB(vb);
                vb.Dispose();
            }
        }

        private static void DisposeIB(IndexBuffer ib)
        {
            if (ib != null && !ib.Disposed)
            {
                CommonTasks.RemoveIB(ib);
                ib.Dispose();
            }
        }
    }
}

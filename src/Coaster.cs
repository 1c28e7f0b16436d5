/*
 * Builds, edits, saves and draws a roller-coaster track made of cross-section segments with
 * optional side railings, and answers the geometric queries a rolling ball needs. Segments come
 * either from a random generator (GenerateRandomCoaster or GenerateRandomCoasterOutlay, with
 * height passes such as GenerateRemoveXsections, GenerateAddBump and GenerateEvenSlopes) or from
 * LoadFromFile. CalcSegments then builds each segment's mesh by Catmull-Rom interpolation between
 * neighbouring cross sections. GPU work follows a fixed order: effects, textures,
 * CreateVertexBuffers, then FillSegmentsVertexBuffers, because filling locks buffers that must
 * already exist. SortSegments fills camera-distance arrays that DrawOpaqueSegments and
 * DrawTransparentSegments read. A CoasterRideData object carries one ball's contact state between
 * FindSegment, CoasterSegment.FindIndex, CalcOrientationVector and CoasterRailing.CheckForImpact.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.AudioVideoPlayback;
using System.IO;

namespace RollinCoaster
{
    /// <summary>
    /// Holds the track as nSegments segments plus a railing table with nSegments-1 rows and two
    /// sides. Its own inherited vertex and index buffers hold only a flat strip, two vertices wide,
    /// that follows the path. Most loops stop before the last segment: that segment only supplies
    /// the end cross section for the spline of the one before it, and it gets no mesh and no
    /// railings.
    /// </summary>
    public class Coaster : GenericSceneObject
    {
        /// <summary>
        /// Segments and railings whose distance in distToCameraArray is not below this value are
        /// skipped by the draw methods. SortSegments also re-sorts only after the camera has moved
        /// a tenth of this distance, which is 500 units with the default.
        /// </summary>
        public float maxRenderingDistance = 5000;

        /// <summary>
        /// Camera position used by the last full sort; SortSegments compares against it to skip
        /// re-sorting after small camera moves.
        /// </summary>
        public Vector3 cameraPosLastSort = new Vector3();

        /// <summary>
        /// Per-segment gradient from AnalyzeForAI: the height change to the next segment's anchor
        /// divided by the horizontal distance to it. Entry k covers the leg from k to k+1, and the
        /// last entry stays zero.
        /// </summary>
        public float[] analyzedV = null;
        /// <summary>
        /// Change of analyzedV across segment k divided by the horizontal distance from k-1 to k+1,
        /// times 10000. The first and last entries stay zero.
        /// </summary>
        public float[] analyzedA = null;
        /// <summary>
        /// For each segment and each of up to 30 rows, starts as the surface column whose right
        /// vector is closest to horizontal. AnalyzeForAI then replaces it with a smoothed,
        /// fractional column.
        /// </summary>
        public float[,] analyzedXMin = null;
        /// <summary>
        /// Per segment and row, the summed absolute vertical part of the surface right vectors,
        /// divided in AnalyzeForAI to give an average tilt across the row.
        /// </summary>
        public float[,] analyzedXMinStr = null;
        /// <summary>
        /// Segment indices ordered farthest first, written by SortSegments. DrawTransparentSegments
        /// walks it from its end.
        /// </summary>
        public int[] sortedSegmentIndDistant = null;
        /// <summary>
        /// Segment indices ordered nearest first, used by DrawOpaqueSegments for railings and
        /// opaque segments.
        /// </summary>
        public int[] sortedSegmentIndClosest = null;
        /// <summary>
        /// Distance from the camera to each segment's bounding-box centre. It is indexed by segment
        /// number, not by sorted position, and refreshed only when SortSegments actually re-sorts.
        /// </summary>
        public float[] distToCameraArray = null;

        /// <summary>
        /// Base row count along a segment. DetermineNZ starts from it, and CalcSegments passes it
        /// when row counts are recomputed.
        /// </summary>
        public int nZ;
        /// <summary>
        /// Upper bound on the total row count over all segments. CalcSegments sets it from the
        /// performance grade, and it is written to and read from coaster files.
        /// </summary>
        public int maxNzTot;
        /// <summary>
        /// Sum of nZ over the interior segments 1 to nSegments-3, taken before CalcSegments
        /// rescales them.
        /// </summary>
        public int nNz;
        /// <summary>
        /// Column count handed to newly generated segments; each segment keeps its own copy.
        /// </summary>
        public int nX;
        public int nSegments;
        public CoasterSegment[] segments;

        public int nRailings;
        /// <summary>
        /// Railings per segment: entry [k,0] runs along the segment's last surface column and [k,1]
        /// along column 0. Null entries mean no railing there, so every use checks for null first.
        /// </summary>
        public CoasterRailing[,] railingsT;
       
        public bool isLoadedSegments;
        public bool isLoadedRailings;

        /// <summary>
        /// Per-segment choice from GenerateRemoveXsections: true raises a crossing segment and
        /// false lowers it. The array is kept between calls and reallocated only when its length
        /// differs from nSegments.
        /// </summary>
        public bool[] isMoveUpWhenX = null;

        /// <summary>
        /// Bare file name, path removed, of the coaster last loaded or saved.
        /// </summary>
        public string filename = "";

    

        /// <summary>
        /// Prepares the overview strip: two vertices per segment and two triangles between
        /// consecutive pairs. For nSegments = 10 that gives 20 vertices, 54 indices and 18
        /// triangles. It must run before the inherited buffers are created, because their sizes
        /// come from these counts.
        /// </summary>
        public void InitCoasterGraphics()
        { 
            vertexType = typeof(UserVertexFormats.PNTvertex);
            vertexFormat = UserVertexFormats.PNTvertex.FVF;
            elements = UserVertexFormats.PNTvertex.elements;
            vertexSizePerVertex = UserVertexFormats.PNTvertex.sizePerVert;

            // FillVertexBuffer writes 2·(nSegments-1) vertices in its loop and one closing pair,
            // which matches this count exactly.
            vertexCount = 2 * nSegments;
            indicesCount = (nSegments - 1) * 6;
            triangleCount = indicesCount / 3;

            effectFilename = "coastersimpletech.fx";
            textureFilename = "coaster/metallsmall.dds";

            
            // UpdateEffectSmallCoaster takes only the specular colour and sharpness from this
            // material. Ambient and diffuse come from the colour passed by the caller.
            material = new Microsoft.DirectX.Direct3D.Material();
            material.AmbientColor = new ColorValue(1.0f, 1.0f, 1.0f);
            material.DiffuseColor = new ColorValue(1.0f, 1.0f, 1.0f);
            material.SpecularColor = new ColorValue(1.0f, 1.0f, 1.0f);
            material.SpecularSharpness = 16.0f;
        }

 

        /// <summary>
        /// Writes the overview strip into the coordinate space of level.worldPos. Each segment
        /// contributes its centre-column first-row vertex plus a second vertex 0.8 units along its
        /// scaled right vector, and a closing pair comes from the last row of segment nSegments-2.
        /// Positions, normals and right vectors are scaled per axis from track size to map size
        /// before normalising. The strip indices are also written. As a side effect,
        /// level.worldPos.Y becomes the highest left-edge vertex height written, starting from
        /// zero.
        /// </summary>
        public void FillVertexBuffer(Track level)
        {   
            UserVertexFormats.PNTvertex[] data = (UserVertexFormats.PNTvertex[])this.vertexBuffer.Lock(0, LockFlags.None);
            Vector3 vert = new Vector3();
            Vector3 tmpLevelPos = new Vector3();
            Vector3 vertw = new Vector3();
            Vector3 normalw = new Vector3();
            Vector3 right = new Vector3();
            Vector2 tex0 = new Vector2();
            // World height for this track's X size. It maps vertex heights into
            // GameSetup.worldMapHeight, so a vertex at that height lands exactly at
            // worldMapHeight.
            float worldHeight = GameSetup.GetWorldHeight(level.worldXSize);
            this.AABB = new AxisAlignedBoundingBox();
            float maxHeight = 0;
            int nbr = 0;
            for (int k = 0; k < nSegments - 1; k++)
            {
                // Column nSurf/2 is the middle of the riding surface, so the left strip edge
                // follows the track's centre line at the segment start.
                vert = segments[k].vertPos[segments[k].nSurf / 2, 0];
                tmpLevelPos = level.worldPos;
                // Shifts the origin back by half the scaled span so the strip is centred on
                // level.worldPos. For example, vert.X = worldXSize/2 maps to worldPos.X - 255/f/2
                // + 255/f/2, which is exactly worldPos.X.
                tmpLevelPos.X = tmpLevelPos.X - 255.0f / GameSetup.worldMapSizeFactor/ 2;
                tmpLevelPos.Z = tmpLevelPos.Z - 255.0f / GameSetup.worldMapSizeFactor / 2;
                
                vertw.X = tmpLevelPos.X + vert.X / level.worldXSize * 255.0f / GameSetup.worldMapSizeFactor;
                vertw.Z = tmpLevelPos.Z + vert.Z / level.worldZSize * 255.0f / GameSetup.worldMapSizeFactor;
                vertw.Y = vert.Y / worldHeight * GameSetup.worldMapHeight;
                normalw = segments[k].vertNorm[segments[k].nSurf / 2, 0];
                // The normal is scaled per axis like the positions, but without the size factor,
                // so its direction follows the stretched geometry before it is renormalised.
                normalw.X = normalw.X / level.worldXSize * 255.0f;
                normalw.Z = normalw.Z / level.worldZSize * 255.0f;
                normalw.Y = normalw.Y / worldHeight * GameSetup.worldMapHeight;
                normalw.Normalize();
                
                tex0.X = 0;
                // V advances by 0.1 per segment, so the texture repeats every ten segments. U is 0
                // on the left edge and 1 on the right edge.
                tex0.Y = k / 10.0f;

                // Only the left-edge heights of the loop count towards maxHeight. The offset
                // right-edge vertices and the closing pair are ignored.
                if(vertw.Y > maxHeight) maxHeight = vertw.Y;


                data[nbr].position = vertw;
                data[nbr].normal = normalw;
                data[nbr].tex0 = tex0;
                nbr++;

                AABB.CheckForMaxMin(vertw);

               
                right = segments[k].right[segments[k].nSurf / 2, 0];
                right.X = right.X / level.worldXSize * 255.0f;
                right.Z = right.Z / level.worldZSize * 255.0f;
                right.Y = right.Y / worldHeight * GameSetup.worldMapHeight;
                right.Normalize();
                // The strip width is a fixed 0.8 units in scaled space, whatever the segment's
                // real width.
                vertw = vertw + 0.8f * right;
                tex0.X = 1;
                tex0.Y = k / 10.0f;
                data[nbr].position = vertw;
                data[nbr].normal = normalw;
                data[nbr].tex0 = tex0;
                nbr++;

                AABB.CheckForMaxMin(vertw);
            }
            // The last row of segment nSegments-2 equals the first cross section of the last
            // segment, because CalcFullSegment's spline ends exactly on the next segment's
            // section. This pair therefore closes the strip at the track's end.
            int idLast = nSegments - 2;
            vert = segments[idLast].vertPos[segments[idLast].nSurf / 2, segments[idLast].nZ - 1];
            tmpLevelPos = level.worldPos;
            tmpLevelPos.X = tmpLevelPos.X - 255.0f / GameSetup.worldMapSizeFactor / 2;
            tmpLevelPos.Z = tmpLevelPos.Z - 255.0f / GameSetup.worldMapSizeFactor / 2;

            vertw.X = tmpLevelPos.X + vert.X / level.worldXSize * 255.0f / GameSetup.worldMapSizeFactor;
            vertw.Z = tmpLevelPos.Z + vert.Z / level.worldZSize * 255.0f / GameSetup.worldMapSizeFactor;
            vertw.Y = vert.Y / worldHeight * GameSetup.worldMapHeight;
            normalw = segments[idLast].vertNorm[segments[idLast].nSurf / 2, segments[idLast].nZ - 1];
            normalw.X = normalw.X / level.worldXSize * 255.0f;
            normalw.Z = normalw.Z / level.worldZSize * 255.0f;
            normalw.Y = normalw.Y / worldHeight * GameSetup.worldMapHeight;
            normalw.Normalize();
            
            tex0.X = 0;
            // V = (idLast+1)/10 continues the 0.1-per-segment sequence one step past the loop.
            tex0.Y = (idLast + 1) / 10.0f;

            data[nbr].position = vertw;
            data[nbr].normal = normalw;
            data[nbr].tex0 = tex0;
            nbr++;
            AABB.CheckForMaxMin(vertw);

            
            right = segments[idLast].right[segments[idLast].nSurf / 2, segments[idLast].nZ - 1];
            right.X = right.X / level.worldXSize * 255.0f;
            right.Z = right.Z / level.worldZSize * 255.0f;
            right.Y = right.Y / worldHeight * GameSetup.worldMapHeight;
            right.Normalize();
            vertw = vertw + 0.8f * right;
            tex0.X = 1;
            tex0.Y = (idLast + 1) / 10.0f;
            data[nbr].position = vertw;
            data[nbr].normal = normalw;
            data[nbr].tex0 = tex0;
            nbr++;
            AABB.CheckForMaxMin(vertw);
          
            
            this.vertexBuffer.Unlock();

            // load indices and put into index buffer
            GraphicsStream stm = this.indexBuffer.Lock(0, 0, LockFlags.None);
            // Pair k uses vertices 2k (left) and 2k+1 (right), giving triangles (2k, 2k+2, 2k+1)
            // and (2k+2, 2k+3, 2k+1). For k = 0 these are 0,2,1 and 2,3,1. Indices are written as
            // 16-bit shorts, so the strip must stay within 32768 vertices.
            for (int k = 0; k < nSegments - 1; k++)
            {
                short value;
                value = (short)(k * 2);
                stm.Write(value);
                value = (short)((k + 1) * 2);
                stm.Write(value);
                value = (short)(1 + k * 2);
                stm.Write(value);
                value = (short)((k + 1) * 2);
                stm.Write(value);
                value = (short)(1 + (k + 1) * 2);
                stm.Write(value);
                value = (short)(1 + k * 2);
                stm.Write(value);
            }
            this.indexBuffer.Unlock();

            // Hands the highest written height back to the caller through the Track object.
            level.worldPos.Y = maxHeight;
            
        }


        /// <summary>
        /// Fills the same two-vertex strip at full world scale. The left vertex comes from surface
        /// column 0 and the right from column nSurf, both on the first row. Both are shifted in X
        /// and Z by the difference between the two tracks' positions, converted back to world
        /// units. Normals are used unscaled, the closing pair repeats the first row of segment
        /// nSegments-2 with V = (nSegments-2)/10, and level.worldPos is left unchanged.
        /// </summary>
        public void FillVertexBufferWorldCoords(Track level, Track l0)
        {
            UserVertexFormats.PNTvertex[] data = (UserVertexFormats.PNTvertex[])this.vertexBuffer.Lock(0, LockFlags.None);
            Vector3 vert = new Vector3();
            Vector3 offset = new Vector3();
            Vector3 normal = new Vector3();
            Vector2 tex0 = new Vector2();
            float worldHeight = GameSetup.GetWorldHeight(level.worldXSize);
            int nbr = 0;
            this.AABB = new AxisAlignedBoundingBox();
            for (int k = 0; k < nSegments - 1; k++)
            {
                // Column 0 is one edge of the riding surface; column nSurf, used below, is the
                // first point after the surface arc in CalcSegment's profile.
                vert = segments[k].vertPos[0, 0];

                // A position difference of 255/worldMapSizeFactor maps to one full world size. For
                // example, with factor 1, a difference of 255 gives an offset of
                // GameSetup.worldXSize. The value is identical for every vertex because neither
                // track moves during the call.
                offset.X = (level.worldPos.X - l0.worldPos.X) / 255.0f * GameSetup.worldXSize * GameSetup.worldMapSizeFactor;
                offset.Z = (level.worldPos.Z - l0.worldPos.Z) / 255.0f * GameSetup.worldZSize * GameSetup.worldMapSizeFactor;
                offset.Y = 0;

                normal = segments[k].vertNorm[segments[k].nSurf / 2, 0];
                tex0.X = 0;
                tex0.Y = k / 10.0f;

                data[nbr].position = vert + offset;
                data[nbr].normal = normal;
                data[nbr].tex0 = tex0;
                nbr++;

                AABB.CheckForMaxMin(vert + offset);

                vert = segments[k].vertPos[segments[k].nSurf, 0];
                offset.X = (level.worldPos.X - l0.worldPos.X) / 255.0f * GameSetup.worldXSize * GameSetup.worldMapSizeFactor;
                offset.Z = (level.worldPos.Z - l0.worldPos.Z) / 255.0f * GameSetup.worldZSize * GameSetup.worldMapSizeFactor;
                offset.Y = 0;
                normal = segments[k].vertNorm[segments[k].nSurf / 2, 0];
                tex0.X = 1;
                tex0.Y = k / 10.0f;
                data[nbr].position = vert + offset;
                data[nbr].normal = normal;
                data[nbr].tex0 = tex0;
                nbr++;

                AABB.CheckForMaxMin(vert + offset);
            }
            // The closing pair reuses row 0 of segment nSegments-2, so it has the same positions
            // as the loop's last pair but a separate vertex slot.
            int idLast = nSegments - 2;
            vert = segments[idLast].vertPos[0, 0];
            offset.X = (level.worldPos.X - l0.worldPos.X) / 255.0f * GameSetup.worldXSize * GameSetup.worldMapSizeFactor;
            offset.Z = (level.worldPos.Z - l0.worldPos.Z) / 255.0f * GameSetup.worldZSize * GameSetup.worldMapSizeFactor;
            offset.Y = 0;
            normal = segments[idLast].vertNorm[segments[idLast].nSurf / 2, 0];
            tex0.X = 0;
            tex0.Y = idLast / 10.0f;
            data[nbr].position = vert + offset;
            data[nbr].normal = normal;
            data[nbr].tex0 = tex0;
            nbr++;

            AABB.CheckForMaxMin(vert + offset);


            vert = segments[idLast].vertPos[segments[idLast].nSurf, 0];
            offset.X = (level.worldPos.X - l0.worldPos.X) / 255.0f * GameSetup.worldXSize * GameSetup.worldMapSizeFactor;
            offset.Z = (level.worldPos.Z - l0.worldPos.Z) / 255.0f * GameSetup.worldZSize * GameSetup.worldMapSizeFactor;
            offset.Y = 0;
            normal = segments[idLast].vertNorm[segments[idLast].nSurf / 2, 0];
            tex0.X = 1;
            tex0.Y = idLast / 10.0f;
            data[nbr].position = vert + offset;
            data[nbr].normal = normal;
            data[nbr].tex0 = tex0;
            nbr++;

            AABB.CheckForMaxMin(vert + offset);

            this.vertexBuffer.Unlock();

            // load indices and put into index buffer
            GraphicsStream stm = this.indexBuffer.Lock(0, 0, LockFlags.None);
            for (int k = 0; k < nSegments - 1; k++)
            {
                short value;
                value = (short)(k * 2);
                stm.Write(value);
                value = (short)((k + 1) * 2);
                stm.Write(value);
                value = (short)(1 + k * 2);
                stm.Write(value);
                value = (short)((k + 1) * 2);
                stm.Write(value);
                value = (short)(1 + (k + 1) * 2);
                stm.Write(value);
                value = (short)(1 + k * 2);
                stm.Write(value);
            }
            this.indexBuffer.Unlock();

            
        }

 
        /// <summary>
        /// Pushes camera, lighting and fog values into the strip's effect. The caller's colour
        /// serves as both ambient and diffuse material, so the same mesh can be tinted per call.
        /// Any exception in the block is caught and dropped, so values after a failing SetValue
        /// call are not set for that draw.
        /// </summary>
        public void UpdateEffectSmallCoaster(Camera camera, LightProperties light, Counter counter, ColorValue colv)
        {
            try
            {
                Matrix worldMatrix = Matrix.Identity;
                this.effect.SetValue("viewProj", camera.viewProj);
                this.effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
                this.effect.SetValue("tex0", this.texture);
                this.effect.SetValue("aMaterial", colv);
                this.effect.SetValue("dMaterial", colv);
                this.effect.SetValue("sMaterial", material.SpecularColor);
                this.effect.SetValue("aLight", light.ambient);
                this.effect.SetValue("dLight", light.diffuse);
                this.effect.SetValue("sLight", light.specular);
                this.effect.SetValue("sLightPower", material.SpecularSharpness);
                this.effect.SetValue("lightVec", FMath.Vector3To4Vec(light.lightVec));

                this.effect.SetValue("fogColor", light.fogColor);
                this.effect.SetValue("fogStart", light.fogStart);
                this.effect.SetValue("fogRange", light.fogRange);
            }
            catch (Exception ex)
            {
                // dun do nuttin
            }
        }


        /// <summary>
        /// Collects the non-null railings of the segments that FindSegment listed in
        /// ride.segmentNums, up to two per segment, in list order. For example, with segments 4 and
        /// 5 listed and segment 5 lacking side 1, the result is [r(4,0), r(4,1), r(5,0)].
        /// FindSegment only records indices up to nSegments-2, which keeps the lookups inside
        /// railingsT.
        /// </summary>
        public CoasterRailing[] FindRailings(CoasterRideData ride)
        {
            CoasterRailing[] tmp = new CoasterRailing[ride.segsFound * 2];
            int crNbr = 0;
            for (int k = 0; k < ride.segsFound; k++)
            {
                if (railingsT[ride.segmentNums[k], 0] != null)
                {
                    tmp[crNbr++] = railingsT[ride.segmentNums[k], 0];
                }
                if (railingsT[ride.segmentNums[k], 1] != null)
                {
                    tmp[crNbr++] = railingsT[ride.segmentNums[k], 1];
                }
            }
            // crNbr counts exactly the stored entries, so tmp holds nulls only at its tail. This
            // copy trims it to an exact-size array.
            CoasterRailing[] found = new CoasterRailing[crNbr];
            int nbr = 0;
            for (int k = 0; k < tmp.Length; k++)
            {
                if (tmp[k] != null)
                {
                    found[nbr++] = tmp[k];
                }
            }

            return found;
        }


        /// <summary>
        /// Disposes the base resources first, then every segment including the last, then the
        /// railings.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            for (int k = 0; k < nSegments; k++)
            {
                segments[k].Dispose();
            }
            // The railing loop runs min(nRailings, nSegments-1) rows, so a larger nRailings from a
            // file cannot index past railingsT's first dimension. SaveToFile writes
            // 2·(nSegments-1) as that count, so after a load the bound is nSegments-1.
            for (int k = 0; k < nRailings && k < nSegments - 1; k++)
            {
                if (railingsT[k, 0] != null) railingsT[k, 0].Dispose();
                if (railingsT[k, 1] != null) railingsT[k, 1].Dispose();
            }
        }


        /// <summary>
        /// Broad-phase lookup for a ball. Every segment from 0 to nSegments-2 whose box IsWithinBox
        /// accepts for posObj and radius is recorded in ride.segmentNums, and isOnCoaster is set.
        /// It returns the matching segments in index order, or null with segmentNums[0] = -1 when
        /// none match. At most 100 segments may match, which is the size of segmentNums from the
        /// default constructor.
        /// </summary>
        public CoasterSegment[] FindSegment(Vector3 posObj, float radius, CoasterRideData ride)
        {
            ride.segsFound = 0;
            CoasterSegment[] begrSegs = null;

            // The last segment has no mesh, so it is not tested.
            for (int i = 0; i < nSegments - 1; i++)
            {
                if (segments[i].AABB.IsWithinBox(posObj, radius))
                {
                    ride.segmentNums[ride.segsFound] = i;
                    ride.segsFound++;
                }
            }

            if(ride.segsFound > 0)
            {
                ride.isOnCoaster = true;
                begrSegs = new CoasterSegment[ride.segsFound];
                for (int k = 0; k < ride.segsFound; k++)
                {
                    begrSegs[k] = segments[ride.segmentNums[k]];
                }

            }
            else
            {
                ride.isOnCoaster = false;
                ride.segmentNums[0] = -1;
            }
            
            return begrSegs;
        }



        /// <summary>
        /// Places every segment anchor exactly 10 units above the ground height at its X,Z,
        /// discarding earlier heights. segmentPos, which CalcSegment derives from pos, is not
        /// recomputed here.
        /// </summary>
        public void GenerateFollowHeights(GroundMap groundMap)
        {
            float groundHeight = 0;
            float heightABoveGround = 10.0f;
            for (int k = 0; k < segments.Length; k++)
            {
                Vector3 tmpPos = segments[k].pos;
                groundHeight = groundMap.Height(tmpPos.X, tmpPos.Z);
                tmpPos.Y = groundHeight + heightABoveGround;
                segments[k].pos = tmpPos;
            }
        }

        /// <summary>
        /// Randomises each segment's profile arc (radAngle, rad), roll, upright flag and surface
        /// mixing bands, then asks the area's surface type to style segment k together with the
        /// next segment and both of k's railings. The surface set is chosen by matching
        /// currentArea.name against the first four GameSetup.areaNames; a name matching none leaves
        /// the SurfaceType as constructed. railingsT must already exist, because its rows are
        /// passed for every segment but the last.
        /// </summary>
        public void GenerateImposeStyle(Random rand, Device device, RaceArea currentArea)
        {
            RandomCoasterData.SurfaceType surType = new RandomCoasterData.SurfaceType();
            if (currentArea.name == GameSetup.areaNames[0])
                surType.SetPart1Surfaces();
            if (currentArea.name == GameSetup.areaNames[1])
                surType.SetPart2Surfaces();
            if (currentArea.name == GameSetup.areaNames[2])
                surType.SetPart3Surfaces();
            if (currentArea.name == GameSetup.areaNames[3])
               surType.SetPart4Surfaces();

               // rad, radAngle, rollAngle and isup are the inputs CalcSegment uses to build a
               // segment's cross section.
               for (int k = 0; k < segments.Length; k++)
            {
                segments[k].radAngle = RandomCoasterData.radAngleVar.NextScaled(rand);
                // The radius scale passed to NextScaled shrinks as the arc widens: 1 -
                // 1.9/π·radAngle. radAngle = π/2 gives 0.05, and any radAngle above about 1.65
                // gives a negative factor.
                segments[k].rad = RandomCoasterData.radVar.NextScaled(rand, 1 - 1.9f / FMath.PI * segments[k].radAngle);
                float diffZ, diffX, angleBef, angleAft;
                float dangle = 0;
                float dangleSign = 0;
                // Only interior segments measure a turn. The first and last keep dangle = 0, so
                // their roll comes from NextScaled with argument zero.
                if (k > 0 & k < nSegments - 1)
                {
                    diffZ = segments[k].pos.Z - segments[k-1].pos.Z;
                    diffX = segments[k].pos.X - segments[k-1].pos.X;
                    angleBef = FMath.AtanFull(diffX, diffZ);
                    if (angleBef < 0)
                        angleBef = angleBef + FMath.PI * 2;
                    diffZ = segments[k+1].pos.Z - segments[k].pos.Z;
                    diffX = segments[k+1].pos.X - segments[k].pos.X;
                    angleAft = FMath.AtanFull(diffX, diffZ);
                    if (angleAft < 0)
                        angleAft = angleAft + FMath.PI * 2;
                   
                        // Headings lie in [0, 2π), so a turn across zero must be unwrapped.
                        // Example: angleBef = 6.11 and angleAft = 0.17 give a raw dangle of -5.94.
                        // Because angleAft < π and angleBef > π, angleAft becomes 6.46, and dangle
                        // becomes +0.35 with dangleSign -1.
                        dangle = angleAft - angleBef;
                        dangleSign = Math.Sign(-dangle);
                        if (Math.Abs(dangle) > FMath.PI)
                        {
                            if (angleAft < FMath.PI & angleBef > FMath.PI)
                                angleAft = angleAft + FMath.PI * 2;
                            else if (angleAft > FMath.PI & angleBef < FMath.PI)
                                angleBef = angleBef + FMath.PI * 2;
                            dangle = angleAft - angleBef;
                            dangleSign = Math.Sign(-dangle);
                        }
                  
                }
               
                    // The roll argument is the turn's size with the sign opposite to dangle.
                    segments[k].rollAngle = RandomCoasterData.tiltAngeVar.NextScaled(rand, Math.Abs(dangle) * dangleSign);
                
                segments[k].isup = true;
                // Inversion probability is difficulty·0.09/max(1, 2·radAngle) + 0.01. With
                // difficulty 1, radAngle 0.25 gives 0.10 and radAngle 1.5 gives 0.04, so wide arcs
                // are inverted less often. isup = false mirrors the profile vertically in
                // CalcSegment.
                float tmp2 = Math.Max(1, segments[k].radAngle * 2);
                if ((float)rand.NextDouble() < RandomCoasterData.difficulty * 0.09f / tmp2 + 0.01f)
                {
                    segments[k].isup = false;
                }



                float tmpMixA0 = RandomCoasterData.mixingLeftSlip.NextScaled(rand);
                float tmpMixA1 = RandomCoasterData.mixingLeftMix.NextScaled(rand);
                float tmpMixB0 = RandomCoasterData.mixingCentre.NextScaled(rand);
                float tmpMixB1 = RandomCoasterData.mixingRightMix.NextScaled(rand);
                float tmpMixB2 = RandomCoasterData.mixingRightSlip.NextScaled(rand);

                // Five band weights (left slip, left mix, centre, right mix, right slip) become
                // cumulative boundaries in [0,1]. Weights 1,1,2,1,1 give a total of 6 and
                // boundaries 1/6, 2/6, 4/6 and 5/6. CalcFullSegment multiplies these by nSurf to
                // get column ranges. If all five weights are zero, totMix is zero and the
                // boundaries become NaN.
                float totMix = tmpMixA0 + tmpMixA1 + tmpMixB0 + tmpMixB1 + tmpMixB2;

                float mixA0 = tmpMixA0 / totMix;
                float mixA1 = (tmpMixA0 + tmpMixA1) / totMix;
                float mixB0 = (tmpMixA0 + tmpMixA1 + tmpMixB0) / totMix;
                float mixB1 = (tmpMixA0 + tmpMixA1 + tmpMixB0 + tmpMixB1) / totMix;

                segments[k].mixingA0 = mixA0;
                segments[k].mixingA1 = mixA1;
                segments[k].mixingB0 = mixB0;
                segments[k].mixingB1 = mixB1;

                // railingsT has only nSegments-1 rows, so the last segment gets no styling call.
                if (k < segments.Length - 1)
                {
                    surType.GetNextStandardSurface(rand, segments[k], nSegments, segments[k + 1], railingsT[k, 0], railingsT[k, 1], device);
                }
            }
        }

        /// <summary>
        /// Separates places where the track passes through itself. Segments whose boxes overlap a
        /// segment that is not a direct neighbour are marked. Groups of marked segments are then
        /// moved 10 units up or down, with the direction flipping between successive groups.
        /// Finally every segment except the last is lifted by the largest ground-clearance deficit,
        /// so that no checked anchor ends less than 10 above the ground.
        /// </summary>
        public void GenerateRemoveXsections(GroundMap groundMap, Random rand)
        {
            float minDistHeight = 10;
            bool isSameMoveUp = true;
            // A fresh flag array is allocated when none exists or nSegments has changed; otherwise
            // the previous directions are reused as the starting contents.
            if (isMoveUpWhenX == null)
            {
                isSameMoveUp = false;
                isMoveUpWhenX = new bool[nSegments];
            }
            else if (!(isMoveUpWhenX.Length == nSegments))
            {
                isSameMoveUp = false;
                isMoveUpWhenX = new bool[nSegments];
            }

            bool[] startCurve = new bool[nSegments];
            bool[] startCurveFalse = new bool[nSegments];

            // Compares every pair among segments 0 to nSegments-2, skipping self and direct
            // neighbours, whose meshes always share a cross section. Both members of an
            // overlapping pair are marked.
            for (int k = 0; k < nSegments - 1; k++)
            {
                for (int j = 0; j < nSegments - 1; j++)
                {
                    if (!(k == j) & !(k + 1 == j) & !(k - 1 == j))
                    {
                        if (segments[k].AABB.IsWithinBox(segments[j].AABB, 0))
                        {
                            startCurve[k] = true;
                            startCurve[j] = true;
                        }
                    }
                }
            }
            // Flags the unmarked segment just outside a group boundary when the two segments
            // beyond the boundary are both unmarked.
            for (int k = 0; k < nSegments; k++)
            {
                if (k < 2)
                {
                    if (k == 0 & startCurve[0] & !startCurve[1] & !startCurve[1])
                        startCurveFalse[1] = true;
                    if (k == 1 & startCurve[1] & !startCurve[0])
                        startCurveFalse[0] = true;
                }
                else
                {
                    if (startCurve[k] & !startCurve[k - 1] & !startCurve[k - 2])
                    {
                        startCurveFalse[k - 1] = true;
                    }
                }

                if (k < nSegments - 2)
                {
                    if (startCurve[k] & !startCurve[k + 1] & !startCurve[k + 2])
                    {
                        startCurveFalse[k + 1] = true;
                    }
                }
            }

            // firstStart holds the most recent marked index, so at the first marked segment after
            // a gap the midpoint of the gap becomes a turn. Example: marks at 3,4 and 9,10 make k
            // = 9 compute Math.Round(6.5f) = 6, by round-half-to-even, so isTurn[6] is set.
            int firstStart = -1;
            bool[] isTurn = new bool[nSegments];
            for (int k = 0; k < nSegments; k++)
            {
                if (startCurve[k])
                {
                    if (firstStart >= 0 & k > 0)
                    {
                        if (!startCurve[k - 1])
                        {
                            int midInd = (int)Math.Round((k + firstStart) * 0.5f);
                            if (midInd > 0)
                            {
                                // A turn is not placed directly after another turn, since two
                                // flips in a row would cancel.
                                if (!isTurn[midInd - 1])
                                    isTurn[midInd] = true;
                            }
                        }
                    }
                    firstStart = k;
                }
            }
            // Flips direction at each turn index, starting with up. In the example above, indices
            // 0 to 5 move up and 6 onward move down, so group 3,4 rises and group 9,10 drops.
            bool startTurn = true;
            for (int k = 0; k < nSegments; k++)
            {
                if (isTurn[k])
                    startTurn = !startTurn;
                isMoveUpWhenX[k] = startTurn;
            }
            for (int k = 0; k < nSegments-1; k++)
            {
                if (startCurve[k])
                {

                    // Marked segments move by the full 10-unit clearance.
                    if (isMoveUpWhenX[k])
                        segments[k].pos.Y = segments[k].pos.Y + minDistHeight;
                    else
                        segments[k].pos.Y = segments[k].pos.Y - minDistHeight;

                    if (startCurveFalse[k])
                    {
                        if (isMoveUpWhenX[k])
                            segments[k].pos.Y = segments[k].pos.Y + minDistHeight * 0.5f;
                        else
                            segments[k].pos.Y = segments[k].pos.Y - minDistHeight * 0.5f;
                    }
                }
            }
            // heightFixStart ends as the largest shortfall below ground + 10, or zero if none.
            // Example: anchors short by 3 and by 6 make every segment but the last rise by 6.
            float heightFixStart = 0;
            for (int k = 0; k < nSegments - 1; k++)
            {
                if (segments[k].pos.Y <  groundMap.Height(segments[k].pos.X, segments[k].pos.Z) + minDistHeight)
                {
                    if (groundMap.Height(segments[k].pos.X, segments[k].pos.Z) + minDistHeight - segments[k].pos.Y > heightFixStart)
                        heightFixStart = groundMap.Height(segments[k].pos.X, segments[k].pos.Z) + minDistHeight - segments[k].pos.Y;
                }
            }
            for (int k = 0; k < nSegments - 1; k++)
            {
                segments[k].pos.Y = segments[k].pos.Y + heightFixStart;
            }
        }

        /// <summary>
        /// Adds ten random bumps. Each picks a centre segment and a size from 0 to 2, and a height
        /// in [-30, 30)·(size+1) that falls off as 1/(d+1)² with distance d from the centre. Each
        /// change is applied only when it keeps that anchor more than 10 above the ground, and
        /// indices outside the track are skipped. Example: size 2 and height 60 at segment 20 give
        /// +60 at 20, +15 at 19 and 21, and about +6.67 at 18 and 22.
        /// </summary>
        public void GenerateAddBump(Random rand, GroundMap groundMap)
        {
            float minDistHeight = 10;
            for(int n = 0; n < 10; n++)
            {
                // rand.Next(3) yields 0, 1 or 2 extra segments on each side of the centre.
                int sizeBump = rand.Next(3);
                float heightBump = ((float)rand.NextDouble() * 60 - 30) * (sizeBump + 1);
                int nbrBump = rand.Next(nSegments);
                float localHeightBump;
                int ind; 
                for (int k = 0; k <= sizeBump; k++)
                {
                    // Offsets k = 0..size use divisors 1, 4 and 9 on the forward side.
                    localHeightBump = heightBump / FMath.Sq(k + 1);
                    ind = nbrBump + k;
                    if(ind < nSegments)
                        if(segments[ind].pos.Y + localHeightBump > groundMap.Height(segments[ind].pos.X, segments[ind].pos.Z) + minDistHeight)
                            segments[ind].pos.Y = segments[ind].pos.Y + localHeightBump;
                }
                for (int k = -1; k >= -sizeBump; k--)
                {
                    // k - 1 for negative k gives -2 and -3, whose squares 4 and 9 mirror the
                    // forward side.
                    localHeightBump = heightBump / FMath.Sq(k - 1);
                    ind = nbrBump + k;
                    if (ind >= 0)
                        if (segments[ind].pos.Y + localHeightBump > groundMap.Height(segments[ind].pos.X, segments[ind].pos.Z) + minDistHeight)
                            segments[ind].pos.Y = segments[ind].pos.Y + localHeightBump;
                }
            }
        }

        /// <summary>
        /// Repeatedly nudges anchor heights until every leg's gradient (rise over horizontal
        /// distance) lies within [-maxDownSlope, maxUpSlope] and the first leg descends more
        /// steeply than -0.05. It gives up after 10000 passes with a message box. Each pass
        /// corrects local slopes with smoothing, limits accumulated climbs and drops against
        /// maxTotalUp and maxTotalDown, lifts the track for ground clearance, and then measures
        /// every leg again. After 5000 passes the step grows from 1 to 5 units.
        /// </summary>
        public void GenerateEvenSlopes(GroundMap groundMap)
        {
            float minDistHeight = 10;
            float dzUp = RandomCoasterData.maxUpSlope;
            float dzDn = RandomCoasterData.maxDownSlope;
            float[] zAng = new float[nSegments];
            int maxCalc = 0;
            bool succes = false;
            // maxCalc counts the passes and is reported if the loop ends without success.
            while (!succes & maxCalc < 10000)
            {
                maxCalc++;
                float zAngleAv, heightFixStart, yBefore1, dist;
                float adjust = 1;

                if (maxCalc > 5000)
                    adjust = 5;
                else if (maxCalc > 8000)
                    adjust = 20;

                for (int k = 0; k < segments.Length; k++)
                {
                    zAngleAv = 0;
                    heightFixStart = groundMap.Height(segments[k].pos.X, segments[k].pos.Z);
                    // First leg: if it descends by less than 0.05, the first anchor rises by 1. If
                    // it drops too steeply, the two ends move towards each other by adjust.
                    if (k == 0)
                    {
                        dist = (new Vector2(segments[k + 1].pos.X, segments[k + 1].pos.Z) - new Vector2(segments[k].pos.X, segments[k].pos.Z)).Length();
                        zAngleAv = (segments[k + 1].pos.Y - segments[k].pos.Y) / dist;
                        if (zAngleAv > -0.05f)
                        {
                            segments[k].pos.Y = segments[k].pos.Y + 1;
                        }
                        else if (zAngleAv < -dzDn)
                        {
                            segments[k + 1].pos.Y = segments[k + 1].pos.Y + adjust;
                            segments[k].pos.Y = segments[k].pos.Y - adjust;
                        }
                    }
                    else if (k == nSegments - 1)
                    {
                        dist = (new Vector2(segments[k].pos.X, segments[k].pos.Z) - new Vector2(segments[k - 1].pos.X, segments[k - 1].pos.Z)).Length();
                        zAngleAv = (segments[k].pos.Y - segments[k - 1].pos.Y) / dist;
                        if (zAngleAv < 0)
                        {
                            segments[k].pos.Y = segments[k].pos.Y + 1;
                        }
                        else if (zAngleAv > dzUp)
                        {
                            segments[k - 1].pos.Y = segments[k - 1].pos.Y + adjust;
                            segments[k].pos.Y = segments[k].pos.Y - adjust;
                            if (segments[k].pos.Y < heightFixStart + minDistHeight)
                            {
                                yBefore1 = heightFixStart + minDistHeight - segments[k].pos.Y;
                                segments[k].pos.Y = segments[k].pos.Y + yBefore1;
                                segments[k - 1].pos.Y = segments[k - 1].pos.Y + yBefore1;
                            }
                        }
                    }
                    else if (k < nSegments - 1)
                    {
                        dist = (new Vector2(segments[k + 1].pos.X, segments[k + 1].pos.Z) - new Vector2(segments[k].pos.X, segments[k].pos.Z)).Length();
                        zAngleAv = (segments[k + 1].pos.Y - segments[k].pos.Y) / dist;
                        if (zAngleAv > dzUp | zAngleAv < -dzDn)
                        {
                            if (zAngleAv < -dzDn)
                            {
                                segments[k + 1].pos.Y = segments[k + 1].pos.Y + adjust;
                            }
                            if (zAngleAv > dzUp)
                            {
                                segments[k].pos.Y = segments[k].pos.Y + adjust;
                            }
                            float y0;
                            float y1;
                            float y2;
                            float y3;
                            float y4;
                            y2 = segments[k].pos.Y;
                            y1 = y2;
                            y0 = y2;
                            y3 = y2;
                            y4 = y2;
                            if (k > 0)
                                y1 = segments[k - 1].pos.Y;
                            if (k > 1)
                                y0 = segments[k - 2].pos.Y;
                            if (k < nSegments - 1)
                                y1 = segments[k + 1].pos.Y;
                            if (k < nSegments - 2)
                                y0 = segments[k + 2].pos.Y;
                            // The weights 0.2, 0.5, 0.9, 0.5 and 0.2 sum to 2.3, so dividing by
                            // 2.3 leaves a flat stretch unchanged: five heights of 50 give 50.
                            float ypc = y0 * 0.2f + y1 * 0.5f + y2 * 0.9f + y3 * 0.5f + y4 * 0.2f;
                            ypc = ypc / 2.3f;
                            segments[k].pos.Y = ypc;
                            // A smoothed anchor below ground + 10 is raised by its shortfall plus
                            // adjust, and each neighbour handled below gets a tenth of that lift.
                            if (segments[k].pos.Y < heightFixStart + minDistHeight)
                            {
                                yBefore1 = heightFixStart + minDistHeight - segments[k].pos.Y + adjust;
                                segments[k].pos.Y = segments[k].pos.Y + yBefore1;
                                if (k < nSegments - 1)
                                {
                                    segments[k + 1].pos.Y = segments[k + 1].pos.Y + yBefore1 * 0.1f;
                                }
                                if (k > 1)
                                {
                                    segments[k - 1].pos.Y = segments[k - 1].pos.Y + yBefore1 * 0.1f;
                                }
                            }
                        }
                    }
                }

                {
                    // diffY accumulates consecutive steps of the same sign and restarts at the
                    // current step when the sign changes. Steps +10, +15, -5 give 10, 25, -5.
                    float diffY = 0;
                    for (int k = 0; k < segments.Length - 1; k++)
                    {
                        float dy2 = segments[k + 1].pos.Y - segments[k].pos.Y;
                        if (dy2 > 0 & diffY >= 0 | dy2 < 0 & diffY <= 0)
                            diffY = diffY + dy2;
                        else
                            diffY = dy2;
                        // When a climb exceeds maxTotalUp, anchors from k onward are lowered by
                        // adjust up to and including the first one followed by a non-rising step.
                        // Drops beyond maxTotalDown are handled symmetrically by raising.
                        if (diffY > RandomCoasterData.maxTotalUp)
                        {
                            for (int j = k; j < segments.Length; j++)
                            {
                                segments[j].pos.Y = segments[j].pos.Y - adjust;
                                if (j < segments.Length - 1)
                                {
                                    dy2 = segments[j + 1].pos.Y - segments[j].pos.Y;
                                    if (dy2 <= 0)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        else if (diffY < -RandomCoasterData.maxTotalDown)
                        {
                            for (int j = k; j < segments.Length; j++)
                            {
                                segments[j].pos.Y = segments[j].pos.Y + adjust;
                                if (j < segments.Length - 1)
                                {
                                    dy2 = segments[j + 1].pos.Y - segments[j].pos.Y;
                                    if (dy2 >= 0)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                {
                    // Same clearance rule as GenerateRemoveXsections. Every anchor is checked, but
                    // the last is not lifted.
                    float heightFixStart2 = 0;
                    for (int k = 0; k < nSegments; k++)
                    {
                        if (segments[k].pos.Y < groundMap.Height(segments[k].pos.X, segments[k].pos.Z) + minDistHeight)
                        {
                            if (groundMap.Height(segments[k].pos.X, segments[k].pos.Z) + minDistHeight - segments[k].pos.Y > heightFixStart2)
                                heightFixStart2 = groundMap.Height(segments[k].pos.X, segments[k].pos.Z) + minDistHeight - segments[k].pos.Y;
                        }
                    }
                    for (int k = 0; k < nSegments - 1; k++)
                    {
                        segments[k].pos.Y = segments[k].pos.Y + heightFixStart2;
                    }
                }
                // zAng[k] stores the gradient of the leg starting at k, and the final entry
                // repeats the last leg's gradient, so every index is checked against the limits.
                for (int k = 0; k < nSegments - 1; k++)
                {
                    dist = (new Vector2(segments[k + 1].pos.X, segments[k + 1].pos.Z) - new Vector2(segments[k].pos.X, segments[k].pos.Z)).Length();
                    zAngleAv = (segments[k + 1].pos.Y - segments[k].pos.Y) / dist;
                    zAng[k] = zAngleAv;
                }
                int k0 = nSegments - 1;
                float dist0 = (new Vector2(segments[k0].pos.X, segments[k0].pos.Z) - new Vector2(segments[k0 - 1].pos.X, segments[k0 - 1].pos.Z)).Length();
                float zAngleAv0 = (segments[k0].pos.Y - segments[k0 - 1].pos.Y) / dist0;
                zAng[k0] = zAngleAv0;
                succes = true;
                for (int k = 0; k < nSegments; k++)
                {
                    if (zAng[k] > dzUp | zAng[k] < -dzDn)
                    {
                        succes = false;
                        break;
                    }
                }
                // Success also requires the first leg to descend by more than 0.05.
                if (zAng[0] > -0.05f)
                {
                    succes = false;
                }
            }

            // The message box is shown even when GameSetup.DEBUG is off.
            if(!succes)
                MessageBox.Show("Didnt succed in making correct slopes after " + maxCalc.ToString() + " iterations");
        }

        /// <summary>
        /// Lays out nSegments anchors as a random walk at a flat height of 1.1 times the water
        /// height. Each step turns the heading when a curve part is running and then advances.
        /// Parts are curves or arches chosen by coin flip; within 200 units of the world edge, a
        /// turning-back curve is started instead, with direction and length taken from the
        /// direction to the world centre, and an arch of five segments follows it. Every segment
        /// gets the starting profile and a mix whose whole surface is centre band; variety in
        /// profiles and heights is left to GenerateImposeStyle and the height methods.
        /// </summary>
        public void GenerateRandomCoasterOutlay(Random rand)
        {
            nZ = RandomCoasterData.nZ;
            nX = RandomCoasterData.nX;
            nSegments = RandomCoasterData.nSegments;
            segments = new CoasterSegment[nSegments];

            Vector3 offSet = new Vector3(0, 0, 0);

            int numRest = 3;
            bool isPartStart = false;
            bool isCurving = false;
            float archLength = 100;
            float curveDir = 1;
            float curveAngleBetw = FMath.PI / 6;
            float deltaYawAngle = 0;
            bool isArch = false;
            bool isTurningBack = false;
            bool isWallBump = false;

            Vector3 startPosition = RandomCoasterData.startPosition;
            // Random start heading in [0, 2π).
            float startYawAngle = FMath.PI * (float)rand.NextDouble() * 2;
            float startRad = RandomCoasterData.rad0;
            float startRadAngle = RandomCoasterData.radAngle0;
            float segLength = 50;
            float yawAngle;
            // Every anchor in this layout is placed at this same height.
            float yPos = GameSetup.waterHeight * 1.1f;

            offSet = startPosition;
            yawAngle = startYawAngle;
            float rad = startRad;
            float radAngle = startRadAngle;
            float rollAngle = 0;
            bool isup = true;
            offSet.Y = yPos;

            string name = "First segment";
            float mixingLeftSlip = 0;
            float mixingLeftMix = 0;
            float mixingCentre = 1;
            // Weights 0, 0, 1 mirrored into five bands give boundaries 0, 0, 1, 1, so the whole
            // surface belongs to the centre band.
            float mixingTot = mixingLeftSlip + mixingLeftMix + mixingCentre + mixingLeftMix + mixingLeftSlip;
            float mixingA0 = mixingLeftSlip / mixingTot;
            float mixingA1 = (mixingLeftSlip + mixingLeftMix) / mixingTot;
            float mixingB0 = (mixingLeftSlip + mixingLeftMix + mixingCentre) / mixingTot;
            float mixingB1 = (mixingLeftSlip + mixingLeftMix + mixingCentre + mixingLeftMix) / mixingTot;
            segments[0] = new CoasterSegment(nX, nZ, yawAngle, rollAngle, rad, radAngle, isup, mixingA0, mixingA1, mixingB0, mixingB1, offSet, 0, name);
            for (int k = 1; k < nSegments; k++)
            {
                float edgeMargin = 200;
                float bndEdgeDist = 200;
                // The edge check is skipped while a turning-back part runs, so a turn already in
                // progress is not restarted.
                if (!isTurningBack & (offSet.X < edgeMargin | offSet.X > GameSetup.worldXSize - edgeMargin | offSet.Z < bndEdgeDist |
                    offSet.Z > GameSetup.worldZSize - bndEdgeDist))
                {
                    isPartStart = true;
                    isCurving = true;
                    isArch = false;
                    isTurningBack = true;
                    isWallBump = true;

                    //Find direction to centrum:
                    Vector2 centrum = new Vector2(GameSetup.worldXSize / 2, GameSetup.worldZSize / 2);
                    Vector2 offSetPos = new Vector2(offSet.X, offSet.Z);
                    Vector2 dist2 = centrum - offSetPos;
                    // distAngle is the direction from the anchor to the world centre. distAngle2
                    // is the heading rotated by a quarter turn and wrapped into [0, 2π].
                    float distAngle = FMath.AtanFull(dist2.X, dist2.Y);

                    curveAngleBetw = FMath.PI / 4;
                    float distAngle2 = yawAngle + FMath.PI / 2;
                    if (distAngle2 > FMath.PI * 2)
                        distAngle2 = distAngle2 - FMath.PI * 2;
                    else if (distAngle2 < 0)
                        distAngle2 = distAngle2 + FMath.PI * 2;
                    // Picks the turn direction and length by comparing the two angles. For yaw =
                    // 1, distAngle2 = 2.571, and either branch gives (π/2)/(π/4) = 2, so numRest =
                    // 2.
                    if (distAngle < distAngle2)
                    {
                        numRest = (int)((distAngle2 - yawAngle) / curveAngleBetw);
                        curveDir = -1;
                    }
                    else
                    {
                        numRest = (int)((yawAngle - distAngle2) / curveAngleBetw);
                        curveDir = 1;
                    }
                    archLength = 20;
                    deltaYawAngle = FMath.PI / 20;
                }

                // With no part running, a new one starts. A pending wall bump forces an arch with
                // numRest 4; otherwise a coin flip chooses between curve and arch.
                if (!isPartStart)
                {
                    isPartStart = true;

                    int randI = rand.Next(2);

                    if (isWallBump)
                    {
                        isWallBump = false;
                        isArch = true;
                        numRest = 4;
                    }

                    else if (randI == 0)
                    {
                        isCurving = true;
                        numRest = rand.Next(6) + 1;
                        archLength = (float)rand.NextDouble() * 20 + 5;
                        if (rand.NextDouble() < 0.5)
                            curveDir = 1;
                        else
                            curveDir = -1;
                        // n lies in [8,19] and is raised to at least numRest+1, so the numRest+1
                        // curve steps of 2π/n turn at most one full circle. n = 8 gives π/4 per
                        // step.
                        int n = rand.Next(8,20);
                        n = Math.Max(numRest + 1, n);
                        curveAngleBetw = FMath.PI * 2 / n;
                        // The roll per curve segment is curveDir·deltaYawAngle, and deltaYawAngle
                        // is below π/(2n).
                        deltaYawAngle = FMath.PI * (float)rand.NextDouble() * 0.5f / n;
                    }
                    else if (randI == 1)
                    {
                        // Arch length: numRest is 1 by default, and each of three independent
                        // draws can override it, with the last successful draw winning.
                        isArch = true;
                        numRest = 1;
                        if (rand.NextDouble() > 0.8f)
                            numRest = 2;
                        if (rand.NextDouble() > 0.95)
                            numRest = 3;
                        if (rand.NextDouble() > 0.99)
                            numRest = 4;
                    }
                }

                // Profile and roll are reset for every segment; a curve part then overrides the
                // roll.
                rad = startRad;
                radAngle = startRadAngle;
                rollAngle = 0;
                isup = true;

                if (isCurving)
                {
                    float dYawAngle = curveDir * curveAngleBetw;
                    yawAngle = yawAngle + dYawAngle;
                    rollAngle = curveDir * deltaYawAngle;
                }


                if (yawAngle > FMath.PI * 2)
                    yawAngle = yawAngle - FMath.PI * 2;

                // vecX is built from the length drawn in the previous step before a new one is
                // drawn, so the first step is always 50 units long.
                Vector3 vecX = new Vector3(segLength, 0, 0);
                segLength = RandomCoasterData.segmentLengthVar.NextScaled(rand);
                // The yaw plus π/2 rotation turns the local X step into the heading direction, and
                // the height is then reset to the flat value.
                Matrix rotMyY2 = Matrix.RotationYawPitchRoll(yawAngle + (float)Math.PI / 2, 0, 0);
                vecX = Vector3.TransformCoordinate(vecX, rotMyY2);
                offSet = offSet + vecX;
                offSet.Y = yPos;

                name = "Coaster segment nbr:" + ((k + 1).ToString("N0"));
                mixingLeftSlip = 0;
                mixingLeftMix = 0;
                mixingCentre = 1;
                mixingTot = mixingLeftSlip + mixingLeftMix + mixingCentre + mixingLeftMix + mixingLeftSlip;
                mixingA0 = mixingLeftSlip / mixingTot;
                mixingA1 = (mixingLeftSlip + mixingLeftMix) / mixingTot;
                mixingB0 = (mixingLeftSlip + mixingLeftMix + mixingCentre) / mixingTot;
                mixingB1 = (mixingLeftSlip + mixingLeftMix + mixingCentre + mixingLeftMix) / mixingTot;
                if (float.IsNaN(mixingA0) | float.IsNaN(mixingA1) | float.IsNaN(mixingB0) | float.IsNaN(mixingB1))
                {
                    MessageBox.Show("isnan!");
                }
                segments[k] = new CoasterSegment(nX, nZ, yawAngle, rollAngle, rad, radAngle, isup, mixingA0, mixingA1, mixingB0, mixingB1, offSet, k, name);
                segments[k].isAStartingPoint = false;
                // A part lasts numRest+1 segments: with numRest = 2, the counter reaches -1 after
                // the third segment, and all part flags are cleared so the next iteration starts a
                // new part.
                numRest--;
                if (numRest < 0)
                {
                    isPartStart = false;
                    isArch = false;
                    isCurving = false;
                    isTurningBack = false;
                }
            }


            // The last-segment flag makes CreateAllVertexBuffers skip this segment's mesh buffer
            // and makes the segment file format omit its material block.
            segments[nSegments - 1].isLastSegment = true;
        }

        /// <summary>
        /// Generates a full random track with heights, profiles, roll, inversion and surface mix
        /// chosen per segment. The heading starts at π, and the first anchor sits at
        /// RandomCoasterData.startPosition raised to max(ground + heightAboveGround, maxHeight) and
        /// at least 10 above water. Steps are a fixed 100 units. Heights either follow the ground
        /// blended with the previous height (isFollowGround) or descend by about descentPerSegment,
        /// reversing at minHeight and maxHeight. Edge handling and part selection match
        /// GenerateRandomCoasterOutlay, with different part lengths and angles.
        /// </summary>
        public void GenerateRandomCoaster(GroundMap groundMap)
        {
            nZ = RandomCoasterData.nZ;
            nX = RandomCoasterData.nX;
            nSegments = RandomCoasterData.nSegments;

            float centerPointRadius = RandomCoasterData.centerPointRadius;
            float dGoOut = RandomCoasterData.radiusIncreasePerSegment;
            float rad0 = RandomCoasterData.rad0;
            float radAngle0 = RandomCoasterData.radAngle0;
            float maxTilt = RandomCoasterData.maxTilt;
            bool isFollowGround = RandomCoasterData.isFollowGround;

            float rectRadianDiv2 = FMath.PI;
            Vector3 centrum = RandomCoasterData.startPosition;
            
            float heightOverground = 100;
            float heightAboveGround = RandomCoasterData.heightAboveGround;

            Vector3 levelPosCentre = new Vector3(GameSetup.worldXSize / 2, 0, GameSetup.worldZSize / 2);

            int numPerTurn = RandomCoasterData.numPerTurn;

            float maxHeight = RandomCoasterData.maxHeight;
            float minHeight = RandomCoasterData.minHeight;
            float descentDist = RandomCoasterData.descentPerSegment;

            segments = new CoasterSegment[nSegments];
            // A new Random is created here rather than taken from a caller, so a layout cannot be
            // reproduced from a caller's seed.
            Random rand = new Random();
            float curveHeight;
            if (isFollowGround)
                curveHeight = maxHeight;
            else
                curveHeight = maxHeight;

            int numRest = 3;
            bool isPartStart = false;
            bool isCurving = false;
            float archLength = 100;
            float curveDir = 1;
            float curveAngleBetw = FMath.PI / 6;
            float deltaYawAngle = 0;
            bool isArch = false;
            bool isTurningBack = false;
            bool isWallBump = false;

            // rad0 scaled by a factor in (0.5, 1].
            float rad = rad0 * (1 - (float)rand.NextDouble() * 0.5f);
            float yAng0 = radAngle0;
            // Starting tilt is maxTilt times a value in [-0.3, 0.7).
            float zAngle0 = maxTilt * (float)(rand.NextDouble() - 0.3f);
            bool start = true;
            // The start height is the higher of ground clearance and maxHeight, with the water
            // floor applied last.
            centrum.Y = groundMap.Height(centrum.X, centrum.Z) + heightAboveGround;
            centrum.Y = Math.Max(centrum.Y, curveHeight);
            if (centrum.Y < GameSetup.waterHeight + 10)
                centrum.Y = GameSetup.waterHeight + 10;
            string name = "First segment";
            // First-segment mix: no slip, left mix below 0.1, centre at least 0.5. Left mix 0.05
            // and centre 0.8 give a total of 0.9 and boundaries 0, 0.056, 0.944 and 1.
            float mixingLeftSlip = 0 * (float)rand.NextDouble();
            float mixingLeftMix = 0.1f * (float)rand.NextDouble();
            float mixingCentre = 1 * (float)rand.NextDouble();
            if (mixingCentre < 0.5f)
                mixingCentre = 0.5f;

            float mixingTot = mixingLeftSlip + mixingLeftMix + mixingCentre + mixingLeftMix + mixingLeftSlip;
            float mixingA0 = mixingLeftSlip / mixingTot;
            float mixingA1 = (mixingLeftSlip + mixingLeftMix) / mixingTot;
            float mixingB0 = (mixingLeftSlip + mixingLeftMix + mixingCentre) / mixingTot;
            float mixingB1 = (mixingLeftSlip + mixingLeftMix + mixingCentre + mixingLeftMix) / mixingTot;
                
            segments[0] = new CoasterSegment(nX, nZ, rectRadianDiv2, zAngle0, rad, yAng0, start, mixingA0, mixingA1, mixingB0, mixingB1, centrum, 0, name);
            for (int k = 1; k < nSegments; k++)
            {
                float edgeMargin = 200;
                float bndEdgeDist = 200;
                // Same edge test as the outlay generator, with rectRadianDiv2 as the heading.
                if (!isTurningBack & (centrum.X < edgeMargin | centrum.X > GameSetup.worldXSize - edgeMargin | centrum.Z < bndEdgeDist |
                    centrum.Z > GameSetup.worldZSize - bndEdgeDist))
                {
                    isPartStart = true;
                    isCurving = true;
                    isArch = false;
                    isTurningBack = true;
                    isWallBump = true;

                    //Find direction to centrum:
                    Vector2 centrum2DPos = new Vector2(GameSetup.worldXSize / 2, GameSetup.worldZSize / 2);
                    Vector2 offSetPos = new Vector2(centrum.X, centrum.Z);
                    Vector2 dist2 = new Vector2();
                    dist2 = centrum2DPos - offSetPos;
                    float distAngle = FMath.AtanFull(dist2.X, dist2.Y);

                    curveAngleBetw = FMath.PI / 4;
                    float distAngle2 = rectRadianDiv2 + FMath.PI / 2;
                    if (distAngle2 > FMath.PI * 2)
                        distAngle2 = distAngle2 - FMath.PI * 2;
                    else if (distAngle2 < 0)
                        distAngle2 = distAngle2 + FMath.PI * 2;

                    if (distAngle < distAngle2)
                    {
                        numRest = (int)((distAngle2 - rectRadianDiv2) / curveAngleBetw);
                        curveDir = -1;
                    }
                    else
                    {
                        numRest = (int)((rectRadianDiv2 - distAngle2) / curveAngleBetw);
                        curveDir = 1;
                    }
                    archLength = 20;
                    deltaYawAngle = FMath.PI / 20;
                }

                if (!isPartStart)
                {
                    isPartStart = true;

                    int randI = rand.Next(2);

                    if (isWallBump)
                    {
                        isWallBump = false;
                        isArch = true;
                        numRest = 4;
                    }

                    else if (randI == 0)
                    {
                        isCurving = true;
                        // Curves last numRest+1 segments, between 4 and 9.
                        numRest = rand.Next(6) + 3;
                        archLength = (float)rand.NextDouble() * 20 + 5;
                        if (rand.NextDouble() < 0.5)
                            curveDir = 1;
                        else
                            curveDir = -1;
                        // Step angle is π divided by a value in [4, 8), so between π/8 and π/4.
                        // Roll per step is at most π/20, because archLength is below 25 and 25/500
                        // = 0.05.
                        curveAngleBetw = FMath.PI / ((float)rand.NextDouble() * 4 + 4);
                        deltaYawAngle = FMath.PI * ((float)rand.NextDouble() * archLength / 500);
                    }
                    else if (randI == 1)
                    {
                        isArch = true;
                        numRest = 1;
                        if (rand.NextDouble() > 0.8f)
                            numRest = 2;
                        if (rand.NextDouble() > 0.95)
                            numRest = 3;
                        if (rand.NextDouble() > 0.99)
                            numRest = 4;
                    }
                }

                // Per-segment profile: radius and arc angle are each scaled by a factor in (0.3,
                // 1]. With 10% chance the arc instead spans 1.8π at a tenth of rad0.
                rad = rad0 * (1 - (float)rand.NextDouble() * 0.7f);
                yAng0 = radAngle0 * (1 - (float)rand.NextDouble() * 0.7f);
                if (rand.NextDouble() < 0.1f)
                {
                    yAng0 = FMath.PI * 1.8f;
                    rad = rad0 * 0.1f;
                }
                // Tilt lies in [-maxTilt/2, maxTilt/2).
                zAngle0 = maxTilt * (float)(rand.NextDouble() - 0.5);
                start = true;
                // About 5% of segments are inverted.
                if (rand.NextDouble() < 0.05f)
                    start = false;
                if (isArch)
                {
                    if (rand.NextDouble() < 0)
                        start = false;
                }

                if (isCurving)
                {
                    float dYawAngle = curveDir * curveAngleBetw;
                    rectRadianDiv2 = rectRadianDiv2 + dYawAngle;
                    zAngle0 = curveDir * deltaYawAngle;
                }

                if (rectRadianDiv2 > FMath.PI * 2)
                    rectRadianDiv2 = rectRadianDiv2 - FMath.PI * 2;

                // The step length is a fixed 100 units.
                Vector3 vecX = new Vector3(heightOverground, 0, 0);
                Matrix rotMyY2 = Matrix.RotationYawPitchRoll(rectRadianDiv2 + (float)Math.PI / 2, 0, 0);
                vecX = Vector3.TransformCoordinate(vecX, rotMyY2);
                centrum = centrum + vecX;

                if(isFollowGround)
                {
                    // Blends one part ground target with four parts previous height, floored so
                    // one step drops at most groundMap.maxHeight/100, and never below the ground
                    // target. Example: target 40, previous 100, maxHeight 500 give a blend of 88,
                    // raised to the floor of 95, so Y = 95.
                    float centrGround = groundMap.Height(centrum.X, centrum.Z) + heightAboveGround;
                    float centrCurve = (1 * centrGround + 4 * curveHeight) / 5;
                    if (centrCurve < curveHeight - groundMap.maxHeight / 100)
                        centrCurve = curveHeight - groundMap.maxHeight / 100;
                    centrum.Y = Math.Max(centrGround, centrCurve);
                    if (centrum.Y < GameSetup.waterHeight + 10)
                        centrum.Y = GameSetup.waterHeight + 10;
                    curveHeight = centrum.Y;
                }
                else
                {
                    // Each step descends by descentDist times a factor in [0.7, 1.3). Reaching
                    // minHeight flips the sign so later steps climb, and maxHeight flips it back.
                    // Example: height 52, step 10, factor 1, min 50 gives 42, clamped to 50, with
                    // descentDist now -10.
                    curveHeight = curveHeight - descentDist * ((float)rand.NextDouble() * 0.6f + 0.7f);
                    if (curveHeight < minHeight)
                    {
                        curveHeight = minHeight;
                        descentDist = -Math.Abs(descentDist);
                    }
                    if (curveHeight > maxHeight)
                    {
                        curveHeight = maxHeight;
                        descentDist = Math.Abs(descentDist);
                    }
                    centrum.Y = curveHeight;
                }

                name = "Coaster segment nbr:" + ((k+1).ToString("N0"));
                // Random mix with three 5% overrides checked in turn, so a later override replaces
                // an earlier one; the third restores a pure centre band.
                mixingLeftSlip = 0 * (float)rand.NextDouble();
                mixingLeftMix = 0.4f * (float)rand.NextDouble() + 0.01f;
                mixingCentre = 1 * (float)rand.NextDouble() + 0.1f;
                if (mixingCentre < 0.5f)
                    mixingCentre = 0.5f;
                if (rand.NextDouble() < 0.05f)
                {
                    mixingLeftSlip = 0.1f;
                    mixingLeftMix = 0.4f;
                    mixingCentre = 0;
                }
                if (rand.NextDouble() < 0.05f)
                {
                    mixingCentre = 0;
                    mixingLeftMix = 1;
                }
                if (rand.NextDouble() < 0.05f)
                {
                    mixingLeftSlip = 0;
                    mixingLeftMix = 0;
                    mixingCentre = 1;
                }

                mixingTot = mixingLeftSlip + mixingLeftMix + mixingCentre + mixingLeftMix + mixingLeftSlip;
                mixingA0 = mixingLeftSlip / mixingTot;
                mixingA1 = (mixingLeftSlip + mixingLeftMix) / mixingTot;
                mixingB0 = (mixingLeftSlip + mixingLeftMix + mixingCentre) / mixingTot;
                mixingB1 = (mixingLeftSlip + mixingLeftMix + mixingCentre + mixingLeftMix) / mixingTot;
                if (float.IsNaN(mixingA0) | float.IsNaN(mixingA1) | float.IsNaN(mixingB0) | float.IsNaN(mixingB1))
                { 
                    if(GameSetup.DEBUG)
                        MessageBox.Show("isnan!"); 
                }
                segments[k] = new CoasterSegment(nX, nZ, rectRadianDiv2, zAngle0, rad, yAng0, start, mixingA0, mixingA1, mixingB0, mixingB1, centrum, k, name);
                segments[k].isAStartingPoint = false;
                numRest--;
                if (numRest < 0)
                {
                    isPartStart = false;
                    isArch = false;
                    isCurving = false;
                    isTurningBack = false;
                }
            }


            // Marks the end so buffer creation and saving treat it as the spline-closing segment.
            segments[nSegments - 1].isLastSegment = true;
        }


        /// <summary>
        /// Optionally recomputes row counts, then builds every segment's full mesh from its own
        /// cross section and three neighbours, and finally the low-detail copies. With isChangeNZ,
        /// DetermineNZ proposes counts from slope changes and turns for segments 1 to nSegments-2.
        /// The counts of segments 1 to nSegments-3 are then scaled so their total approaches a
        /// performance-dependent target and clamped to [nZMin, nZMax]. Segment 0 keeps its nZ. At
        /// least three segments are needed, which LoadFromFile checks.
        /// </summary>
        public void CalcSegments(bool isChangeNZ)
        {
            if (isChangeNZ)
            {
                for (int k = 1; k < nSegments - 2; k++)
                {
                    segments[k].DetermineNZ(nZ, segments[k - 1], segments[k + 1], segments[k + 2]);
                }
                // Nothing follows the last segment, so it is passed twice as both following
                // neighbours.
                segments[nSegments - 2].DetermineNZ(nZ, segments[nSegments - 3], segments[nSegments - 1], segments[nSegments - 1]);

                // Defaults used when the grade matches none of the cases.
                maxNzTot = 2000;
                int netNZ = nSegments * 12;
                int nZMax = 25;
                int nZMin = 4;
                switch (GameSetup.computerPerformance)
                {
                    case GameSetup.Grade.Max:
                        maxNzTot = 2500;
                        netNZ = nSegments * 12;
                        nZMax = 25;
                        nZMin = 6;
                        break;
                    case GameSetup.Grade.High:
                        maxNzTot = 1500;
                        netNZ = nSegments * 8;
                        nZMax = 12;
                        nZMin = 4;
                        break;
                    case GameSetup.Grade.Mid:
                        maxNzTot = 1000;
                        netNZ = nSegments * 4;
                        nZMax = 8;
                        nZMin = 3;
                        break;
                    case GameSetup.Grade.Low:
                        maxNzTot = 800;
                        netNZ = nSegments * 3;
                        nZMax = 6;
                        nZMin = 3;
                        break;
                    case GameSetup.Grade.Min:
                        maxNzTot = 500;
                        netNZ = nSegments * 3;
                        nZMax = 4;
                        nZMin = 3;
                        break;
                }

                // Example for Grade.High with 100 segments: target 800, cap 1500. If nNz sums to
                // 500, the factor is 1.6, so nZ 6 becomes 9 and nZ 10 becomes 16, clamped to 12.
                if (netNZ > maxNzTot) netNZ = maxNzTot;
                // Lowers the minimum when it alone would exceed the cap: Grade.Min with 200
                // segments gives 600 > 500, so nZMin becomes floor(2.5) = 2.
                if (nSegments * nZMin > maxNzTot)
                    nZMin = (int)Math.Floor((float)maxNzTot / (float)nSegments);

                nNz = 0;
                for (int k = 1; k < nSegments - 2; k++)
                {
                    nNz = nNz + segments[k].nZ;
                }
                float factor = 1;
                // Scales up toward netNZ when the sum falls short, scales down to the cap when it
                // exceeds maxNzTot, and otherwise leaves counts unchanged.
                if (nNz < netNZ)
                    factor = (float)netNZ / (float)nNz;
                else if (nNz > maxNzTot)
                    factor = (float)maxNzTot / (float)nNz;
                for (int k = 1; k < nSegments - 2; k++)
                {
                    int newNz = (int)(factor * segments[k].nZ);
                    if (newNz < nZMin)
                        newNz = nZMin;
                    if (newNz > nZMax)
                        newNz = nZMax;
                    segments[k].nZ = newNz;
                    // Counts must match the new nZ, because buffers created later are sized from
                    // them.
                    segments[k].vertexCount = segments[k].nX * segments[k].nZ;
                    segments[k].indicesCount = (segments[k].nX - 1) * (segments[k].nZ - 1) * 6;

                    segments[k].triangleCount = segments[k].indicesCount / 3;
                }
            }
            // Segment 0 passes itself as its predecessor, so its spline starts with a repeated
            // control point.
            segments[0].CalcFullSegment(segments[0], segments[1], segments[2]);
            for (int k = 1; k < nSegments - 2; k++)
            {
                segments[k].CalcFullSegment(segments[k - 1], segments[k + 1], segments[k + 2]);
            }
            segments[nSegments - 2].CalcFullSegment(segments[nSegments - 3], segments[nSegments - 1], segments[nSegments - 1]);

            // Runs last, because the mini copies sample the meshes just built.
            CalcMiniSegments();
        }


        /// <summary>
        /// Builds low-detail copies for every meshed segment, and only when GameSetup.isUseMini is
        /// set. It must follow CalcFullSegment, whose arrays it samples.
        /// </summary>
        public void CalcMiniSegments()
        {
            if (GameSetup.isUseMini)
            {
                for (int k = 0; k < nSegments - 1; k++)
                {
                    segments[k].CalcMiniSegment();
                }
            }
        }



        /// <summary>
        /// Creates both railings for every meshed segment from the segments' current geometry, so
        /// it must run after CalcSegments. Any previous table is replaced.
        /// </summary>
        public void CalcRailings()
        {
            railingsT = new CoasterRailing[nSegments - 1, 2];
            for (int i = 0; i <= 1; i++)
                for (int k = 0; k < nSegments - 1; k++)
                {
                    railingsT[k, i] = new CoasterRailing(segments[k], i);
                }
        }

        /// <summary>
        /// Rebuilds the geometry of existing railings from their segments and refreshes their GPU
        /// data. The old buffer is disposed before a new one is created so a changed row count gets
        /// a buffer of the new size before filling.
        /// </summary>
        public void ReCalcRailings(Device device)
        {
            for (int k = 0; k < nSegments - 1; k++)
            {
                for (int i = 0; i <= 1; i++)
                {
                    if (railingsT[k, i] != null)
                    {
                        railingsT[k, i].CalcRailing(segments[k], i);
                        railingsT[k, i].DisposeVertexBuffer();
                        railingsT[k, i].CreateVertexBuffer(device);
                        railingsT[k, i].FillVertexBuffer();
                    }
                }
            }
        }

        /// <summary>
        /// Same result as CalcRailings, built row by row.
        /// </summary>
        public void CalcRandomRailings()
        {
            railingsT = new CoasterRailing[nSegments - 1, 2];

            for (int k = 0; k < nSegments - 1; k++)
            {
                railingsT[k, 0] = new CoasterRailing(segments[k], 0);
                railingsT[k, 1] = new CoasterRailing(segments[k], 1);
            }
        }

        /// <summary>
        /// Compiles the effect used to draw the overview strip.
        /// </summary>
        public void CreateSimpleCoasterEffect(Device dev)
        {
            this.effect = CommonTasks.CreateEffect(dev, effectFilename);
        }

        /// <summary>
        /// Compiles the segment effect once on segment 0 and hands the same object to segments 1 to
        /// nSegments-2. The start-line effect is shared by all segments, the last included. Because
        /// one effect object holds every segment's parameters, each segment's UpdateEffect must be
        /// followed by CommitChanges before its own draw, which the draw methods do. Railings
        /// compile one effect each.
        /// </summary>
        public void CreateSegmentEffect(Device dev)
        {
            segments[0].CreateEffect(dev);
            for (int k = 1; k < nSegments-1; k++)
            {
                segments[k].effect = segments[0].effect;
            }

            segments[0].effectStart = CommonTasks.CreateEffect(dev, segments[0].effectStartFilename);
            for (int k = 1; k < nSegments; k++)
            {
                segments[k].effectStart = segments[0].effectStart;
            }

            for (int k = 0; k < nSegments - 1; k++)
            {
                if (railingsT[k, 0] != null) railingsT[k, 0].CreateEffect(dev);
                if (railingsT[k, 1] != null) railingsT[k, 1].CreateEffect(dev);
            }
        }

        /// <summary>
        /// Loads textures for every meshed segment and its existing railings.
        /// </summary>
        public void LoadTextures(Device dev)
        {
            for (int k = 0; k < nSegments - 1; k++)
            {
                this.segments[k].LoadTexture(dev, true);
                if (this.railingsT[k, 0] != null) this.railingsT[k, 0].LoadTexture(dev, true);
                if (this.railingsT[k, 1] != null) this.railingsT[k, 1].LoadTexture(dev, true);
            }
        }


        /// <summary>
        /// Creates GPU buffers sized from the counts set by CalcSegments and CalcRailing; mini
        /// buffers are created only when mini meshes are enabled. This must run before
        /// FillSegmentsVertexBuffers.
        /// </summary>
        public void CreateVertexBuffers(Device dev)
        {
            // Includes the last segment, which still needs its start-line buffer.
            for (int k = 0; k < nSegments; k++)
            {
                this.segments[k].CreateAllVertexBuffers(dev);
            }

            for (int k = 0; k < nSegments - 1; k++)
            {
                if (railingsT[k, 0] != null) railingsT[k, 0].CreateVertexBuffer(dev);
                if (railingsT[k, 1] != null) railingsT[k, 1].CreateVertexBuffer(dev);
            }

            if (GameSetup.isUseMini)
            {
                for (int k = 0; k < nSegments - 1; k++)
                {
                    this.segments[k].CreateMiniVertexBuffer(dev);
                }
            }
        }

        /// <summary>
        /// Copies mesh data into the buffers created by CreateVertexBuffers. Start-line buffers,
        /// including the last segment's, are filled only in editor mode.
        /// </summary>
        public void FillSegmentsVertexBuffers(bool isEditorMode)
        {
            for (int k = 0; k < nSegments - 1; k++)
            {
                this.segments[k].FillVertexBuffer();
            }

            if (isEditorMode)
            {
                for (int k = 0; k < nSegments; k++)
                {
                    this.segments[k].FillVertexBufferStart();
                }
            }

            if (GameSetup.isUseMini)
            {
                for (int k = 0; k < nSegments - 1; k++)
                {
                    this.segments[k].FillMiniVertexBuffer();
                }
            }

            for (int k = 0; k < nSegments - 1; k++)
            {
                if (railingsT[k, 0] != null) railingsT[k, 0].FillVertexBuffer();
                if (railingsT[k, 1] != null) railingsT[k, 1].FillVertexBuffer();
            }
        }

        /// <summary>
        /// Draws transparent segments within maxRenderingDistance, walking sortedSegmentIndDistant
        /// from its end, the nearest segment, towards the farthest. The three flags filter out
        /// segments that are fully above water, fully below water, or neither. Distances come from
        /// the last SortSegments call.
        /// </summary>
        public void DrawTransparentSegments(Device dev, Camera camera, LightProperties light, Counter counter, PlayerBall ball,
            bool isNoUnderwater, bool isNoOverwater, bool isNoMixedwater)
        {
            if (sortedSegmentIndDistant == null)
            {
                sortedSegmentIndDistant = new int[0];
                sortedSegmentIndClosest = new int[0];
            }
            if (!(sortedSegmentIndDistant.Length == nSegments - 1))
            {
                sortedSegmentIndDistant = new int[(nSegments - 1)];
                for (int i = 0; i < nSegments - 1; i++)
                {
                    sortedSegmentIndDistant[i] = i;
                    sortedSegmentIndClosest[i] = i;
                }
            }

            for (int i = (nSegments - 2); i >= 0; i--)
            {
                int sortInd = sortedSegmentIndDistant[i];
                if (this.segments[sortInd].isTransparent & distToCameraArray[sortInd] < maxRenderingDistance)
                {
                    // Mixed segments are the ones with neither water flag set, so each segment
                    // falls into exactly one of the three water classes.
                    if (!(isNoOverwater & this.segments[sortInd].isOverwaterFully) & !(isNoUnderwater & this.segments[sortInd].isUnderwaterFully) &
                        !(isNoMixedwater & !this.segments[sortInd].isOverwaterFully & !this.segments[sortInd].isUnderwaterFully))
                    {
                        // The effect is shared between segments, so parameters are set and
                        // committed right before each draw.
                        this.segments[sortInd].UpdateEffect(camera, light, counter, ball);
                        this.segments[sortInd].effect.CommitChanges();
                        // The mini mesh is used only when it is enabled globally and the segment's
                        // own isUseMini is set.
                        if (GameSetup.isUseMini)
                        {
                            if (this.segments[sortInd].isUseMini)
                                this.segments[sortInd].DrawMiniPrimitives(dev, counter);
                            else
                                this.segments[sortInd].DrawPrimitives(dev, counter);
                        }
                        else
                            this.segments[sortInd].DrawPrimitives(dev, counter);
                    }
                }
            }
        }

        /// <summary>
        /// Draws railings first and then opaque segments, both nearest first and only within
        /// maxRenderingDistance.
        /// </summary>
        public void DrawOpaqueSegments(Device dev, Camera camera, LightProperties light, Counter counter, PlayerBall ball)
        {
            if (sortedSegmentIndDistant == null)
            {
                sortedSegmentIndDistant = new int[0];
                sortedSegmentIndClosest = new int[0];
                distToCameraArray = new float[0];
            }
            // When the arrays do not match nSegments-1, for example before the first sort or after
            // the track changes, identity order and zero distances are used, so every segment
            // passes the distance test until SortSegments runs.
            if (!(sortedSegmentIndDistant.Length == nSegments - 1))
            {
                sortedSegmentIndDistant = new int[(nSegments - 1)];
                sortedSegmentIndClosest = new int[(nSegments - 1)];
                distToCameraArray = new float[(nSegments - 1)];
                for (int i = 0; i < nSegments - 1; i++)
                {
                    sortedSegmentIndDistant[i] = i;
                    sortedSegmentIndClosest[i] = i;
                }
            }

            
            for (int si = 0; si < nSegments -1; si++)
            {
                int sortInd = sortedSegmentIndClosest[si];
                if (distToCameraArray[sortInd] < maxRenderingDistance)
                {
                    if (this.railingsT[sortInd, 0] != null)
                    {
                        railingsT[sortInd, 0].UpdateEffect(camera, light, counter, ball);
                        this.railingsT[sortInd, 0].effect.CommitChanges();
                        this.railingsT[sortInd, 0].DrawPrimitives(dev, counter);
                    }
                    if (this.railingsT[sortInd, 1] != null)
                    {
                        this.railingsT[sortInd, 1].UpdateEffect(camera, light, counter, ball);
                        this.railingsT[sortInd, 1].effect.CommitChanges();
                        this.railingsT[sortInd, 1].DrawPrimitives(dev, counter);
                    }
                }
            }
            // Second pass over the same order so all railings are drawn before any opaque segment.
            for (int si = 0; si < nSegments -1; si++)
            {
                int sortInd = sortedSegmentIndClosest[si];

                if (!this.segments[sortInd].isTransparent & distToCameraArray[sortInd] < maxRenderingDistance)
                {
                    this.segments[sortInd].UpdateEffect(camera, light, counter, ball);
                    this.segments[sortInd].effect.CommitChanges();
                    if (GameSetup.isUseMini)
                    {
                        if (this.segments[sortInd].isUseMini)
                            this.segments[sortInd].DrawMiniPrimitives(dev, counter);
                        else
                            this.segments[sortInd].DrawPrimitives(dev, counter);
                    }
                    else
                        this.segments[sortInd].DrawPrimitives(dev, counter);
                }
            }
        }
        

        /// <summary>
        /// Draws every segment's editor start line, including the last segment's. The segment at
        /// currentSegment gets a blended highlight colour.
        /// </summary>
        public void DrawEditorSegments( int currentSegment, Device dev, Camera camera, LightProperties light, Counter counter)
        {
            for (int i = 0; i < nSegments; i++)
            {
                this.segments[i].UpdateEffectStart(i == currentSegment, camera, light, counter);
                this.segments[i].effectStart.CommitChanges();
                this.segments[i].DrawStartPrimitives(dev, counter);
            }
        }



        /// <summary>
        /// Recomputes segment distances and both sort orders, but only when the camera has moved at
        /// least a tenth of maxRenderingDistance since the last sort. cameraPosLastSort starts at
        /// the origin, so a camera within 500 units of it skips the first sort.
        /// </summary>
        public void SortSegments(Camera camera)
        {
            if (Vector3.Distance(this.cameraPosLastSort, camera.pos) < maxRenderingDistance * 0.1f)
            {
                return;
            }
            this.cameraPosLastSort = camera.pos;

            // arrF0 holds distances as sort keys and arrT0 the segment indices that travel with
            // them.
            float[] arrF0 = new float[nSegments - 1];
            int[] arrT0 = new int[nSegments - 1];
            int i;

            if (distToCameraArray == null)
                distToCameraArray = new float[(nSegments - 1)];
            else
                if (!(distToCameraArray.Length == nSegments - 1))
                    distToCameraArray = new float[(nSegments - 1)];

            this.sortedSegmentIndDistant = new int[(nSegments - 1)];
            this.sortedSegmentIndClosest = new int[(nSegments - 1)];
            
            for (i = 0; i < nSegments - 1; i++)
            {
                arrT0[i] = i;
            }
            for (int aId = 0; aId < nSegments - 1; aId++)
            {
                distToCameraArray[aId] = Vector3.Distance(segments[aId].AABB.centerPt, camera.pos);
                arrF0[aId] = distToCameraArray[aId];
            }
            // Array.Sort(keys, items) sorts both arrays by ascending distance.
            Array.Sort(arrF0, arrT0);

            if (this.sortedSegmentIndDistant == null)
                this.sortedSegmentIndDistant = new int[(nSegments - 1)];
            else
                if (!(this.sortedSegmentIndDistant.Length == nSegments - 1))
                    this.sortedSegmentIndDistant = new int[(nSegments - 1)];

            // Example: distances [30, 10, 20] sort to indices [1, 2, 0], so Closest is [1, 2, 0]
            // and Distant is [0, 2, 1].
            for (int sId = 0; sId < nSegments - 1; sId++)
            {
                sortedSegmentIndDistant[sId] = arrT0[nSegments - 2 - sId];
                sortedSegmentIndClosest[sId] = arrT0[sId];
            }  
        }

        /// <summary>
        /// Updates visibility flags on meshed segments and existing railings; DrawMiniPrimitives
        /// reads isVisible.
        /// </summary>
        public void CheckSegmentVisibility(Camera camera)
        {
            for (int i = 0; i < nSegments - 1; i++)
            {
                segments[i].CheckVisibility(camera);
                if (railingsT[i, 0] != null) railingsT[i, 0].CheckVisibility(camera);
                if (railingsT[i, 1] != null) railingsT[i, 1].CheckVisibility(camera);
            }
        }


        /// <summary>
        /// Reads a coaster file. The header holds nZ, nX, maxNzTot, nSegments and nRailings,
        /// followed by every segment and then, for each meshed segment, two railing slots, each
        /// preceded by a null marker. Segments are built with CalcSegments(true) before the
        /// railings, because each railing's geometry is computed from its segment's fresh mesh. It
        /// returns false when neither the file nor the fallback opens, the stream ends early, or
        /// data fails validation.
        /// </summary>
        public bool LoadFromFile(string filename)
        {
            FileStream fs = null;
            try
            {
                fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
              
            }
            catch (Exception ex)
            {
                // If the requested file cannot be opened, a fixed default coaster in the coaster
                // folder is tried before giving up.
                bool isStandard = true;
                try
                {
                    fs = new FileStream(GameSetup.executablePath + "/" + GameSetup.coasterPath + "/c090909.coaster", FileMode.Open, FileAccess.Read);
                }
                catch (Exception ex2)
                {
                    isStandard = false;
                }
                if(! isStandard)
                {
                    if(GameSetup.DEBUG)
                        MessageBox.Show("Unable to read coaster.\n" + ex.Message);
                    return false;
                }
            }

            // The requested name is stored even when the fallback file was the one read.
            string[] tmpArr = filename.Split(new char[] { '/', '\\' });
            this.filename = tmpArr[tmpArr.Length-1];

            BinaryReader r = new BinaryReader(fs);
            try
            {
                nZ = r.ReadInt32();
                nX = r.ReadInt32();
                
                maxNzTot = r.ReadInt32();
                nSegments = r.ReadInt32();
                nRailings = r.ReadInt32();
                // Rejects fewer than three segments or a count larger than the bytes left, which
                // is a cheap bound because every segment takes more than one byte. A corrupt
                // header therefore fails before a huge array is allocated.
                if (nSegments < 3 || nSegments > fs.Length - fs.Position)
                    throw new InvalidDataException("Invalid number of segments: " + nSegments.ToString());
                segments = new CoasterSegment[nSegments];
                for (int k = 0; k < nSegments; k++)
                {
                    segments[k] = new CoasterSegment(r);
                }
                isLoadedSegments = true;
                // Recomputes row counts and meshes, replacing the nZ values read for segments 1 to
                // nSegments-2.
                this.CalcSegments(true);

                this.railingsT = new CoasterRailing[nSegments - 1, 2];
                for (int k = 0; k < nSegments - 1; k++)
                {
                    for (int j = 0; j <= 1; j++)
                    {
                        // A railing body is read only when ReadIsANullFromBinary returns false;
                        // otherwise the slot stays null.
                        bool isANull = !CommonTasks.ReadIsANullFromBinary(r);
                        if (isANull)
                        {
                            this.railingsT[k, j] = new CoasterRailing(r);
                            this.railingsT[k, j].CalcRailing(segments[k], j);
                        }
                        else
                        {
                            this.railingsT[k, j] = null;
                        }
                    }
                }
                isLoadedRailings = true;
            }
            catch (EndOfStreamException ex)
            {
                if (GameSetup.DEBUG)
                    MessageBox.Show("Unable to read file: " + ex.Message);
                return false;
            }
            catch (InvalidDataException ex)
            {
                if (GameSetup.DEBUG)
                    MessageBox.Show("Unable to read file: " + ex.Message);
                r.Close();
                fs.Close();
                return false;
            }
            // Reached only after a full read; both readers are closed before returning true.
            r.Close();
            fs.Close();

            return true;
        }
        

        /// <summary>
        /// Writes the layout LoadFromFile reads. An existing file is deleted first so CreateNew can
        /// succeed; File.Delete sits outside the try, so its exceptions reach the caller. Failure
        /// to create the file is reported only in DEBUG, and the method then returns without
        /// writing.
        /// </summary>
        public void SaveToFile(string filename)
        {
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
            FileStream fs;
            try
            {
                fs = new FileStream(filename, FileMode.CreateNew);
            }
            catch (Exception ex)
            {
                if(GameSetup.DEBUG)
                    MessageBox.Show("Error while trying to create file: " + ex.Message + "\nUnable to save coaster");
                return;
            }
            BinaryWriter w = new BinaryWriter(fs);

            w.Write(nZ);
            w.Write(nX);
            w.Write(maxNzTot);
            w.Write(nSegments);
            // The railing count written is the number of slots, 2·(nSegments-1), including null
            // ones.
            w.Write((nSegments - 1) * 2);
            for (int k = 0; k < nSegments; k++)
            {
                segments[k].WriteToFile(w);
            }
            // Each slot writes a marker, followed by the railing only when one exists, matching
            // the read loop in LoadFromFile.
            for (int k = 0; k < nSegments - 1; k++)
            {
                for (int j = 0; j <= 1; j++)
                {
                    if (railingsT[k, j] == null)
                        CommonTasks.WriteIsANullToBinary(w);
                    else
                    {
                        CommonTasks.WriteIsNotANullToBinary(w);
                        railingsT[k, j].WriteToFile(w);
                    }
                }
            }
            w.Close();
            fs.Close();

            string[] tmpArr = filename.Split(new char[] { '/', '\\' });
            this.filename = tmpArr[tmpArr.Length - 1];
        }

        /// <summary>
        /// Releases the strip buffer, every segment's buffers including mini and start-line
        /// buffers, and existing railing buffers.
        /// </summary>
        public void DisposeAllVertexBuffer()
        {
            DisposeVertexBuffer();
            for (int k = 0; k < nSegments; k++)
            {
                this.segments[k].DisposeAllVertexBuffers();
            }

            for (int k = 0; k < nSegments - 1; k++)
            {
                if (railingsT[k, 0] != null) railingsT[k, 0].DisposeVertexBuffer();
                if (railingsT[k, 1] != null) railingsT[k, 1].DisposeVertexBuffer();
            }
        }

        /// <summary>
        /// Precomputes track data from segment anchors and surface vectors: leg gradients, gradient
        /// changes, and per-row columns of least sideways tilt with their average tilt. The column
        /// table is then smoothed backward along the whole track.
        /// </summary>
        public void AnalyzeForAI()
        {
            analyzedA = new float[this.nSegments];
            analyzedV = new float[this.nSegments];
            for (int k = 0; k < nSegments-1; k++)
            {
                Vector2 tmpDist2 = new Vector2(segments[k + 1].pos.X, segments[k+1].pos.Z);
                Vector2 tmpDist1 = new Vector2(segments[k].pos.X, segments[k].pos.Z);
                float dist = (tmpDist2 - tmpDist1).Length();
                analyzedV[k] = (segments[k + 1].pos.Y - segments[k].pos.Y) / dist;
            }
            for (int k = 1; k < nSegments - 1; k++)
            {
                Vector2 tmpDist2 = new Vector2(segments[k + 1].pos.X, segments[k + 1].pos.Z);
                Vector2 tmpDist1 = new Vector2(segments[k-1].pos.X, segments[k-1].pos.Z);
                float dist = (tmpDist2 - tmpDist1).Length();
                // Example: gradients 0.1 then 0.3, with 200 units between anchors k-1 and k+1,
                // give (0.2/200)·10000 = 10.
                this.analyzedA[k] = (analyzedV[k] - analyzedV[k-1]) / dist * 10000;
            }

            // The second dimension is fixed at 30, so at most 30 rows per segment are analysed.
            analyzedXMin = new float[nSegments, 30];
            analyzedXMinStr = new float[nSegments, 30];
            for (int k = 0; k < nSegments - 1; k++)
            {
                for (int n = 0; n < segments[k].nZ && n < 30; n++)
                {
                    analyzedXMinStr[k, n] = 0;
                    float minXangle = float.MaxValue;
                    int minV = 0;
                    for (int l = 0; l < segments[k].nSurf; l++)
                    {
                        // The absolute vertical part of the right vector is zero where the surface
                        // is level across.
                        float AvsW = Math.Abs(segments[k].right[l, n].Y);
                        if (AvsW < minXangle)
                        {
                            minXangle = AvsW;
                            minV = l;
                        }
                        if (!(l == 0) & !(l == segments[k].nSurf))
                            analyzedXMinStr[k, n] = analyzedXMinStr[k, n] + AvsW;
                    }
                    // Stores the column index of the flattest point in this row.
                    this.analyzedXMin[k, n] = minV;
                    this.analyzedXMinStr[k, n] = analyzedXMinStr[k, n] / ((float)segments[k].nSurf - 2);
                }
            }

            //Take average 5
            float tmpXmin = (float)segments[0].nSurf / 2;
            // Backward exponential average: each value is 0.7 times the running value plus 0.3
            // times the row's raw column. Starting from nSurf/2 = 10, a raw column of 14 gives
            // 11.2. Rows run from nZ-2 down to 0, so each segment's last row keeps its raw index.
            for (int k = nSegments - 2; k >= 0; k--)
            {
                for (int n = segments[k].nZ - 2; n >= 0; n--)
                {
                    tmpXmin = tmpXmin * 0.7f + analyzedXMin[k, n] * 0.3f;
                    this.analyzedXMin[k, n] = tmpXmin;
                }
            }

          
        }
        #region Coaster ride data
        /// <summary>
        /// Mutable contact state for one ball against the track. FindSegment fills the candidate
        /// segments; FindIndex fills the hit cell, triangle, barycentrics, plane and distance;
        /// CalcOrientationVector fills the frames; CheckForImpact fills railing contact. The copy
        /// constructor copies field values, and arrays are shared rather than cloned, so writes
        /// through one instance are visible in the other.
        /// </summary>
        public class CoasterRideData
        {
            public int lastSegmentNumVisited;
            public int lastStartingPointVisitied;
            public bool isWrongDirection;

            /// <summary>
            /// Segment indices from FindSegment, valid in [0, segsFound). It holds 100 entries.
            /// </summary>
            public int[] segmentNums;
            public int segmentNum;
            public int segsFound;
            public bool isOnCoaster;
            public bool isOnSurface;
            public bool isOnUpside;
            public bool isOnSide;
            public bool isOnDownside;
            public bool isJumping = false;
            /// <summary>
            /// Cell (column, row) of the nearest hit triangle from FindIndex, used to index
            /// vertPlane and the frame arrays.
            /// </summary>
            public int closestX;
            public int closestZ;
            /// <summary>
            /// 0 or 1: which of the cell's two triangles was hit, and the third index into
            /// vertPlane.
            /// </summary>
            public int triangleNum;
            /// <summary>
            /// Grid columns of the hit triangle's three corners, in the corner order used by the
            /// intersection test.
            /// </summary>
            public int[] ix;
            public int[] iz;
            /// <summary>
            /// Plane of the hit triangle. distToCoaster is the ray distance from the ball to it
            /// along the plane's negated normal.
            /// </summary>
            public Plane coasterPlane;
            public float distToCoaster;

            public bool isOnRailingPlane;
            public bool isOnRailingPoint;
            /// <summary>
            /// Railing face 0 to 3 chosen by CheckForImpact.
            /// </summary>
            public int railingSideNbr;
            /// <summary>
            /// Railing corner 0 to 3 when contact is with an edge rather than a face.
            /// </summary>
            public int railingPointNbr;
            public int railingSegmentNbr;
            public int railingLeftRightIndexNbr;
            public Plane railingPlane;
            /// <summary>
            /// Nearest point on the railing face or edge, placed at the ball's position along the
            /// railing.
            /// </summary>
            public Vector3 railingPoint;
            public Vector3 railingAlongDir;
            public Vector3 railingUpDir;
            public Vector3 railingRightDir;
            public float distToRailing;


            public Vector3 coasterOrientationForward;
            public Vector3 coasterOrientationRight;
            public Vector3 coasterOrientationUp;

            public Vector3 coasterMidForward;
            public Vector3 coasterMidRight;
            public Vector3 coasterMidUp;
            
            /// <summary>
            /// Position inside the hit cell: xf across columns and zf along rows, each 0 to 1,
            /// derived in FindIndex from the barycentrics.
            /// </summary>
            public float xf;
            public float zf;

            /// <summary>
            /// FindIndex stores the intersection's U and V here; CalcOrientationVector uses them as
            /// interpolation weights.
            /// </summary>
            public float U;
            public float V;

            public float mixing;

            public float distToLava;

            public int surfaceMaterialType;
            
         

            

            /// <summary>
            /// 100 entries bound how many segments FindSegment can record.
            /// </summary>
            public CoasterRideData()
            {
                segmentNums = new int[100];
            }

            public CoasterRideData(CoasterRideData ride)
            {
                closestX = ride.closestX;
                closestZ = ride.closestZ;
                coasterMidForward = ride.coasterMidForward;
                coasterMidRight = ride.coasterMidRight;
                coasterMidUp = ride.coasterMidUp;
                coasterOrientationForward = ride.coasterOrientationForward;
                coasterOrientationRight = ride.coasterOrientationRight;
                coasterOrientationUp = ride.coasterOrientationUp;
                coasterPlane = ride.coasterPlane;
                distToCoaster = ride.distToCoaster;
                distToRailing = ride.distToRailing;
                isJumping = ride.isJumping;
                isOnCoaster = ride.isOnCoaster;
                isOnRailingPlane = ride.isOnRailingPlane;
                isOnRailingPoint = ride.isOnRailingPoint;
                isOnSurface = ride.isOnSurface;
                isOnDownside = ride.isOnDownside;
                isOnUpside = ride.isOnUpside;
                isOnSide = ride.isOnSide;
                isWrongDirection = ride.isWrongDirection;
                ix = ride.ix;
                iz = ride.iz;
                lastSegmentNumVisited = ride.lastSegmentNumVisited;
                lastStartingPointVisitied = ride.lastStartingPointVisitied;
                mixing = ride.mixing;
                railingAlongDir = ride.railingAlongDir;
                railingRightDir = ride.railingRightDir;
                railingUpDir = ride.railingUpDir;
                railingSegmentNbr = ride.railingSegmentNbr;
                railingLeftRightIndexNbr = ride.railingLeftRightIndexNbr;
                railingPlane = ride.railingPlane;
                railingPoint = ride.railingPoint;
                railingPointNbr = ride.railingPointNbr;
                railingSideNbr = ride.railingSideNbr;
                segmentNums = ride.segmentNums;
                segmentNum = ride.segmentNum;
                segsFound = ride.segsFound;
                triangleNum = ride.triangleNum;
                U = ride.U;
                V = ride.V;
                xf = ride.xf;
                zf = ride.zf;
            }


            /// <summary>
            /// Linear search over the found segments only.
            /// </summary>
            public bool IsInSegmentAABB(int segNum)
            {
                for (int k = 0; k < segsFound; k++)
                {
                    if (segmentNums[k] == segNum)
                        return true;
                }
                return false;
            }

            #region logFile
            /// <summary>
            /// One log file shared by all instances. The write methods do nothing while
            /// isLogFileOpen is false.
            /// </summary>
            static public StreamWriter logFile;
            static public bool isLogFileOpen = false;

            /// <summary>
            /// Replaces any earlier log in the executable folder. If creation fails, isLogFileOpen
            /// stays false and later writes are ignored; failures are shown only in DEBUG.
            /// </summary>
            static public void CreateLogFile()
            {
                string fileName = GameSetup.executablePath + "/logfile.txt";
                if (System.IO.File.Exists(fileName))
                {
                    try
                    {
                        System.IO.File.Delete(fileName);
                    }
                    catch (IOException e)
                    {
                        if (GameSetup.DEBUG)
                            MessageBox.Show("Unable to delete existing log file.\n" + e.Message);
                    }
                }
                try
                {
                    logFile = System.IO.File.CreateText(fileName);
                    logFile.WriteLine("Logfile for Rolling Coaster\n-------------start-----------");
                    isLogFileOpen = true;
                }
                catch (IOException e)
                {
                    isLogFileOpen = false;
                    if (GameSetup.DEBUG)
                        MessageBox.Show("Unable to create log-file.\n" + e.Message);
                }
            }
            /// <summary>
            /// Clears the flag even when no file was open, so a repeated close is harmless.
            /// </summary>
            static public void CloseLogFile()
            {
                if (isLogFileOpen)
                {
                    logFile.WriteLine("closing logfile\n------------------end------------");
                    logFile.Close();
                }
                isLogFileOpen = false;
            }
            /// <summary>
            /// Flushes after each line, so lines reach the file as they are written.
            /// </summary>
            static public void WriteLogFile(string text)
            {
                if (isLogFileOpen)
                {
                    logFile.WriteLine(text);
                    logFile.Flush();
                }
            }
            static public void WriteLogFile(string text, CoasterRideData ride, PlayerBall ball, Counter counter)
            {
                if (isLogFileOpen)
                {
                    logFile.WriteLine(text);
                    WriteLogFile(ride, ball, counter);
                }
            }

            /// <summary>
            /// Writes one summary line such as "t=1.250 isOnCoaster:True isOnSurface:False
            /// segNum0:3 lastSegVisited:2". This overload does not flush.
            /// </summary>
            static public void WriteLogFile(CoasterRideData ride, PlayerBall ball, Counter counter)
            {
                if (isLogFileOpen)
                {
                    string tmpText = "";
                    tmpText = "t=" + counter.timeSecs.ToString("N3");
                    tmpText = tmpText + " isOnCoaster:" + ride.isOnCoaster;
                    tmpText = tmpText + " isOnSurface:" + ride.isOnSurface;
                    tmpText = tmpText + " segNum0:" + ride.segmentNum;
                    tmpText = tmpText + " lastSegVisited:" + ride.lastSegmentNumVisited;

                    logFile.WriteLine(tmpText);
                }
            }

            #endregion
        }
        #endregion

        #region Coaster railing nested class
        /// <summary>
        /// A rectangular tube that runs along one edge column of a segment, row for row. Five
        /// cross-section points, the fifth repeating the first, close four faces. Besides the mesh
        /// it keeps two planes per quad and, per row, an inverse frame that CheckForImpact uses to
        /// express a ball position in the tube's own coordinates.
        /// </summary>
        public class CoasterRailing : GenericSceneObject
        {
            public int segmentIndexNum;
            public int leftRightIndexNum;
            public float heightAbove;
            public float height;
            public float width;
            public float offset;
            public int nZ;
            public int nX;
            /// <summary>
            /// Indexed [corner, row]: corners 0 to 3 go around the cross section and corner 4
            /// repeats corner 0 so the texture can wrap.
            /// </summary>
            public Vector3[,] vertPos;
            public Vector3[,] vertNorm;
            public Vector2[,] vertTex;
            public short[] indices;

            /// <summary>
            /// Two triangle planes per quad, split the same way as the segment planes.
            /// </summary>
            public Plane[, ,] vertPlane;
            /// <summary>
            /// Per row, the inverted frame whose axes are the box width edge, height edge and
            /// along-edge, with origin at corner 0.
            /// </summary>
            public Matrix[] rcs;
            /// <summary>
            /// Length of each row's step along corner 0, which bounds the local Z a point must fall
            /// within.
            /// </summary>
            public float[] subSegLength;


            #region Construction
            /// <summary>
            /// Reads only the saved dimensions, texture name and material; vertex data exists only
            /// after CalcRailing, which LoadFromFile calls right after.
            /// </summary>
            public CoasterRailing(BinaryReader r)
            {
                segmentIndexNum = r.ReadInt32();
                leftRightIndexNum = r.ReadInt32();
                heightAbove = r.ReadSingle();
                height = r.ReadSingle();
                width = r.ReadSingle();
                offset = r.ReadSingle();
                this.textureFilename = r.ReadString();
                this.material = CommonTasks.MaterialFromBinary(r);
            }

            /// <summary>
            /// Builds the geometry from the segment and sets the default texture.
            /// </summary>
            public CoasterRailing(CoasterSegment segment, int leftRightIndexNum)
            {
                CalcRailing(segment, leftRightIndexNum);
                textureFilename = "coaster/railingyellowblack2.png";
            }

            /// <summary>
            /// Builds the tube from the segment's edge column, using fixed dimensions: 0.5 high and
            /// 0.5 wide, starting 0.1 above the surface and 0.1 against the right vector. Side 0
            /// follows column nSurf-1 and side 1 follows column 0. It also fills normals, texture
            /// coordinates, indices, planes and inverse frames, and resets the counts, vertex
            /// format, effect name and material.
            /// </summary>
            public void CalcRailing(CoasterSegment segment, int leftRightIndexNum)
            {
                nZ = segment.nZ;
                nX = 5;
                heightAbove = 0.1f;
                height = 0.5f;
                width = 0.5f;
                offset = -0.1f;
                segmentIndexNum = segment.num;
                this.leftRightIndexNum = leftRightIndexNum;
                vertPos = new Vector3[nX, nZ];
                vertNorm = new Vector3[nX, nZ];
                vertTex = new Vector2[nX, nZ];
                indices = new short[(nZ - 1) * 6 * (nX - 1)];
                vertPlane = new Plane[nX - 1, nZ - 1, 2];


                int tmpI;
                float tmpSign;

                for (int Z = 0; Z < nZ; Z++)
                {
                    if (leftRightIndexNum == 0)
                    {
                        tmpI = segment.nSurf - 1;
                        tmpSign = offset;
                    }
                    else
                    {
                        tmpI = 0;
                        tmpSign = offset - width;
                    }

                    // With edge point P, right R and up U the corners are P-0.1R+0.1U,
                    // P-0.1R+0.6U, P+0.4R+0.6U and P+0.4R+0.1U, and corner 4 repeats the first.
                    vertPos[0, Z] = segment.vertPos[tmpI, Z] + offset * segment.right[tmpI, Z] + heightAbove * segment.up[tmpI, Z];
                    vertPos[1, Z] = segment.vertPos[tmpI, Z] + offset * segment.right[tmpI, Z] + (heightAbove + height) * segment.up[tmpI, Z];
                    vertPos[2, Z] = segment.vertPos[tmpI, Z] + (offset + width) * segment.right[tmpI, Z] + (heightAbove + height) * segment.up[tmpI, Z];
                    vertPos[3, Z] = segment.vertPos[tmpI, Z] + (offset + width) * segment.right[tmpI, Z] + heightAbove * segment.up[tmpI, Z];
                    vertPos[4, Z] = segment.vertPos[tmpI, Z] + offset * segment.right[tmpI, Z] + heightAbove * segment.up[tmpI, Z];
                }

                // Corner 4 repeats corner 0, so the box uses corners 0 to 3 only.
                CreateAABB();

                // Each face normal comes from the corner, the same corner one row ahead and the
                // next corner one row ahead.
                for (int Z = 0; Z < nZ - 1; Z++)
                {
                    vertNorm[0, Z] = FMath.CalcNormal(vertPos[0, Z],
                                vertPos[0, Z + 1], vertPos[1, Z + 1]);
                    vertNorm[1, Z] = FMath.CalcNormal(vertPos[1, Z],
                                vertPos[1, Z + 1], vertPos[2, Z + 1]);
                    vertNorm[2, Z] = FMath.CalcNormal(vertPos[2, Z],
                                vertPos[2, Z + 1], vertPos[3, Z + 1]);
                    vertNorm[3, Z] = FMath.CalcNormal(vertPos[3, Z],
                               vertPos[3, Z + 1], vertPos[4, Z + 1]);
                    vertNorm[4, Z] = FMath.CalcNormal(vertPos[4, Z],
                                vertPos[4, Z + 1], vertPos[0, Z + 1]);
                }
                // The last row has no row ahead, so its normal uses the previous row with reversed
                // winding and is negated to face the same way.
                int tmpZ = nZ - 1;
                vertNorm[0, tmpZ] = -FMath.CalcNormal(
                    vertPos[0, tmpZ], vertPos[0, tmpZ - 1], vertPos[1, tmpZ - 1]);
                vertNorm[1, tmpZ] = -FMath.CalcNormal(
                    vertPos[1, tmpZ], vertPos[1, tmpZ - 1], vertPos[2, tmpZ - 1]);
                vertNorm[2, tmpZ] = -FMath.CalcNormal(
                    vertPos[2, tmpZ], vertPos[2, tmpZ - 1], vertPos[3, tmpZ - 1]);
                vertNorm[3, tmpZ] = -FMath.CalcNormal(
                    vertPos[3, tmpZ], vertPos[3, tmpZ - 1], vertPos[4, tmpZ - 1]);
                vertNorm[4, tmpZ] = -FMath.CalcNormal(
                    vertPos[4, tmpZ], vertPos[4, tmpZ - 1], vertPos[0, tmpZ - 1]);

                // U steps 0, 0.25, 0.5, 0.75, 1 around the loop and V goes 0 to 1 along the rows.
                for (int Z = 0; Z < nZ; Z++)
                {
                    vertTex[0, Z] = new Vector2((float)0, Z / (float)(nZ - 1));
                    vertTex[1, Z] = new Vector2((float)(0.25), Z / (float)(nZ - 1));
                    vertTex[2, Z] = new Vector2((float)(0.5), Z / (float)(nZ - 1));
                    vertTex[3, Z] = new Vector2((float)(0.75), Z / (float)(nZ - 1));
                    vertTex[4, Z] = new Vector2((float)1, Z / (float)(nZ - 1));
                }
                // Vertex (X, Z) is stored at X·nZ + Z, the order FillVertexBuffer writes, and each
                // quad gets two triangles.
                int ind2 = 0;
                for (int X = 0; X < nX-1; X++)
                {
                    for (int Z = 0; Z < nZ - 1; Z++)
                    {
                        indices[ind2++] = (short)(0 + X * (nZ) + Z);
                        indices[ind2++] = (short)(0 + X * (nZ) + (Z + 1));
                        indices[ind2++] = (short)(0 + (X + 1) * (nZ) + Z);
                        indices[ind2++] = (short)(0 + (X + 1) * (nZ) + Z);
                        indices[ind2++] = (short)(0 + (X) * (nZ) + (Z + 1));
                        indices[ind2++] = (short)(0 + (X + 1) * (nZ) + (Z + 1));
                    }
                }

                for (int X = 0; X < nX - 1; X++)
                {
                    for (int Z = 0; Z < nZ - 1; Z++)
                    {
                        this.vertPlane[X, Z, 0] = Plane.FromPoints(vertPos[X, Z], vertPos[X + 1, Z], vertPos[X, Z + 1]);
                        this.vertPlane[X, Z, 1] = Plane.FromPoints(vertPos[X + 1, Z], vertPos[X + 1, Z + 1], vertPos[X, Z + 1]);
                    }
                }

                //Possible offTrack plane coordinates:
                // p(u, v, dist) = vertPos[0, z] + u(vertPos[3, z] - vertPos[0, z]) + v(vertPos[1, z] - vertPos[0, z]) + dist*(vertPos[0, z+1] - vertPos[0, z])
                // where {'v' e [0, 1] and 'u' e [0, 1]} is inside the shifted parralellogram with respect to v and u...
                rcs = new Matrix[nZ - 1];
                subSegLength = new float[nZ - 1];
                Vector3 vecX = new Vector3();
                Vector3 vecY = new Vector3();
                Vector3 vecZ = new Vector3();
                Vector3 newg = new Vector3();
                for (int Z = 0; Z < nZ - 1; Z++)
                {
                    vecX = vertPos[3, Z] - vertPos[0, Z];
                    vecY = vertPos[1, Z] - vertPos[0, Z];
                    vecZ = vertPos[0, Z + 1] - vertPos[0, Z];
                    // Measured before normalising, since the axis itself becomes unit length.
                    subSegLength[Z] = vecZ.Length();
                    //the length of the direction gives the scale.
                    vecX.Normalize();
                    vecY.Normalize();
                    vecZ.Normalize();
                    newg = vertPos[0, Z];
                    rcs[Z] = new Matrix();
                    rcs[Z].M11 = vecX.X;
                    rcs[Z].M12 = vecX.Y;
                    rcs[Z].M13 = vecX.Z;
                    rcs[Z].M14 = 0;
                    rcs[Z].M21 = vecY.X;
                    rcs[Z].M22 = vecY.Y;
                    rcs[Z].M23 = vecY.Z;
                    rcs[Z].M24 = 0;
                    rcs[Z].M31 = vecZ.X;
                    rcs[Z].M32 = vecZ.Y;
                    rcs[Z].M33 = vecZ.Z;
                    rcs[Z].M34 = 0;
                    rcs[Z].M41 = newg.X;
                    rcs[Z].M42 = newg.Y;
                    rcs[Z].M43 = newg.Z;
                    rcs[Z].M44 = 1;
                    // The inverse maps world positions into this row's local frame.
                    rcs[Z].Invert();
                }
                indicesCount = this.indices.Length;
                vertexCount = nX * nZ;
                triangleCount = indicesCount / 3;

                vertexType = typeof(UserVertexFormats.PNTvertex);
                vertexFormat = UserVertexFormats.PNTvertex.FVF;
                elements = UserVertexFormats.PNTvertex.elements;
                vertexSizePerVertex = UserVertexFormats.PNTvertex.sizePerVert;

                effectFilename = "railingtech.fx";

                material = new Material();
                ColorValue value0 = new ColorValue(1.0f, 1.0f, 1.0f, 1.0f);
                ColorValue value1 = new ColorValue(1.0f, 1.0f, 1.0f, 1.0f);
                material.AmbientColor = value0;
                material.DiffuseColor = value0;
                material.SpecularColor = value0;
                material.SpecularSharpness = 8.0f;
            }

            #endregion

            #region Update and draw methods connected to coasterRailing

            /// <summary>
            /// Sets camera, lighting, fog, haze and ball position on this railing's effect with
            /// identity world matrices. Any exception is caught and dropped, leaving later values
            /// unset for that draw.
            /// </summary>
            public void UpdateEffect(Camera camera, LightProperties light, Counter counter, PlayerBall ball)
            {
                try
                {
                    Matrix worldMatrix = Matrix.Identity;
                    this.effect.SetValue("worldViewProj", camera.viewProj);
                    this.effect.SetValue("world", worldMatrix);
                    this.effect.SetValue("worldInverseTranspose", worldMatrix);
                    this.effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
                    this.effect.SetValue("largeTex", this.texture);
                    this.effect.SetValue("aMaterial", material.AmbientColor);
                    this.effect.SetValue("dMaterial", material.DiffuseColor);
                    this.effect.SetValue("sMaterial", material.SpecularColor);
                    this.effect.SetValue("aLight", light.ambient);
                    this.effect.SetValue("dLight", light.diffuse);
                    this.effect.SetValue("sLight", light.specular);
                    this.effect.SetValue("sLightPower", material.SpecularSharpness);
                    this.effect.SetValue("lightVec", FMath.Vector3To4Vec(light.lightVec));
                    this.effect.SetValue("fogColor", light.fogColor);
                    this.effect.SetValue("fogStart", light.fogStart);
                    this.effect.SetValue("fogRange", light.fogRange);
                    this.effect.SetValue("A", light.hazeDensity);
                    this.effect.SetValue("H", light.hazeHeight);
                    this.effect.SetValue("hazeColor", light.hazeColor);
                    this.effect.SetValue("addLightFactor", light.addLightFactor);
                    this.effect.SetValue("ballPos", FMath.Vector3To4Vec(ball.move.position));
                }
                catch (Exception ex)
                {
                    // dun do nuttin
                }
            }

            /// <summary>
            /// Flattens the five corner columns in the same column-major order the indices use.
            /// </summary>
            public void FillVertexBuffer()
            {
                Vector3[] vert = new Vector3[vertexCount];
                Vector3[] norm = new Vector3[vertexCount];
                Vector2[] tex0 = new Vector2[vertexCount];
                int ind = 0;
                for (int k = 0; k < 5; k++)
                {
                    for (int l = 0; l < nZ; l++)
                    {
                        vert[ind] = vertPos[k, l];
                        norm[ind] = vertNorm[k, l];
                        tex0[ind] = vertTex[k, l];
                        ind++;
                    }
                }

                FillPNTVertexBufferFromArrays(vert, norm, tex0, indices);
            }

            #endregion


            /// <summary>
            /// Bounds only corners 0 to 3, since corner 4 duplicates corner 0.
            /// </summary>
            public void CreateAABB()
            {
                this.AABB = new AxisAlignedBoundingBox();
                for (int i = 0; i < 4; i++)
                {
                    for (int Z = 0; Z < nZ; Z++)
                    {
                        AABB.CheckForMaxMin(vertPos[i, Z]);
                    }
                }
            }

            /// <summary>
            /// Finds the first row whose local Z for posObj lies strictly between 0 and that row's
            /// length. It then classifies the cross-section position as near a face (0: X=0 side,
            /// 1: top, 2: X=width side, 3: bottom) or as a corner region, and computes a signed
            /// face distance or a corner distance. Contact is reported when that distance is below
            /// radius·1.0001, and only then is ride's railing data written; the two contact flags
            /// are cleared on entry. A point exactly on a row boundary matches no row and gives no
            /// contact.
            /// </summary>
            public bool CheckForImpact(Vector3 posObj, float radius, CoasterRideData ride, Counter counter)
            {
                Vector3 newPos = new Vector3();
                int foundX;
                int foundY;
                bool isPointBased;
                bool isFound = false;
                bool found = false;
                ride.isOnRailingPoint = false;
                ride.isOnRailingPlane = false;

                bool isSegmentBased = false;
                bool isPlaneBased = false;
                int closestX = -1;
                int closestZ = -1;
                Vector3 tmpRailingPointPos = new Vector3();
                Plane closestPlane = new Plane();

                float distToPoint = float.MaxValue;
                Vector3 railingAlongDir = new Vector3();
                Vector3 railingRightDir = new Vector3();
                Vector3 railingUpDir = new Vector3();

                int Z = 0;
                {
                    // The loop stops after the first matching row.
                    while (Z < nZ - 1 && !found)
                    {
                        newPos = Vector3.TransformCoordinate(posObj, rcs[Z]);
                        if (newPos.Z > 0 && newPos.Z < subSegLength[Z])
                        {
                            found = true;
                            // Directions from the row's corner edges: along the railing, from
                            // corner 3 towards corner 0, and from corner 0 towards corner 1.
                            railingAlongDir = vertPos[0, Z + 1] - vertPos[0, Z];
                            railingAlongDir.Normalize();
                            railingRightDir = vertPos[0, Z] - vertPos[3, Z];
                            railingRightDir.Normalize();
                            railingUpDir = vertPos[1, Z] - vertPos[0, Z];
                            railingUpDir.Normalize();
                            foundX = -1;
                            foundY = -1;
                            // The 0.01 margin lets a point just inside a face still count as near
                            // that face.
                            float bufferZ = 0.01f;
                            if (newPos.X < 0 + bufferZ && newPos.Y > 0 && newPos.Y < this.height)
                                foundX = 0;
                            if (newPos.Y > this.height - bufferZ && newPos.X > 0 && newPos.X < this.width)
                                foundX = 1;
                            if (newPos.X > this.width - bufferZ && newPos.Y > 0 && newPos.Y < this.height)
                                foundX = 2;
                            if (newPos.Y < 0 + bufferZ && newPos.X > 0 && newPos.X < this.width)
                                foundX = 3;

                            // Corner regions lie outside both ranges at once; their numbers match
                            // the vertPos corners.
                            if (newPos.Y < 0 && newPos.X < 0)
                                foundY = 0;
                            if (newPos.Y > this.height && newPos.X < 0)
                                foundY = 1;
                            if (newPos.Y > this.height && newPos.X > this.width)
                                foundY = 2;
                            if (newPos.Y < 0 && newPos.X > this.width)
                                foundY = 3;
                            // When no face or corner matched, or both did, the point is treated as
                            // being at a side face chosen by X: X = 0.2 with width 0.5 picks face
                            // 0.
                            if ((foundX == -1 && foundY == -1) || (foundX > -1 && foundY > -1))
                            {
                                if (newPos.X < this.width / 2)
                                    foundX = 0;
                                else
                                    foundX = 2;
                            }

                            closestX = foundX;
                            closestZ = foundY;
                            // Corner contact applies only when no face matched.
                            if (foundX == -1 && foundY > -1)
                                isPointBased = true;
                            else
                                isPointBased = false;
                            if (isPointBased)
                            {
                                //found point and segNum as well as distancevector.
                                isSegmentBased = true;
                                isPlaneBased = false;
                                // The corner is moved along the railing by the local Z, giving the
                                // nearest point on that edge line.
                                tmpRailingPointPos = vertPos[foundY, Z] + newPos.Z * railingAlongDir;
                            }
                            else
                            {
                                //plane-based...
                                isSegmentBased = false;
                                isPlaneBased = true;
                                closestPlane = vertPlane[foundX, Z, 0];
                                tmpRailingPointPos = vertPos[foundX, Z] + newPos.Z * railingAlongDir;
                            }
                            // Corner distance in the cross-section plane: X = -0.3, Y = -0.4 from
                            // corner 0 gives 0.5.
                            if (isPointBased)
                            {
                                if (foundY == 0)
                                {
                                    distToPoint = FMath.Sqrt(FMath.Sq(newPos.X) + FMath.Sq(newPos.Y));
                                }
                                if (foundY == 1)
                                {
                                    distToPoint = FMath.Sqrt(FMath.Sq(newPos.X) + FMath.Sq(newPos.Y - height));
                                }
                                if (foundY == 2)
                                {
                                    distToPoint = FMath.Sqrt(FMath.Sq(newPos.X - width) + FMath.Sq(newPos.Y - height));
                                }
                                if (foundY == 3)
                                {
                                    distToPoint = FMath.Sqrt(FMath.Sq(newPos.X - width) + FMath.Sq(newPos.Y));
                                }
                            }
                            else
                            {
                                // Face distances are positive outside the box and negative inside:
                                // X = -0.2 gives 0.2 for face 0, while X = 0.1 gives -0.1, which
                                // always counts as contact.
                                if (foundX == 0)
                                {
                                    distToPoint = - newPos.X;
                                }
                                if (foundX == 1)
                                {
                                    distToPoint = newPos.Y - height;
                                }
                                if (foundX == 2)
                                {
                                    distToPoint = newPos.X - width;
                                }
                                if (foundX == 3)
                                {
                                    distToPoint = - newPos.Y;
                                }
                            }
                        }
                        Z++;
                    }
                }

                isFound = false;

                if (found)
                {
                    // The small tolerance keeps a ball resting exactly at radius distance in
                    // contact.
                    if (distToPoint < radius * 1.0001f)
                    {
                        isFound = true;
                        ride.distToRailing = distToPoint;
                        ride.isOnRailingPlane = isPlaneBased;
                        ride.isOnRailingPoint = isSegmentBased;
                        ride.railingPointNbr = closestZ;
                        ride.railingSideNbr = closestX;
                        ride.railingPoint = tmpRailingPointPos;
                        ride.railingPlane = closestPlane;

                        ride.railingAlongDir = railingAlongDir;
                        ride.railingRightDir = railingRightDir;
                        ride.railingUpDir = railingUpDir;
                    }
                    else
                    {
                        isFound = false;
                    }
                }
                return isFound;
            }



            #region File interactions
            /// <summary>
            /// Writes the fields in the exact order the reading constructor expects.
            /// </summary>
            public new void WriteToFile(BinaryWriter w)
            {
                w.Write(this.segmentIndexNum);
                w.Write(this.leftRightIndexNum);
                w.Write(this.heightAbove);
                w.Write(this.height);
                w.Write(this.width);
                w.Write(this.offset);
                w.Write(this.textureFilename);
                CommonTasks.WriteToBinary(this.material, w);
            }
            #endregion
        }
        #endregion

        #region Coaster segment
        /// <summary>
        /// One track section: a cross-section polyline segmentPos of nX points, placed at pos with
        /// yaw and roll, plus the mesh grid from this section to the next. Columns 0 to nSurf-1
        /// form the riding surface, and the remaining columns form an underside that loops back to
        /// column 0. The class also keeps a low-detail copy, an editor start-line buffer,
        /// per-vertex frames and per-triangle planes used by the ball queries.
        /// </summary>
        public class CoasterSegment : GenericSceneObject
        {

        #region members
        public ColorValue emissiveColor;
        public ColorValue overlayColor;
        /// <summary>
        /// Index in the track; segment 0 skips the adjustment of its predecessor's last-row forward
        /// vectors in CalcFullSegment.
        /// </summary>
        public int num;
        public string name;
        public float yawAngle;
        public float rollAngle;
        public float B, L, H;
        public bool isCurvedProfile;
        /// <summary>
        /// Radius and total arc angle of the surface profile in CalcSegment.
        /// </summary>
        public float rad;
        public float radAngle;
        /// <summary>
        /// Anchor position; CalcSegment rotates the profile and moves it here.
        /// </summary>
        public Vector3 pos;
        public float textureOffsetU;
        public float textureOffsetV;
        public float textureScaleU;
        public float textureScaleV;
        public int nX;
        public int nZ;
        /// <summary>
        /// True curves the surface profile upward from its centre; false mirrors it.
        /// </summary>
        public bool isup;
        /// <summary>
        /// Number of riding-surface columns, derived from nX in CalcSegment.
        /// </summary>
        public int nSurf;
        /// <summary>
        /// Cross-section points in world space: row 0 of this segment's mesh and the spline control
        /// points for its neighbours.
        /// </summary>
        public Vector3[] segmentPos;
        /// <summary>
        /// Profile coordinates before rotation; kept and reused when isCurvedProfile is false and
        /// both arrays exist.
        /// </summary>
        public float[] x;
        public float[] y;

        /// <summary>
        /// Cumulative band boundaries in [0,1] across the surface, turned into per-vertex weights
        /// by CalcFullSegment.
        /// </summary>
        public float mixingA0;
        public float mixingA1;
        public float mixingB0;
        public float mixingB1;

        /// <summary>
        /// Divisors for texture distances when isFitTexture is false.
        /// </summary>
        public float textureScaleArgX;
        public float textureScaleArgZ;
        public bool isFitTexture;

        public int surfaceMaterialType;

        /// <summary>
        /// Chooses whether the segment is drawn in the transparent pass or the opaque pass.
        /// </summary>
        public bool isTransparent;
        /// <summary>
        /// Set by CreateAABB from vertex heights against GameSetup.waterHeight.
        /// </summary>
        public bool isUnderwaterFully;
        public bool isOverwaterFully;

        public Material materialIce;

        /// <summary>
        /// Indexed [column, row]; row 0 is this segment's cross section and row nZ-1 the next
        /// segment's.
        /// </summary>
        public Vector3[,] vertPos;
        public Vector3[,] vertNorm;
        public Vector2[,] vertTex;
        /// <summary>
        /// Per-vertex blend weight sent to the shader as the vertex's mixing value.
        /// </summary>
        public float[,] vertMixing;
        public short[] indices;

        /// <summary>
        /// Low-detail copy built by CalcMiniSegment from every miniXDivider-th column and
        /// miniZDivider-th row.
        /// </summary>
        public Vector3[,] miniVertPos;
        public Vector3[,] miniVertNorm;
        public Vector2[,] miniVertTex;
        public float[,] miniVertMixing;
        public short[] miniIndices;
        public int miniXDivider;
        public int miniZDivider;
        public int miniNz;
        public int miniNx;
        public Microsoft.DirectX.Direct3D.VertexBuffer miniVertexBuffer;
        public Microsoft.DirectX.Direct3D.IndexBuffer miniIndexBuffer;
        public int miniVertexCount;
        public int miniIndicesCount;
        public int miniTriangleCount;


        /// <summary>
        /// Line-strip buffer holding the nX profile points and 13 helper points.
        /// </summary>
        public Microsoft.DirectX.Direct3D.VertexBuffer vertexBufferStart;
        public Microsoft.DirectX.Direct3D.VertexDeclaration vertexDeclarationStart;
        public Microsoft.DirectX.Direct3D.Effect effectStart;
        public string effectStartFilename;
        public ColorValue colorStart;

        /// <summary>
        /// Two planes per cell, [column, row, triangle].
        /// </summary>
        public Plane[, ,] vertPlane;
        /// <summary>
        /// Per-vertex frame vectors: along the rows, towards the previous column, and their cross
        /// product.
        /// </summary>
        public Vector3[,] forward;
        public Vector3[,] right;
        public Vector3[,] up;
        public bool isLastSegment;
        public bool isNZhasChanged;
        /// <summary>
        /// True from the parameter constructor; the generators clear it for every segment after the
        /// first.
        /// </summary>
        public bool isAStartingPoint;
        #endregion


        #region CONSTRUCTORS
        /// <summary>
        /// Stores the placement and profile parameters and sets defaults, then InitSegment sets
        /// rendering data and CalcSegment builds segmentPos, so the section is ready for
        /// CalcFullSegment.
        /// </summary>
        public CoasterSegment(int nX, int nZ, float yaw, float roll, float rad, float radAngle,
                bool isup, float mixingA0, float mixingA1, float mixingB0, float mixingB1, Vector3 pos, int num, string name)
        {
            yawAngle = yaw;
            rollAngle = roll;
            L = 0;
            this.rad = rad;
            this.radAngle = radAngle;
            this.isup = isup;
            this.mixingA0 = mixingA0;
            this.mixingA1 = mixingA1;
            this.mixingB0 = mixingB0;
            this.mixingB1 = mixingB1;
            this.pos = pos;
            this.nX = nX;
            this.nZ = nZ;
            this.num = num;
            this.name = name;
            this.isLastSegment = false;
            this.isAStartingPoint = true;

            isCurvedProfile = true;
            x = null;
            y = null;

            this.isFitTexture = true;
            this.textureScaleArgX = 1;
            this.textureScaleArgZ = 1;

            emissiveColor = new ColorValue(0.1f, 0.1f, 0.7f);
            overlayColor = new ColorValue(1.0f, 1.0f, 0.0f);

            // Must run before CalcSegment, which relies on the defaults set here.
            InitSegment();

            CalcSegment();
        }


        /// <summary>
        /// Reads a segment in the exact field order WriteToFile uses. Mesh arrays are not stored;
        /// CalcFullSegment rebuilds them. The last segment carries no material and texture block,
        /// so those fields stay unset for it. The material read is given white colours and
        /// sharpness 16.
        /// </summary>
        public CoasterSegment(BinaryReader r)
        {
            num = r.ReadInt32();
            name = r.ReadString();
            yawAngle = r.ReadSingle();
            rollAngle = r.ReadSingle();
            B = r.ReadSingle();
            L = r.ReadSingle();
            H = r.ReadSingle();
            isCurvedProfile = r.ReadBoolean();
            rad = r.ReadSingle();
            radAngle = r.ReadSingle();
            pos = CommonTasks.Vec3FromBinary(r);
            textureOffsetU = r.ReadSingle();
            textureOffsetV = r.ReadSingle();
            textureScaleU = r.ReadSingle();
            textureScaleV = r.ReadSingle();
            nX = r.ReadInt32();
            nZ = r.ReadInt32();
            isup = r.ReadBoolean();
            nSurf = r.ReadInt32();
            x = CommonTasks.FloatArrayFromBinary(r);
            y = CommonTasks.FloatArrayFromBinary(r);
            segmentPos = CommonTasks.Vec3ArrayFromBinary(r);
            // Rejects dimensions that would break the mesh before anything indexes with them: for
            // example nX = 30 with nSurf = 30, or a segmentPos array not holding nX points.
            if (nX < 2 || nZ < 2 || nSurf < 1 || nSurf >= nX || segmentPos == null || segmentPos.Length != nX)
                throw new InvalidDataException("Invalid segment dimensions in segment " + num.ToString());
            mixingA0 = r.ReadSingle();
            mixingA1 = r.ReadSingle();
            mixingB0 = r.ReadSingle();
            mixingB1 = r.ReadSingle();
            textureScaleArgX = r.ReadSingle();
            textureScaleArgZ = r.ReadSingle();
            isFitTexture = r.ReadBoolean();
            surfaceMaterialType = r.ReadInt32();
            isTransparent = r.ReadBoolean();
            isAStartingPoint = r.ReadBoolean();
            isLastSegment = r.ReadBoolean();

            // The writer emits this block only for segments that are not last, so the reader must
            // skip it in the same case.
            if (!isLastSegment)
            {
                this.materialIce = CommonTasks.MaterialFromBinary(r);

                this.emissiveColor = new ColorValue(0.1f, 0.1f, 0.7f);
                this.overlayColor = new ColorValue(1.0f, 1.0f, 0.0f);

                textures = new Texture[3];
                textureFilenames = new string[3];
                textureFilenames[0] = r.ReadString();
                textureFilenames[1] = r.ReadString();
                textureFilenames[2] = r.ReadString();

                effectFilename = r.ReadString();
                
                material = CommonTasks.MaterialFromBinary(r);
                material.AmbientColor = new ColorValue(1.0f, 1.0f, 1.0f, 1.0f);
                material.DiffuseColor = new ColorValue(1.0f, 1.0f, 1.0f, 1.0f);
                material.SpecularColor = new ColorValue(1.0f, 1.0f, 1.0f, 1.0f);
                material.SpecularSharpness = 16.0f;
            }
            // Present for every segment, last included, because editor start lines are drawn for
            // all.
            effectStartFilename = r.ReadString();
            vertexType = typeof(UserVertexFormats.PNTMvertex);
            vertexFormat = UserVertexFormats.PNTMvertex.FVF;
            elements = UserVertexFormats.PNTMvertex.elements;
            vertexSizePerVertex = UserVertexFormats.PNTMvertex.sizePerVert;
            vertexCount = nX * nZ;
            indicesCount = (nX - 1) * (nZ - 1) * 6;
            triangleCount = indicesCount / 3;

            this.colorStart = new ColorValue(1.0f, 0.0f, 0.0f, 1.0f);
        }
        #endregion


        #region Semicomplex methods
        /// <summary>
        /// Proposes a row count from two terms added to baseNZ: the change in slope magnitude over
        /// this and the next two legs, and the heading change to the next segment. The result is
        /// capped at 20 and the mesh counts are updated.
        /// </summary>
        public void DetermineNZ(int baseNZ, CoasterSegment seg0, CoasterSegment seg2, CoasterSegment seg3)
        {
            //Determine nZ
            float[] dists = new float[3];
            float[] zAngs = new float[3];
            float[] dzAngs = new float[2];
            dists[0] = FMath.Sqrt(FMath.Sq(seg0.pos.X - this.pos.X) + FMath.Sq(seg0.pos.Z - this.pos.Z));
            dists[1] = FMath.Sqrt(FMath.Sq(this.pos.X - seg2.pos.X) + FMath.Sq(this.pos.Z - seg2.pos.Z));
            dists[2] = FMath.Sqrt(FMath.Sq(seg2.pos.X - seg3.pos.X) + FMath.Sq(seg2.pos.Z - seg3.pos.Z));
            zAngs[0] = Math.Abs((float)(seg0.pos.Y - this.pos.Y)) / dists[0];
            zAngs[1] = Math.Abs((float)(this.pos.Y - seg2.pos.Y)) / dists[1];
            zAngs[2] = Math.Abs((float)(seg2.pos.Y - seg3.pos.Y)) / dists[2];
            // Change of absolute gradient per unit of average leg length: gradients 0.1 and 0.3
            // with legs of 100 give 0.002.
            dzAngs[0] = (zAngs[1] - zAngs[0]) / ((dists[0] + dists[1]) / 2);
            dzAngs[1] = (zAngs[2] - zAngs[1]) / ((dists[1] + dists[2]) / 2);
            // Works out to 500·|dzAngs[0]|·smoothFactor, so 0.002 adds one row when smoothFactor
            // is 1.
            int pZ1 = (int)((Math.Abs(dzAngs[0]) * 1000 + Math.Abs(dzAngs[0]) * 1000) / 4 * RandomCoasterData.smoothFactor);
            nZ = baseNZ + pZ1;


            float yaw0 = seg2.yawAngle;
            // Brings both headings into [-π, π] so their difference can be taken directly.
            while (yaw0 > FMath.PI)
                yaw0 = yaw0 - FMath.PI * 2;
            while (yaw0 < -FMath.PI)
                yaw0 = yaw0 + FMath.PI * 2;
            float yaw1 = this.yawAngle;
            while (yaw1 > FMath.PI)
                yaw1 = yaw1 - FMath.PI * 2;
            while (yaw1 < -FMath.PI)
                yaw1 = yaw1 + FMath.PI * 2;
            // A heading below -π/2 is moved up by 2π when the other is positive. So 170° and -170°
            // compare as 170° and 190°, which is 20° apart.
            if (yaw0 < 0 & yaw0 < -FMath.PI / 2 & yaw1 > 0)
                yaw0 = yaw0 + FMath.PI * 2;
            if (yaw1 < 0 & yaw1 < -FMath.PI / 2 & yaw0 > 0)
                yaw1 = yaw1 + FMath.PI * 2;
            float dyaw = Math.Abs(yaw0 - yaw1);
            if (dyaw > FMath.PI / 2)
            {
                if(GameSetup.DEBUG)
                {
                    dyaw = FMath.PI / 2;
                    MessageBox.Show("dyaw too large!");
                }
            }
            // Adds rows only beyond baseNZ: dyaw = π/4 with smoothFactor 1 and baseNZ 6 gives
            // 0.125·80 - 6 = 4.
            pZ1 = (int)(dyaw / FMath.PI / 2 * 80 * RandomCoasterData.smoothFactor - baseNZ);
            if (pZ1 < 0)
                pZ1 = 0;
            nZ = nZ + pZ1;

            if (nZ > 20)
                nZ = 20;

            // Counts follow the new nZ so buffers created later match the mesh.
            vertexCount = nX * nZ;
            indicesCount = (nX - 1) * (nZ - 1) * 6;
            triangleCount = indicesCount / 3;
        }



        /// <summary>
        /// Sets the per-segment vertex format, counts, effect names, texture names, colours and
        /// materials used by the parameter constructor.
        /// </summary>
        public void InitSegment()
        {
            vertexType = typeof(UserVertexFormats.PNTMvertex);
            vertexFormat = UserVertexFormats.PNTMvertex.FVF;
            elements = UserVertexFormats.PNTMvertex.elements;
            vertexSizePerVertex = UserVertexFormats.PNTMvertex.sizePerVert;
            vertexCount = nX * nZ;
            indicesCount = (nX - 1) * (nZ - 1) * 6;
            triangleCount = indicesCount / 3;

            effectFilename = "coastertech.fx";
            effectStartFilename = "singlelinesegmenttech.fx";

            textures = new Texture[3];
            textureFilenames = new string[3];
            textureFilenames[0] = "coaster/road1_2.jpg";
            textureFilenames[1] = "coaster/road1_2Gloss.png";
            textureFilenames[2] = "coaster/moss.png";

            emissiveColor = new ColorValue(0.1f, 0.1f, 0.7f);
            overlayColor = new ColorValue(1.0f, 1.0f, 0.0f);

            //material

            material = new Microsoft.DirectX.Direct3D.Material();
            ColorValue value0 = new ColorValue(1.0f, 1.0f, 1.0f, 1.0f);
            ColorValue diffuseColor = new ColorValue(0.5f, 0.5f, 0.5f, 1.0f);
            ColorValue diffuseColor2 = new ColorValue(0.8f, 0.8f, 0.8f, 1.0f);
            material.AmbientColor = new ColorValue(0.5f, 0.5f, 0.5f);
            material.DiffuseColor = new ColorValue(0.5f, 0.5f, 0.5f);
            material.SpecularColor = value0;
            material.SpecularSharpness = 8.0f;

            materialIce = new Microsoft.DirectX.Direct3D.Material();
            materialIce.AmbientColor = diffuseColor2;
            materialIce.DiffuseColor = diffuseColor2;
            materialIce.SpecularColor = value0;
            materialIce.SpecularSharpness = 4.0f;

            this.colorStart = new ColorValue(1.0f, 0.0f, 0.0f, 1.0f);
        }



        /// <summary>
        /// Builds the cross section: nSurf points on a circular arc, then a duplicate, a rim point,
        /// an n2-point larger arc running back underneath, another duplicate, and a final point
        /// equal to the first. This closes the loop, and nX = nSurf + n2 + 4. The points are
        /// rotated by yaw and roll and moved to pos, and B and H record the profile's extent.
        /// </summary>
        public void CalcSegment()
        {
            // Example: nX = 40 gives n2 = max(7, 7) = 7 and nSurf = 29.
            int n2 = Math.Max(7, (nX - 4) / 5);
            nSurf = nX - 4 - n2;
            nX = nSurf + n2 + 4;
            segmentPos = new Vector3[nX];
            float part;
            float angle;
            float offset;

            if (isCurvedProfile || x == null || y == null)
            {
                x = new float[nX];
                y = new float[nX];

                // The surface arc spans -radAngle/2 to +radAngle/2 with its lowest point at the
                // centre. rad 10 and radAngle π/2 end at x = ±7.07, y = 2.93.
                part = radAngle / (nSurf - 1);
                offset = 1;

                if (!isup)
                    offset = -1;
                
                int ind0 = 0;
                for (int i = 0; i < nSurf; i++)
                {
                    angle = -radAngle / 2 + part * i;
                    x[i + ind0] = rad * FMath.Sin(angle);
                    y[i + ind0] = offset * rad * (1 - FMath.Cos(angle));
                }

                // The duplicated point gives the surface edge and the underside separate columns
                // for normals and texture coordinates.
                ind0 = ind0 + nSurf;
                x[ind0] = x[ind0 - 1];
                y[ind0] = y[ind0 - 1];
                ind0++;
                // The underside arc has radius rad + length, with length = 4 + 0.1·radAngle, and
                // is lowered by length.
                float length = 4 + radAngle * 0.1f;
                angle = radAngle / 2;
                x[ind0] = (rad + length) * FMath.Sin(angle);
                y[ind0] = offset * (rad + length) * (1 - FMath.Cos(angle)) - length;
                ind0++;

                // Runs from +radAngle/2 back to -radAngle/2, so the outline continues around the
                // loop.
                float part2 = radAngle / (n2 - 1);
                for (int i = 0; i < n2; i++)
                {
                    angle = radAngle / 2 - part2 * i;
                    x[i + ind0] = (rad+length) * FMath.Sin(angle);
                    y[i + ind0] = offset * (rad + length) * (1 - FMath.Cos(angle)) - length;
                }
                ind0 = ind0 + n2;
                x[ind0] = x[ind0 - 1];
                y[ind0] = y[ind0 - 1];
                ind0++;
                // The last column repeats column 0, closing the outline.
                x[nX - 1] = x[0];
                y[nX - 1] = y[0];
            }
            // B is twice the largest |x| and H the largest |y|.
            float mx = 0;
            float my = 0;
            for (int i = 0; i < nX; i++)
            {
                if (Math.Abs(x[i]) > mx)
                    mx = Math.Abs(x[i]);
                if (Math.Abs(y[i]) > my)
                    my = Math.Abs(y[i]);
            }
            B = mx * 2;
            H = my;
            for (int i = 0; i < nX; i++)
            {
                segmentPos[i] = new Vector3(x[i], y[i], 0);
                // Rotates about Y by the yaw and about Z by the roll, in the profile's own plane,
                // before moving to pos.
                Matrix transMatrix2 = Matrix.RotationYawPitchRoll(yawAngle, 0, rollAngle) * Matrix.Translation(pos);
                segmentPos[i].TransformCoordinate(transMatrix2);
            }
        }

        #endregion

        #region Update, Draw, VB initialization and filling
        /// <summary>
        /// The last segment gets only its start-line buffer, since it has no mesh. Buffers are
        /// registered through CommonTasks.AddVB and removed with RemoveVB when disposed.
        /// </summary>
        public void CreateAllVertexBuffers(Device dev)
        {
            if (!this.isLastSegment)
            {
                this.CreateVertexBuffer(dev);
            }


            // The declaration is created once and kept.
            if (this.vertexDeclarationStart == null)
            {
                this.vertexDeclarationStart = new Microsoft.DirectX.Direct3D.VertexDeclaration(dev, UserVertexFormats.Position.elements);
            }

            // isNotLoaded ends true when a buffer that is not disposed already exists, and a new
            // one is created only otherwise.
            bool isNotLoaded = false;
            if (this.vertexBufferStart != null)
                if (!this.vertexBufferStart.Disposed)
                    isNotLoaded = true;
            if (!isNotLoaded)
            {
                // nX + 13 matches the number of points FillVertexBufferStart writes.
                this.vertexBufferStart = new VertexBuffer(typeof(UserVertexFormats.Position), nX + 13, dev,
                                                    Usage.Dynamic | Usage.WriteOnly, UserVertexFormats.Position.FVF, Pool.Default);
                CommonTasks.AddVB(this.vertexBufferStart);
            }
        }

        /// <summary>
        /// Releases the mesh buffers, then the start-line and mini buffers when present and not
        /// already disposed.
        /// </summary>
        public void DisposeAllVertexBuffers()
        {
            this.DisposeVertexBuffer();
            
            if (this.vertexBufferStart != null)
                if (!this.vertexBufferStart.Disposed)
                {
                    CommonTasks.RemoveVB(this.vertexBufferStart);
                    this.vertexBufferStart.Dispose();
                }

            if (this.miniVertexBuffer != null)
                if (!this.miniVertexBuffer.Disposed)
                {
                    CommonTasks.RemoveVB(this.miniVertexBuffer);
                    this.miniVertexBuffer.Dispose();
                }

            if (this.miniIndexBuffer != null)
                if (!this.miniIndexBuffer.Disposed)
                {
                    CommonTasks.RemoveIB(this.miniIndexBuffer);
                    this.miniIndexBuffer.Dispose();
                }
        }

        /// <summary>
        /// Start point near the surface centre: 80% of the centre column at row 1, 10% of the next
        /// column and 10% of row 0, raised by two ball radii along the normal.
        /// </summary>
        public Vector3 BallStartPos(RollinProp rollinProp)
        {
            int indn = nSurf / 2;
            Vector3 tmpPos = 0.8f * vertPos[indn, 1] + 0.1f * vertPos[indn + 1, 1] + 0.1f * vertPos[indn, 0];
            tmpPos = tmpPos + rollinProp.radius * vertNorm[indn, 1] * 2;
            return tmpPos;
        }

        /// <summary>
        /// Columns for other balls start at num+1 and skip the centre column: with nSurf = 29, num
        /// 0 uses column 1 and num 13 uses column 15, both on row 2.
        /// </summary>
        public Vector3 OtherBallStartPos(int num, RollinProp rollinProp)
        {
            int indn = num + 1;
            if (indn >= nSurf / 2)
                indn = indn + 1;
            Vector3 tmpPos = 0.8f * vertPos[indn, 2] + 0.1f * vertPos[indn + 1, 2] + 0.1f * vertPos[indn, 1];
            tmpPos = tmpPos + rollinProp.radius * vertNorm[indn, 2] * 2;
            return tmpPos;
        }

        
        /// <summary>
        /// Midpoint between the centre column and the next column at row zind, raised by two radii
        /// along the normal.
        /// </summary>
        public Vector3 BallStartPos(int zind, RollinProp rollinProp)
        {
            int indn = nSurf / 2;
            Vector3 tmpPos = 0.5f * vertPos[indn, zind] + 0.5f * vertPos[indn + 1, zind];
            tmpPos = tmpPos + rollinProp.radius * vertNorm[indn, zind] * 2;
            return tmpPos;
        }



        /// <summary>
        /// Returns the plane of the cell and triangle recorded by FindIndex.
        /// </summary>
        public Plane FindPlane(Vector3 posObj, CoasterRideData ride)
        {
            return this.vertPlane[ride.closestX, ride.closestZ, ride.triangleNum];
        }

        /// <summary>
        /// Moves the ball back along the hit plane's normal by the ray distance FindIndex measured,
        /// giving the point on the surface.
        /// </summary>
        public Vector3 FindPosOfSegment(Vector3 posObj, CoasterRideData ride)
        {
            Vector3 newPos = posObj - CommonTasks.PlaneNormal(ride.coasterPlane) * ride.distToCoaster;
            return newPos;
        }

        /// <summary>
        /// Casts a ray from posObj along the negated plane normal against both triangles of every
        /// cell, keeping the nearest hit. The second triangle of a cell is tested only when the
        /// first misses or is not nearer. It records the cell, triangle, barycentrics and derived
        /// in-cell position. With no hit, the cell is [0,0] and the weights are zero, and
        /// coasterPlane is still set from that cell.
        /// </summary>
        public bool FindIndex(Vector3 posObj, CoasterRideData ride, Counter counter)
        {
            IntersectInformation inter = new IntersectInformation();
            bool isFound = false;
            bool found = false;
            bool isfirst = false;
            int ix = 0;
            int iz = 0;
            float minPointDist = float.MaxValue;
            float Cu = 0;
            float Cv = 0;
            float Cxf = 0;
            float Czf = 0;

            for (int i = 0; i < nX - 1; i++)
                for (int k = 0; k < nZ - 1; k++)
                {
                    // Triangle 0 corners (i,k), (i,k+1), (i+1,k), so the hit is v0 + U·(v1 - v0) +
                    // V·(v2 - v0).
                    found = Geometry.IntersectTri(vertPos[i, k], vertPos[i, k + 1], vertPos[i + 1, k],
                               posObj, -CommonTasks.PlaneNormal(vertPlane[i, k, 0]), out inter);
                    if (found && inter.Dist < minPointDist)
                    {
                        isFound = true;
                        ride.distToCoaster = inter.Dist;
                        minPointDist = ride.distToCoaster;
                        ix = i;
                        iz = k;
                        ride.triangleNum = 0;
                        isfirst = true;
                        // For triangle 0, V moves across columns and U along rows, so xf = V and
                        // zf = U.
                        Cxf = inter.V;
                        Czf = inter.U;
                        Cu = inter.U;
                        Cv = inter.V;
                    }
                    else
                    {
                        found = Geometry.IntersectTri(vertPos[i + 1, k], vertPos[i, k + 1], vertPos[i + 1, k + 1],
                                   posObj, -CommonTasks.PlaneNormal(vertPlane[i, k, 1]), out inter);

                        if (found && inter.Dist < minPointDist)
                        {
                            isFound = true;
                            ride.distToCoaster = inter.Dist;
                            minPointDist = ride.distToCoaster;
                            ix = i;
                            iz = k;
                            ride.triangleNum = 1;
                            isfirst = false;
                            // Triangle 1 corners (i+1,k), (i,k+1), (i+1,k+1) give column i+1-U and
                            // row k+U+V, so xf = 1-U and zf = U+V.
                            Cxf = 1 - inter.U;
                            Czf = inter.V + inter.U;
                            Cu = inter.U;
                            Cv = inter.V;
                        }
                    }
                }

            // Corner lists follow the same v0, v1, v2 order as the intersection test for each
            // triangle.
            int[] ixa = new int[3];
            int[] iza = new int[3];
            if (isfirst)
            {
                ixa[0] = ix + 0;
                ixa[1] = ix + 0;
                ixa[2] = ix + 1;
                iza[0] = iz + 0;
                iza[1] = iz + 1;
                iza[2] = iz + 0;
            }
            else
            {
                ixa[0] = ix + 1;
                ixa[1] = ix + 0;
                ixa[2] = ix + 1;
                iza[0] = iz + 0;
                iza[1] = iz + 1;
                iza[2] = iz + 1;
            }

            ride.closestX = ix;
            ride.closestZ = iz;
            ride.ix = ixa;
            ride.iz = iza;

            if (isFound)
            {
                ride.U = Cu;
                ride.V = Cv;
                ride.xf = Cxf;
                ride.zf = Czf;
            }
            else
            {
                ride.U = 0;
                ride.V = 0;
                ride.xf = 0;
                ride.zf = 0;
            }
            // Uses triangleNum as it stands in ride after the loop.
            ride.coasterPlane = vertPlane[ix, iz, ride.triangleNum];
            return isFound;
        }


        /// <summary>
        /// Tests whether posObj lies inside the loop formed by the surface and the underside. It
        /// finds the nearest vertex in four column groups: surface, underside arc, column nSurf and
        /// column nX-2. Signed distances are then measured to the planes of the cells next to those
        /// vertices, and the point is inside only when all four minima are negative; a group with
        /// no candidate keeps MaxValue and fails. When inside, alongPath and alongPathAlt are the
        /// negated normals of the surface and underside planes, ordered by closeness.
        /// </summary>
        public bool FindIndexInside(Vector3 posObj, Counter counter, out Vector3 alongPath, out Vector3 alongPathAlt, out float distAlongPath, out float distAlongPathAlt)
        {
            IntersectInformation inter = new IntersectInformation();
            float minL = float.MaxValue;
            float minR = float.MaxValue;
            float minU = float.MaxValue;
            float minD = float.MaxValue;

            distAlongPathAlt = 0;
            distAlongPath = 0;

            Vector3 planeNormalL = new Vector3();
            Vector3 planeNormalR = new Vector3();
            Vector3 planeNormalU = new Vector3();
            Vector3 planeNormalD = new Vector3();
            alongPath = new Vector3();
            alongPathAlt = new Vector3();

            Vector3 pathNormalL = new Vector3();
            Vector3 pathNormalR = new Vector3();
            Vector3 pathNormalU = new Vector3();
            Vector3 pathNormalD = new Vector3();

            int closestX = -1;
            int closestZ = -1;
            float closestMinDist = float.MaxValue;
            // Nearest surface vertex across all rows.
            for (int k = 0; k < nZ; k++)
                for (int i = 0; i < nSurf; i++)
                {
                    float lengthOff = (vertPos[i, k] - posObj).Length();
                    if (lengthOff < closestMinDist)
                    {
                        closestX = i;
                        closestZ = k;
                        closestMinDist = lengthOff;
                    }
                }
            int closestXU = -1;
            int closestZU = -1;
            float closestMinDistU = float.MaxValue;
            // Nearest vertex on the underside arc, excluding the columns next to the rim.
            for (int k = 0; k < nZ; k++)
                for (int i = nSurf + 3; i < nX - 2; i++)
                {
                    float lengthOff = (vertPos[i, k] - posObj).Length();
                    if (lengthOff < closestMinDistU)
                    {
                        closestXU = i;
                        closestZU = k;
                        closestMinDistU = lengthOff;
                    }
                }
            int closestXL = -1;
            int closestZL = -1;
            float closestMinDistL = float.MaxValue;
            // Single-column search over column nSurf.
            for (int k = 0; k < nZ; k++)
                for (int i = nSurf; i <= nSurf; i++)
                {
                    float lengthOff = (vertPos[i, k] - posObj).Length();
                    if (lengthOff < closestMinDistL)
                    {
                        closestXL = i;
                        closestZL = k;
                        closestMinDistL = lengthOff;
                    }
                }
            int closestXD = -1;
            int closestZD = -1;
            float closestMinDistD = float.MaxValue;
            for (int k = 0; k < nZ; k++)
                for (int i = nX-2; i <= nX - 2; i++)
                {
                    float lengthOff = (vertPos[i, k] - posObj).Length();
                    if (lengthOff < closestMinDistD)
                    {
                        closestXD = i;
                        closestZD = k;
                        closestMinDistD = lengthOff;
                    }
                }

            // Only the cells touching the nearest vertex are tested, meaning column and row equal
            // to it or one less.
            for (int k = 0; k < nZ - 1; k++)
                for (int i = 0; i < nSurf - 1; i++)
                {
                    if ((i == closestX || i == closestX - 1) && (k == closestZ || k == closestZ - 1))
                    {
                        int iTri = 0;

                        Vector3 planeNormal = CommonTasks.PlaneNormal(vertPlane[i, k, iTri]);

                        Vector3 pointA = posObj - planeNormal * 5;
                        Vector3 pointB = posObj + planeNormal * 5;
                        Vector3 hit = Plane.IntersectLine(vertPlane[i, k, iTri], pointA, pointB);
                        // Signed plane distance minus 1.5: a point 1 unit above the surface gives
                        // -0.5, so points within 1.5 of these planes count as inside.
                        float testDist = Vector3.Dot(planeNormal, (posObj - (hit + planeNormal * 1.5f)));
                        if (testDist < minL)
                        {
                            minL = testDist;
                            planeNormalL = hit;
                            pathNormalL = planeNormal;
                        }
                    }
                }
            for (int k = 0; k < nZ - 1; k++)
                for (int i = nSurf + 2; i < nX - 3; i++)
                {
                    if ((i == closestXU || i == closestXU - 1) && (k == closestZU || k == closestZU - 1))
                    {
                        int iTri = 0;

                        Vector3 planeNormal = CommonTasks.PlaneNormal(vertPlane[i, k, iTri]);
                        Vector3 pointA = posObj - planeNormal * 5;
                        Vector3 pointB = posObj + planeNormal * 5;
                        Vector3 hit = Plane.IntersectLine(vertPlane[i, k, iTri], pointA, pointB);
                        float testDist = Vector3.Dot(planeNormal, (posObj - (hit + planeNormal * 1.5f)));
                        if (testDist < minR)
                        {
                            minR = testDist;
                            planeNormalR = hit;
                            pathNormalR = planeNormal;
                        }
                    }
                }
            for (int k = 0; k < nZ - 1; k++)
                for (int i = nSurf; i <= nSurf; i++)
                {
                    if ((i == closestXL || i == closestXL - 1) && (k == closestZL || k == closestZL - 1))
                    {
                        int iTri = 0;

                        Vector3 planeNormal = CommonTasks.PlaneNormal(vertPlane[i, k, iTri]);
                        Vector3 pointA = posObj - planeNormal * 5;
                        Vector3 pointB = posObj + planeNormal * 5;
                        Vector3 hit = Plane.IntersectLine(vertPlane[i, k, iTri], pointA, pointB);
                        float testDist = Vector3.Dot(planeNormal, (posObj - hit));
                        if (testDist < minU)
                        {
                            minU = testDist;
                            planeNormalU = hit;
                            pathNormalU = planeNormal;
                        }
                    }
                }

            for (int k = 0; k < nZ - 1; k++)
                for (int i = nX - 2; i <= nX - 2; i++)
                {
                    if (k == closestZL || k == closestZL - 1)
                    {
                        int iTri = 0;

                        Vector3 planeNormal = CommonTasks.PlaneNormal(vertPlane[i, k, iTri]);
                        Vector3 pointA = posObj - planeNormal * 5;
                        Vector3 pointB = posObj + planeNormal * 5;
                        Vector3 hit = Plane.IntersectLine(vertPlane[i, k, iTri], pointA, pointB);
                        float testDist = Vector3.Dot(planeNormal, (posObj - hit));
                        if (testDist < minD)
                        {
                            minD = testDist;
                            planeNormalD = hit;
                            pathNormalD = planeNormal;
                        }
                    }
                }


            // Example: minL = -0.5 and minR = -2 give alongPath = -pathNormalL with distance -0.5,
            // and the underside as the alternative.
            bool onIt = (minL < 0 && minR < 0 && minU < 0 && minD < 0);
            if (onIt)
            {
                // The value nearer zero belongs to the closer plane, and that plane is chosen
                // first.
                if (-minL < -minR)
                {
                    alongPath = -pathNormalL;
                    distAlongPath = minL;
                    alongPathAlt = -pathNormalR;
                    distAlongPathAlt = minR;
                }
                else
                {
                    alongPath = -pathNormalR;
                    distAlongPath = minR;
                    alongPathAlt = -pathNormalL;
                    distAlongPathAlt = minL;
                }
                // The right vector points towards lower columns, so this adds a direction towards
                // the surface centre: -right below nSurf/2 and +right above it.
                if (-minD < -minU)
                {
                    Vector3 pathAltTmp = new Vector3();
                    if (closestX < nSurf / 2)
                    {
                        pathAltTmp = -right[closestX, closestZ];
                    }
                    else
                    {
                        pathAltTmp = right[closestX, closestZ];
                    }
                    alongPath = alongPath + pathAltTmp;
                }
            }

            return onIt;
        }




        /// <summary>
        /// Interpolates forward and right vectors over the hit triangle with weights 1-U-V, U and
        /// V, and does the same along the centre column, then derives up as forward × right. It
        /// does nothing when the ball is not on the coaster.
        /// </summary>
        public void CalcOrientationVector(CoasterRideData ride)
        {
            if (!ride.isOnCoaster)
                return;
            Vector3 forwardC = new Vector3();
            Vector3 rightC = new Vector3();
            Vector3 upC = new Vector3();
            int indX = ride.closestX;
            int indXMid = nSurf / 2;
            int indZ = ride.closestZ;
            // Clamps the cell so the +1 lookups stay inside the frame arrays.
            if (indX >= nX - 2)
                indX = nX - 2;
            if (indZ >= nZ - 2)
                indZ = nZ - 2;

            float tmpF;
            switch (ride.triangleNum)
            {
                case 0:
                    // Triangle 0 weights: 1-U-V for (x,z), U for (x,z+1) and V for (x+1,z), the
                    // same corners and order as FindIndex.
                    forwardC = ride.U * forward[indX, indZ + 1] + ride.V * forward[indX + 1, indZ] + (1 - ride.U - ride.V) * forward[indX, indZ];
                    rightC = ride.U * right[indX, indZ + 1] + ride.V * right[indX + 1, indZ] + (1 - ride.U - ride.V) * right[indX, indZ];
                    ride.coasterMidForward = ride.U * forward[indXMid, indZ + 1] + ride.V * forward[indXMid + 1, indZ] + (1 - ride.U - ride.V) * forward[indXMid, indZ];
                    ride.coasterMidRight = ride.U * right[indXMid, indZ + 1] + ride.V * right[indXMid + 1, indZ] + (1 - ride.U - ride.V) * right[indXMid, indZ];
                    tmpF = ride.U;
                    break;
                case 1:
                default:
                    forwardC = ride.U * forward[indX, indZ + 1] + (1 - ride.U - ride.V) * forward[indX + 1, indZ] + ride.V * forward[indX + 1, indZ + 1];
                    rightC = ride.U * right[indX, indZ + 1] + (1 - ride.U - ride.V) * right[indX + 1, indZ] + ride.V * right[indX + 1, indZ + 1];
                    ride.coasterMidForward = ride.U * forward[indXMid, indZ + 1] + (1 - ride.U - ride.V) * forward[indXMid + 1, indZ] + ride.V * forward[indXMid + 1, indZ + 1];
                    ride.coasterMidRight = ride.U * right[indXMid, indZ + 1] + (1 - ride.U - ride.V) * right[indXMid + 1, indZ] + ride.V * right[indXMid + 1, indZ + 1];
                    tmpF = ride.U + ride.V;
                    break;

            }
            forwardC.Normalize();
            rightC.Normalize();
            // Interpolated vectors are normalised first, because blended unit vectors are shorter
            // than one.
            upC = Vector3.Cross(forwardC, rightC);
            upC.Normalize();

            ride.coasterOrientationForward = forwardC;
            ride.coasterOrientationRight = rightC;
            ride.coasterOrientationUp = upC;

            ride.coasterMidForward.Normalize();
            ride.coasterMidRight.Normalize();
            ride.coasterMidUp = Vector3.Cross(ride.coasterMidForward, ride.coasterMidRight);
            ride.coasterMidUp.Normalize();
        }

        /// <summary>
        /// Sets camera, textures, lighting, fog, haze and ball position on the shared segment
        /// effect. Any exception is caught and dropped, leaving later values unset for that draw.
        /// </summary>
        public void UpdateEffect(Camera camera, LightProperties light, Counter counter, PlayerBall ball)
        {
            try
            {
                this.effect.SetValue("viewProj", camera.viewProj);
                this.effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
                this.effect.SetValue("tex0", this.textures[0]);
                this.effect.SetValue("tex1", this.textures[1]);
                this.effect.SetValue("texSnow", this.textures[2]);

                this.effect.SetValue("aLight", light.ambient);
                this.effect.SetValue("dLight", light.diffuse);
                this.effect.SetValue("sLight", light.specular);
                this.effect.SetValue("overlayColor", overlayColor);
                this.effect.SetValue("emissiveColor", LightProperties.CalcEmissive(emissiveColor, light.emissiveStrength));
                this.effect.SetValue("sLightPower", material.SpecularSharpness);
                this.effect.SetValue("lightVec", FMath.Vector3To4Vec(light.lightVec));
                this.effect.SetValue("fogColor", light.fogColor);
                this.effect.SetValue("fogStart", light.fogStart);
                this.effect.SetValue("fogRange", light.fogRange);
                this.effect.SetValue("A", light.hazeDensity);
                this.effect.SetValue("H", light.hazeHeight);
                this.effect.SetValue("hazeColor", light.hazeColor);
                this.effect.SetValue("addLightFactor", light.addLightFactor);
                this.effect.SetValue("ballPos", FMath.Vector3To4Vec(ball.move.position));
            }
            catch (Exception ex)
            {
                // dun do nuttin
            }
        }



        /// <summary>
        /// Sets the start-line effect. The current segment's colour is blended between colorStart
        /// and white by sin(counter.dt): factor 0 gives white and factor 1 gives colorStart.
        /// </summary>
        public void UpdateEffectStart(bool isCurrent, Camera camera, LightProperties light, Counter counter)
        {
            Matrix worldMatrix = Matrix.Identity;
            this.effectStart.SetValue("worldViewProj", camera.viewProj);
            this.effectStart.SetValue("world", worldMatrix);
            this.effectStart.SetValue("worldInverseTranspose", worldMatrix);
            this.effectStart.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));

            ColorValue colorStart2 = this.colorStart;
            if (isCurrent)
            {
                ColorValue colorCurrent = new ColorValue(1.0f, 1.0f, 1.0f, 1.0f);
                float factor = FMath.Sin(counter.dt);
                colorStart2.Red = factor * colorStart.Red + (1 - factor) * colorCurrent.Red;
                colorStart2.Green = factor * colorStart.Green + (1 - factor) * colorCurrent.Green;
                colorStart2.Blue = factor * colorStart.Blue + (1 - factor) * colorCurrent.Blue;
            }
            this.effectStart.SetValue("color", colorStart2);

            this.effectStart.SetValue("fogColor", light.fogColor);
            this.effectStart.SetValue("fogStart", light.fogStart);
            this.effectStart.SetValue("fogRange", light.fogRange);
        }

        /// <summary>
        /// Draws the start line only while CoasterEditor.isDisplayText is set.
        /// </summary>
        public void DrawStartPrimitives(Device device, Counter counter)
        {
            // A line strip of nX + 13 points has nX + 12 segments, and that is the primitive count
            // passed.
            int numPoints = (nX - 1 + 13);
            if (numPoints <= 0)
                return;

            if (CoasterEditor.isDisplayText)
            {
                // to program the correct vertex format, so the GPU knows which parts are which.
                device.VertexDeclaration = this.vertexDeclarationStart;
                int beginPasses2 = effectStart.Begin(FX.None);
                for (int i = 0; i < beginPasses2; i++)
                {
                    effectStart.BeginPass(i);
                    device.SetStreamSource(0, this.vertexBufferStart, 0);
                    device.DrawPrimitives(PrimitiveType.LineStrip, 0, numPoints);
                    effectStart.EndPass();
                }
                effectStart.End();
            }
        }


        /// <summary>
        /// Draws the low-detail mesh with the segment's vertex declaration, skipping empty meshes
        /// and segments marked not visible.
        /// </summary>
        public void DrawMiniPrimitives(Device device, Counter counter)
        {
            if (miniVertexCount <= 0 || miniTriangleCount <= 0)
                return;

            if (this.isVisible)
            {

                // to program the correct vertex format, instead of fixed function pipeline
                device.VertexDeclaration = this.vertexDeclaration;
                int beginPasses = effect.Begin(FX.None);
                for (int i = 0; i < beginPasses; i++)
                {
                    effect.BeginPass(i);
                    device.SetStreamSource(0, this.miniVertexBuffer, 0);
                    device.Indices = this.miniIndexBuffer;
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, this.miniVertexCount, 0, this.miniTriangleCount);
                    effect.EndPass();
                }
                effect.End();
            }
        }


        #region Mini segment
        /// <summary>
        /// Samples every miniXDivider-th column and every fifth row, clamping to the last column
        /// and row. nX = 40 gives a divider of 4 and columns 0, 4, …, 36, 39; nZ = 12 gives rows 0,
        /// 5, 10, 11. The indices use the same triangle split as the full mesh.
        /// </summary>
        public void CalcMiniSegment()
        {
                    miniXDivider = nX / 9;
                    miniZDivider = 5;
                    // One extra sample past the division, so the clamped last column or row is
                    // included.
                    miniNx = (int)(FMath.Ceil((float)nX / miniXDivider)) + 1;
                    miniNz = (int)(FMath.Ceil((float)nZ / miniZDivider)) + 1;

                    miniVertexCount = miniNx * miniNz;
                    miniTriangleCount = (miniNx - 1) * (miniNz - 1) * 2;
                    miniIndicesCount = (miniNx - 1) * (miniNz - 1) * 6;
                    miniVertPos = new Vector3[miniNx, miniNz];
                    miniVertNorm = new Vector3[miniNx, miniNz];
                    miniVertTex = new Vector2[miniNx, miniNz];
                    miniVertMixing = new float[miniNx, miniNz];
                    miniIndices = new short[(miniNx - 1) * (miniNz - 1) * 6];

                    int indexN = 0;
                    int indexGPS = 0;

                    // Mini arrays copy from the full mesh, so CalcFullSegment must have run first.
                    for (int i = 0; i < miniNx; i++)
                    {
                        indexGPS = 0;
                        for (int k = 0; k < miniNz; k++)
                        {
                            miniVertPos[i, k] = this.vertPos[indexN, indexGPS];
                            miniVertTex[i, k] = this.vertTex[indexN, indexGPS];
                            miniVertMixing[i, k] = this.vertMixing[indexN, indexGPS];
                            miniVertNorm[i, k] = this.vertNorm[indexN, indexGPS];
                            indexGPS += this.miniZDivider;
                            if (indexGPS > this.nZ-1)
                                indexGPS = this.nZ - 1;
                        }
                        indexN += this.miniXDivider;
                        if (indexN > this.nX-1)
                            indexN = this.nX - 1;
                    }


                    // fill indices
                    int ind = 0;
                    // Same triangle layout as the full mesh, applied to the sampled grid.
                    for (int i = 0; i < miniNx - 1; i++)
                        for (int k = 0; k < miniNz - 1; k++)
                        {
                            miniIndices[ind++] = (short)(0 + i * miniNz + k);
                            miniIndices[ind++] = (short)(0 + (i + 1) * miniNz + k);
                            miniIndices[ind++] = (short)(0 + i * miniNz + (k + 1));
                            miniIndices[ind++] = (short)(0 + (i + 1) * miniNz + k);
                            miniIndices[ind++] = (short)(0 + (i + 1) * miniNz + (k + 1));
                            miniIndices[ind++] = (short)(0 + i * miniNz + (k + 1));
                        }
        }
        #endregion

        /// <summary>
        /// Builds the full mesh between this section and seg3's. Rows come from Catmull-Rom splines
        /// through seg1, this segment, seg3 and seg4 at t = row/(nZ-1), so row 0 is this section
        /// and the last row is seg3's. All four segments must share nX. It then computes indices,
        /// normals, texture coordinates, planes, mixing weights and frames, points seg1's last-row
        /// forward vectors into this segment, and rebuilds the bounding box.
        /// </summary>
        public void CalcFullSegment(CoasterSegment seg1, CoasterSegment seg3, CoasterSegment seg4)
        {
            Random rnd = new Random();

            #region Calc new segmentpts....
            vertPos = new Vector3[nX, nZ];
            // Row 0 is copied directly from this segment's cross section.
            for (int k = 0; k < this.nX; k++)
                vertPos[k, 0] = this.segmentPos[k];

            for (int k = 0; k < this.nX; k++)
                {
                    for (int i = 1; i < nZ; i++)
                    {
                        float partB = (float)i / (float)(nZ - 1);
                        // Each column k follows its own spline through the four sections' k-th
                        // points.
                        vertPos[k, i] = Vector3.CatmullRom(seg1.segmentPos[k], segmentPos[k], seg3.segmentPos[k], seg4.segmentPos[k], partB);
                    }
                }
            #endregion

            // Vertex (i, k) sits at i·nZ + k; with nZ = 5, cell (0,0) gives triangles 0,5,1 and
            // 5,6,1.
            indices = new short[(nX - 1) * (nZ - 1) * 6];
            int ind = 0;
            for (int i = 0; i < nX - 1; i++)
                for (int k = 0; k < nZ - 1; k++)
                {
                    indices[ind++] = (short)(0 + i * nZ + k);
                    indices[ind++] = (short)(0 + (i + 1) * nZ + k);
                    indices[ind++] = (short)(0 + i * nZ + (k + 1));
                    indices[ind++] = (short)(0 + (i + 1) * nZ + k);
                    indices[ind++] = (short)(0 + (i + 1) * nZ + (k + 1));
                    indices[ind++] = (short)(0 + i * nZ + (k + 1));

                }

            //Calculate normals

            this.vertNorm = new Vector3[nX, nZ];

            // Normals come from two edges at each vertex, with the winding chosen so all face the
            // same way.
            for (int k = 0; k < nZ; k++)
                for (int i = 0; i < nX; i++)
                {
                    if (i > 0 && k > 0)
                    {
                        // Where a column repeats the previous one, as at the profile's duplicated
                        // points, the next column is used instead so the normal is not built from
                        // a zero-length edge.
                        if (vertPos[i, k] == vertPos[i - 1, k] && i < nX - 1)
                            vertNorm[i, k] = FMath.CalcNormal(vertPos[i, k], vertPos[i, k - 1], vertPos[i + 1, k]);
                        else
                            vertNorm[i, k] = -FMath.CalcNormal(vertPos[i, k], vertPos[i, k - 1], vertPos[i - 1, k]);
                    }
                    else if (k == 0 && i > 0)
                    {
                        if (vertPos[i, k] == vertPos[i - 1, k] && i < nX - 1)
                            vertNorm[i, k] = FMath.CalcNormal(vertPos[i, k + 1], vertPos[i, k], vertPos[i + 1, k]);
                        else
                            vertNorm[i, k] = -FMath.CalcNormal(vertPos[i, k + 1], vertPos[i, k], vertPos[i - 1, k]);
                    }
                    else if (i == 0 && k > 0)
                        vertNorm[i, k] = -FMath.CalcNormal(vertPos[i, k - 1], vertPos[i, k], vertPos[i + 1, k]);
                    else if (k == 0 && i == 0)
                        vertNorm[i, k] = -FMath.CalcNormal(vertPos[i, k], vertPos[i, k + 1], vertPos[i + 1, k]);
                }
            this.vertTex = new Vector2[nX, nZ];
            // Fitted mapping: the surface runs U from 1 to 0 across and V from 1 to 0 along; the
            // underside runs both from 0 to 1. With nSurf = 29, column 14 gets U = 0.5.
            if (isFitTexture)
            {
                for (int k = 0; k < nZ; k++)
                {
                    for (int i = 0; i < nSurf; i++)
                        vertTex[i, k] = new Vector2((float)(nSurf - 1 - i) / (float)(nSurf - 1), (float)(nZ - 1 - k) / (float)(nZ - 1));
                    for (int i = nSurf; i < nX; i++)
                        vertTex[i, k] = new Vector2((float)(i - nSurf) / (float)(nX - nSurf - 1), (float)k / (float)(nZ - 1));
                }
            }
            else
            {
                // Distance-based mapping: U starts at 0.5 on the centre column and changes by edge
                // length / textureScaleArgX / nSurf per column. V starts at 1 and falls by the
                // centre column's row spacing / textureScaleArgZ / nSurf.
                float tmpZ = 1;
                for (int k = 0; k < nZ; k++)
                {
                    float xTmp = 0.5f;
                    vertTex[nSurf / 2, k] = new Vector2(xTmp, tmpZ);
                    for (int i = nSurf / 2; i > 0; i--)
                    {
                        Vector3 diff = this.vertPos[i, k] - vertPos[i - 1, k];
                        xTmp = xTmp + (diff).Length() / textureScaleArgX / nSurf;
                        vertTex[i - 1, k] = new Vector2(xTmp, tmpZ);
                    }
                    xTmp = 0.5f;
                    for (int i = nSurf / 2; i < nX - 1; i++)
                    {
                        Vector3 diff = this.vertPos[i + 1, k] - vertPos[i, k];
                        xTmp = xTmp - (diff).Length() / textureScaleArgX / nSurf;
                        vertTex[i + 1, k] = new Vector2(xTmp, tmpZ);
                    }
                    if (k + 1 < nZ)
                    {
                        Vector3 diff = this.vertPos[nSurf / 2, k + 1] - vertPos[nSurf / 2, k];
                        tmpZ = tmpZ - (diff).Length() / textureScaleArgZ / nSurf;
                    }


                }
            }

            // Same triangle split as the indices, used for collision.
            this.vertPlane = new Plane[nX - 1, nZ - 1, 2];
            for (int i = 0; i < nX - 1; i++)
                for (int k = 0; k < nZ - 1; k++)
                {
                    this.vertPlane[i, k, 0] = Plane.FromPoints(this.vertPos[i, k], this.vertPos[i + 1, k], this.vertPos[i, k + 1]);
                    this.vertPlane[i, k, 1] = Plane.FromPoints(this.vertPos[i + 1, k], this.vertPos[i + 1, k + 1], this.vertPos[i, k + 1]);
                }

                            // Band boundaries are interpolated along the rows with Catmull-Rom
                            // over the four segments' values, then truncated to surface column
                            // indices.
                            this.vertMixing = new float[nX, nZ];
                            float[] mixingA0s = new float[nZ];
                            float[] mixingA1s = new float[nZ];
                            float[] mixingB0s = new float[nZ];
                            float[] mixingB1s = new float[nZ];
                            for (int i = 0; i < nZ; i++)
                            {
                                // t runs from 0 on this segment's section to 1 on the next one's.
                                float part = (float)i / (float)(nZ - 1);
                                Vector4 a00 = new Vector4(seg1.mixingA0, seg1.mixingA1, seg1.mixingB0, seg1.mixingB1);
                                Vector4 a01 = new Vector4(this.mixingA0, this.mixingA1, this.mixingB0, this.mixingB1);
                                Vector4 a02 = new Vector4(seg3.mixingA0, seg3.mixingA1, seg3.mixingB0, seg3.mixingB1);
                                Vector4 a03 = new Vector4(seg4.mixingA0, seg4.mixingA1, seg4.mixingB0, seg4.mixingB1);
                                Vector4 res = Vector4.CatmullRom(a00, a01, a02, a03, part);
                                mixingA0s[i] = res.X;
                                mixingA1s[i] = res.Y;
                                mixingB0s[i] = res.Z;
                                mixingB1s[i] = res.W;
                            }
                            // Columns below A0 get weight 1, then a ramp down to 0, the centre 0,
                            // a ramp up to 1, and 1 to the surface edge; the underside gets 0.5.
                            // With nSurf = 29, A0 0.1 and A1 0.2 give columns 2 and 5, so columns
                            // 0-1 get 1, 2 gets 0.667, 3 gets 0.333 and 4 gets 0.
                            for (int i = 0; i < nZ; i++)
                            {
                                int mixingA0 = (int)(mixingA0s[i] * nSurf);
                                int mixingA1 = (int)(mixingA1s[i] * nSurf);
                                int mixingB0 = (int)(mixingB0s[i] * nSurf);
                                int mixingB1 = (int)(mixingB1s[i] * nSurf);
                                for (int k = 0; k < mixingA0; k++)
                                    vertMixing[k, i] = 1;
                                for (int k = mixingA0; k < mixingA1; k++)
                                    vertMixing[k, i] = 1 - ((float)(k - mixingA0 + 1) / (float)(mixingA1 - mixingA0));
                                for (int k = mixingA1; k < mixingB0; k++)
                                    vertMixing[k, i] = 0;
                                for (int k = mixingB0; k < mixingB1; k++)
                                    vertMixing[k, i] = (float)(k - mixingB0 + 1) / (float)(mixingB1 - mixingB0);
                                for (int k = mixingB1; k < nSurf; k++)
                                    vertMixing[k, i] = 1;
                                for (int k = nSurf; k < nX; k++)
                                    vertMixing[k, i] = 0.5f;
                            }

            // Frames feed CalcOrientationVector and the physics queries.
            this.forward = new Vector3[nX, nZ];
            this.right = new Vector3[nX, nZ];
            this.up = new Vector3[nX, nZ];
            for (int i = 0; i < this.nX; i++)
                for (int k = 0; k < this.nZ; k++)
                {
                    if (k < this.nZ - 1)
                        this.forward[i, k] = this.vertPos[i, k + 1] - this.vertPos[i, k];
                    else
                        this.forward[i, k] = this.vertPos[i, k] - this.vertPos[i, k - 1];
                    this.forward[i, k].Normalize();
                    // right is the difference to the next column, except at the last surface
                    // column, column 2·nSurf+1 and the last column, where the previous column is
                    // used.
                    if (i < this.nX - 1 && i != this.nSurf - 1 && i != this.nSurf * 2 + 1)
                        this.right[i, k] = this.vertPos[i, k] - this.vertPos[i + 1, k];
                    else
                        this.right[i, k] = this.vertPos[i - 1, k] - this.vertPos[i, k];
                    this.right[i, k].Normalize();
                    this.up[i, k] = Vector3.Cross(forward[i, k], right[i, k]);
                    this.up[i, k].Normalize();
                }
            // Points the predecessor's last-row forward vectors into this segment's row 1, so
            // forward vectors continue across the boundary between meshes.
            if (this.num > 0)
            {
                for (int i = 0; i < this.nX; i++)
                {
                    seg1.forward[i, seg1.nZ - 1] = this.vertPos[i, 1] - seg1.vertPos[i, seg1.nZ - 1];
                    seg1.forward[i, seg1.nZ - 1].Normalize();
                }
            }
            // Also updates the water flags used to filter drawing.
            CreateAABB();
        }

        /// <summary>
        /// Writes vertices in the column-major order the indices use, so the buffer must hold nX·nZ
        /// vertices.
        /// </summary>
        public void FillVertexBuffer()
        {
            UserVertexFormats.PNTMvertex[] data = (UserVertexFormats.PNTMvertex[])this.vertexBuffer.Lock(0, LockFlags.None);
            int ind = 0;
            for (int i = 0; i < this.nX; i++)
            {
                for (int k = 0; k < this.nZ; k++)
                {
                    data[ind].position = this.vertPos[i, k];
                    data[ind].normal = this.vertNorm[i, k];
                    data[ind].tex0 = this.vertTex[i, k];
                    data[ind].mixing = this.vertMixing[i, k];

                    ind++;
                }
            }

            this.vertexBuffer.Unlock();

            // load indices and put into index buffer
            GraphicsStream stmi = this.indexBuffer.Lock(0, 0, LockFlags.None);
            for (int n = 0; n < this.indices.Length; n++)
                stmi.Write(this.indices[n]);

            this.indexBuffer.Unlock();
        }


        /// <summary>
        /// Creates mini buffers sized from CalcMiniSegment's counts, so that must run first.
        /// </summary>
        public void CreateMiniVertexBuffer(Device device)
        {
            // create the vertex buffers
            if (vertexDeclaration == null)
            {
                vertexDeclaration = new VertexDeclaration(device, this.elements);
            }

            // isNotLoaded ends true when a mini vertex buffer that is not disposed already exists,
            // and both buffers are created only otherwise.
            bool isNotLoaded = false;
            if (this.miniVertexBuffer != null)
                if (!this.miniVertexBuffer.Disposed)
                    isNotLoaded = true;
            if (!isNotLoaded)
            {
                this.miniVertexBuffer = new VertexBuffer(this.vertexType, miniVertexCount, device,
                                                    Usage.Dynamic | Usage.WriteOnly, this.vertexFormat, Pool.Default);
                CommonTasks.AddVB(this.miniVertexBuffer);

                this.miniIndexBuffer = new IndexBuffer(typeof(short), miniIndicesCount, device,
                                                Usage.Dynamic | Usage.WriteOnly,
                                                Pool.Default);
                CommonTasks.AddIB(this.miniIndexBuffer);
            }
        }


        /// <summary>
        /// Same layout as FillVertexBuffer, applied to the sampled grid.
        /// </summary>
        public void FillMiniVertexBuffer()
        {
            UserVertexFormats.PNTMvertex[] data = (UserVertexFormats.PNTMvertex[])this.miniVertexBuffer.Lock(0, LockFlags.None);
            int ind = 0;
            for (int i = 0; i < this.miniNx; i++)
            {
                for (int k = 0; k < this.miniNz; k++)
                {
                    data[ind].position = this.miniVertPos[i, k];
                    data[ind].normal = this.miniVertNorm[i, k];
                    data[ind].tex0 = this.miniVertTex[i, k];
                    data[ind].mixing = this.miniVertMixing[i, k];
                    ind++;
                }
            }

            this.miniVertexBuffer.Unlock();

            // load indices and put into index buffer
            GraphicsStream stmi = this.miniIndexBuffer.Lock(0, 0, LockFlags.None);
            for (int n = 0; n < this.miniIndices.Length; n++)
                stmi.Write(this.miniIndices[n]);

            this.miniIndexBuffer.Unlock();
        }

        /// <summary>
        /// Writes the editor line strip: the nX profile points, then a drop from the last point and
        /// column nSurf+1 to height zero, then lines from their midpoint across the full world in Z
        /// and in X, returning to the midpoint after each. This is 13 points after the profile.
        /// </summary>
        public void FillVertexBufferStart()
        {
            UserVertexFormats.Position[] data = (UserVertexFormats.Position[])this.vertexBufferStart.Lock(0, LockFlags.None);
            int ind = 0;
            for (int i = 0; i < this.nX; i++)
            {
                data[ind++].position = this.segmentPos[i];
            }
            // Copies with Y = 0 mark the profile's footprint at height zero.
            Vector3 tmpVec = this.segmentPos[nX - 1];
            tmpVec.Y = 0;
            Vector3 tmpVec2 = this.segmentPos[nSurf + 1];
            tmpVec2.Y = 0;
            Vector3 tmpVecMid = 0.5f * tmpVec + 0.5f * tmpVec2;
            data[ind++].position = tmpVec;
            data[ind++].position = tmpVec2;
            data[ind++].position = this.segmentPos[nSurf + 1];
            data[ind++].position = tmpVec2;
            data[ind++].position = tmpVecMid;
            // End points at the world's Z limits and X limits through the midpoint.
            Vector3 tmpVecZ = tmpVecMid;
            tmpVecZ.Z = 0;
            Vector3 tmpVecZEnd = tmpVecMid;
            tmpVecZEnd.Z = GameSetup.worldZSize;
            Vector3 tmpVecX = tmpVecMid;
            tmpVecX.X = 0;
            Vector3 tmpVecXEnd = tmpVecMid;
            tmpVecXEnd.X = GameSetup.worldXSize;
            data[ind++].position = tmpVecZ;
            data[ind++].position = tmpVecMid;
            data[ind++].position = tmpVecZEnd;
            data[ind++].position = tmpVecMid;
            data[ind++].position = tmpVecX;
            data[ind++].position = tmpVecMid;
            data[ind++].position = tmpVecXEnd;
            data[ind++].position = tmpVecMid;
            this.vertexBufferStart.Unlock();
        }
        #endregion

        #region  private helpmethods for drawMyPrim
        /// <summary>
        /// Bounds every mesh vertex and records whether the segment lies fully above or fully below
        /// the water height. A vertex exactly at waterHeight clears neither flag.
        /// </summary>
        public void CreateAABB()
        {
            this.isOverwaterFully = true;
            this.isUnderwaterFully = true;

            this.AABB = new AxisAlignedBoundingBox();
            for (int i = 0; i < nX; i++)
                for (int k = 0; k < nZ; k++)
                {
                    AABB.CheckForMaxMin(vertPos[i, k]);
                    // Any vertex above the water rules out fully underwater, and any vertex below
                    // it rules out fully overwater.
                    if (vertPos[i, k].Y > GameSetup.waterHeight)
                        this.isUnderwaterFully = false;
                    if (vertPos[i, k].Y < GameSetup.waterHeight)
                        this.isOverwaterFully = false;
                }
        }
        #endregion




        #region File interactions
        /// <summary>
        /// Writes the fields the reading constructor expects, in the same order.
        /// </summary>
        public new void WriteToFile(BinaryWriter w)
        {
            w.Write(this.num);
            w.Write(this.name);
            w.Write(this.yawAngle);
            w.Write(this.rollAngle);
            w.Write(this.B);
            w.Write(this.L);
            w.Write(this.H);
            w.Write(this.isCurvedProfile);
            w.Write(this.rad);
            w.Write(this.radAngle);
            CommonTasks.WriteToBinary(this.pos, w);
            w.Write(this.textureOffsetU);
            w.Write(this.textureOffsetV);
            w.Write(this.textureScaleU);
            w.Write(this.textureScaleV);
            w.Write(this.nX);
            w.Write(this.nZ);
            w.Write(this.isup);
            w.Write(this.nSurf);
            CommonTasks.WriteToBinary(this.x, w);
            CommonTasks.WriteToBinary(this.y, w);
            CommonTasks.WriteToBinary(this.segmentPos, w);
            w.Write(this.mixingA0);
            w.Write(this.mixingA1);
            w.Write(this.mixingB0);
            w.Write(this.mixingB1);
            w.Write(this.textureScaleArgX);
            w.Write(this.textureScaleArgZ);
            w.Write(this.isFitTexture);
            w.Write(this.surfaceMaterialType);
            w.Write(this.isTransparent);

            w.Write(this.isAStartingPoint);
            w.Write(this.isLastSegment);
            // For segments other than the last, the ice material, three texture names, effect name
            // and a material are written. The material written is a fresh white one with sharpness
            // 32, not this.material. Writing also resets this instance's emissive and overlay
            // colours.
            if (!this.isLastSegment)
            {
                CommonTasks.WriteToBinary(this.materialIce, w);

                this.emissiveColor = new Microsoft.DirectX.Direct3D.ColorValue(0.1f, 0.1f, 0.7f);
                this.overlayColor = new Microsoft.DirectX.Direct3D.ColorValue(1.0f, 1.0f, 0f);
                w.Write(this.textureFilenames[0]);
                w.Write(this.textureFilenames[1]);
                w.Write(this.textureFilenames[2]);

                w.Write(this.effectFilename);
                // Local material built only to be written.
                Material material = new Material();
                material.AmbientColor = new Microsoft.DirectX.Direct3D.ColorValue(1.0f, 1.0f, 1.0f, 1.0f);
                material.DiffuseColor = new Microsoft.DirectX.Direct3D.ColorValue(1.0f, 1.0f, 1.0f, 1.0f);
                material.SpecularColor = new Microsoft.DirectX.Direct3D.ColorValue(1.0f, 1.0f, 1.0f, 1.0f);
                material.SpecularSharpness = 32.0f;
                CommonTasks.WriteToBinary(material, w);
            }
            w.Write(this.effectStartFilename);
        }

        #endregion


        /// <summary>
        /// Disposes base resources and, when present, the start-line effect.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            if (this.effectStart != null)
            {
                this.effectStart.Dispose();
            }
        }
        }

        #endregion
    }
}

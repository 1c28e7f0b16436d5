using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    /// <summary>
    /// Settings for the random coaster generators (Coaster.GenerateRandomCoasterOutlay,
    /// GenerateRandomCoaster, GenerateImposeStyle, GenerateEvenSlopes) and the editor's random and
    /// smoothing modes. Lengths and heights are in world units, angles in radians, slopes are rise
    /// over horizontal run. The difficulty-dependent values are set by CalcFromDifficulty.
    /// </summary>
    public static class RandomCoasterData
    {
        /// <summary>
        /// A uniform random range [min, max].
        /// </summary>
        public class RandomRange
        {
            public float min;
            public float max;

            public RandomRange(float min, float max)
            {
                this.min = min;
                this.max = max;
            }

            /// <summary>
            /// A uniform value in [min, max), multiplied by scale. A negative scale flips the sign.
            /// </summary>
            public float NextScaled(Random rand, float scale = 1)
            {
                return (min + (max - min) * (float)rand.NextDouble()) * scale;
            }
        }

        // track size
        public static int nX = 40;                  // profile points across a segment
        public static int nZ = 10;                  // rows along a segment
        public static int nSegments = 40;
        public static Vector3 startPosition = new Vector3(GameSetup.worldXSize / 2, 0, GameSetup.worldZSize / 2);

        // profile: an arc of radAngle at radius rad; the width is about rad * radAngle
        public static float rad0 = 20.0f;
        public static float radAngle0 = 0.6f;

        public static float difficulty = 0.5f;      // 0..1

        // slope limits for GenerateEvenSlopes
        public static float maxUpSlope;
        public static float maxDownSlope;
        public static float maxTotalUp;             // longest continuous climb
        public static float maxTotalDown;           // longest continuous descent

        // smoothing (rows per segment from curvature)
        public static float smoothFactor = 1.0f;
        public static int maxNz = 20;
        public static int minNz = 5;

        // the older generator, GenerateRandomCoaster
        public static bool isFollowGround = true;
        public static float centerPointRadius = 1000.0f;
        public static float radiusIncreasePerSegment = 10.0f;
        public static float maxTilt = 0.6f;
        public static float heightAboveGround = 10.0f;
        public static int numPerTurn = 8;
        public static float maxHeight = 300.0f;
        public static float minHeight = 50.0f;
        public static float descentPerSegment = 10.0f;

        // random ranges; set by CalcFromDifficulty
        public static RandomRange segmentLengthVar;  // step between segment origins
        public static RandomRange radAngleVar;       // profile arc angle
        public static RandomRange radVar;            // profile radius, scaled down for wide arcs
        public static RandomRange tiltAngeVar;       // bank per radian of turn
        public static RandomRange mixingLeftSlip;    // relative widths of the five surface bands
        public static RandomRange mixingLeftMix;
        public static RandomRange mixingCentre;
        public static RandomRange mixingRightMix;
        public static RandomRange mixingRightSlip;

        static RandomCoasterData()
        {
            CalcFromDifficulty();
        }

        /// <summary>
        /// Sets the random ranges and slope limits from difficulty (0 easy, 1 hard): harder tracks
        /// have shorter segments (tighter turns), flatter profiles, less banking, wider slippery
        /// edges and steeper, longer slopes.
        /// </summary>
        public static void CalcFromDifficulty()
        {
            float d = Math.Max(0, Math.Min(1, difficulty));

            segmentLengthVar = new RandomRange(60 - 20 * d, 80 - 20 * d);
            radAngleVar = new RandomRange(0.5f - 0.2f * d, 1.3f - 0.4f * d);
            radVar = new RandomRange(15, 35);
            tiltAngeVar = new RandomRange(0.4f - 0.2f * d, 1.0f - 0.4f * d);

            mixingLeftSlip = new RandomRange(0, 0.1f + 0.3f * d);
            mixingLeftMix = new RandomRange(0.1f, 0.4f);
            mixingCentre = new RandomRange(1.0f, 2.0f);
            mixingRightMix = new RandomRange(0.1f, 0.4f);
            mixingRightSlip = new RandomRange(0, 0.1f + 0.3f * d);

            maxUpSlope = 0.10f + 0.10f * d;
            maxDownSlope = 0.20f + 0.30f * d;
            maxTotalUp = 100 + 100 * d;
            maxTotalDown = 200 + 300 * d;
        }

        /// <summary>
        /// The coaster surfaces (main texture, gloss map and material type) used for the random
        /// styles. Each race area allows a few of them; GetNextStandardSurface lays them out in
        /// runs of several segments.
        /// </summary>
        public class SurfaceType
        {
            /// <summary>
            /// Main surface textures, under the texture folder's coaster/ directory. The order is
            /// fixed: the rolling sound picks its pitch and volume by index.
            /// </summary>
            public static string[] mainFilenames =
            {
                "road1_2.jpg",  // 0 asphalt
                "metal1.jpg",   // 1 metal
                "stone1.jpg",   // 2 stone
                "ice1.jpg",     // 3 ice
                "road2.jpg",    // 4 asphalt
                "sand1.jpg",    // 5 sand
                "dirt1.jpg",    // 6 dirt
                "wood1.jpg",    // 7 wood
                "snow1.jpg",    // 8 snow
            };

            // surfaceMaterialType per main texture: 0 blank, 1 ice, 2 sand, 3 dirt, 4 stone
            private static int[] materialTypes = { 0, 0, 4, 1, 0, 2, 3, 0, 1 };

            private const string overlayFilename = "moss.png";
            private const string railingFilename = "coaster/railingyellowblack2.png";

            private int[] surfaces;     // indices into mainFilenames allowed in the current area
            private int current = -1;
            private int runLeft = 0;

            public SurfaceType()
            {
                SetPart1Surfaces();
            }

            public void SetPart1Surfaces() { surfaces = new int[] { 0, 4, 7, 2 }; }  // Arrival
            public void SetPart2Surfaces() { surfaces = new int[] { 0, 2, 6, 1 }; }  // Eruption
            public void SetPart3Surfaces() { surfaces = new int[] { 1, 2, 5, 6 }; }  // Lava
            public void SetPart4Surfaces() { surfaces = new int[] { 3, 8, 1, 4 }; }  // Finals

            /// <summary>
            /// Gives segment the next surface and loads its textures (and the railings'). A run of
            /// one surface lasts 1 to nSegments / 8 segments, and a new one only starts where the
            /// track heads on straight to nextSegment, so texture seams do not fall in curves.
            /// </summary>
            public void GetNextStandardSurface(Random rand, Coaster.CoasterSegment segment, int nSegments,
                Coaster.CoasterSegment nextSegment, Coaster.CoasterRailing railing0, Coaster.CoasterRailing railing1,
                Device device)
            {
                float dyaw = Math.Abs(nextSegment.yawAngle - segment.yawAngle) % (2 * (float)Math.PI);
                dyaw = Math.Min(dyaw, 2 * (float)Math.PI - dyaw);
                if (current < 0 || (runLeft <= 0 && dyaw < 0.1f))
                {
                    int next = surfaces[rand.Next(surfaces.Length)];
                    if (next == current) next = surfaces[rand.Next(surfaces.Length)];
                    current = next;
                    runLeft = 1 + rand.Next(Math.Max(1, nSegments / 8));
                }
                runLeft--;

                string main = mainFilenames[current];
                segment.textureFilenames[0] = "coaster/" + main;
                segment.textureFilenames[1] = "coaster/" + System.IO.Path.GetFileNameWithoutExtension(main) + "Gloss.png";
                segment.textureFilenames[2] = "coaster/" + overlayFilename;
                segment.surfaceMaterialType = materialTypes[current];

                if (device == null) return;
                segment.LoadTexture(device, true);
                if (railing0 != null)
                {
                    railing0.textureFilename = railingFilename;
                    railing0.LoadTexture(device, true);
                }
                if (railing1 != null)
                {
                    railing1.textureFilename = railingFilename;
                    railing1.LoadTexture(device, true);
                }
            }
        }
    }
}

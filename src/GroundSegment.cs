/*
 * A ground piece that adds a height grid, vertex-grid dimensions, sizes and an X/Z position to the
 * generic scene object.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    public class GroundSegment : GenericSceneObject
    {
        public int subSegmentLevel;

        public ushort[,] height;

        public int xVBsize;
        public int zVBsize;

        public float sizeY;
        public float sizeX;
        public float sizeZ;
        public float posX;
        public float posZ;
    }
}

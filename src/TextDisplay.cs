using System;
using System.Collections.Generic;

namespace RollinCoaster
{
    /// <summary>
    /// Shared Direct3D fonts for text drawn outside the Counter. Like the Counter's own fonts they
    /// hold device resources, so they are all released before a device reset and at shutdown
    /// (beside counter.DisposeFonts()) and created again by their users afterwards.
    /// </summary>
    public static class TextDisplay
    {
        public static List<Microsoft.DirectX.Direct3D.Font> fonts = new List<Microsoft.DirectX.Direct3D.Font>();

        public static void DisposeFonts()
        {
            foreach (Microsoft.DirectX.Direct3D.Font f in fonts)
                if (f != null) if (!f.Disposed) f.Dispose();
            fonts.Clear();
        }
    }
}

/*
 * Immutable RGB triples returned and accepted by the Bgr48Image and Bgr96Image indexers, which
 * store them in B, G, R order; Color16Bpp keeps ushort channels and Color32Bpp keeps int channels.
 */
namespace EvoInterfaceControl
{
    // ReSharper disable once InconsistentNaming
    internal struct Color16Bpp
    {
        public readonly ushort R;
        public readonly ushort G;
        public readonly ushort B;
        public Color16Bpp( ushort r, ushort g, ushort b )
        {
            R = r;
            G = g;
            B = b;
        }
    }

    // ReSharper disable once InconsistentNaming
    internal struct Color32Bpp
    {
        public readonly int R;
        public readonly int G;
        public readonly int B;
        public Color32Bpp( int r, int g, int b )
        {
            R = r;
            G = g;
            B = b;
        }
    }
}

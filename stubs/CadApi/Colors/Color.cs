// Stand-in of the CAD host's colour API (Itjp.Ijcad.Colors): colours by layer, by block or by index.
namespace Itjp.Ijcad.Colors
{
    public enum ColorMethod
    {
        ByLayer = 192,
        ByBlock = 193,
        ByColor = 194,
        ByAci = 195,
        None = 200
    }

    public sealed class Color
    {
        private Color(ColorMethod method, short index)
        {
            ColorMethod = method;
            ColorIndex = index;
        }

        // Index 0 means by block and 256 by layer, whatever the method says.
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            if (colorMethod == ColorMethod.ByLayer || colorIndex == 256)
            {
                return new Color(ColorMethod.ByLayer, 256);
            }
            if (colorMethod == ColorMethod.ByBlock || colorIndex == 0)
            {
                return new Color(ColorMethod.ByBlock, 0);
            }
            return new Color(colorMethod, colorIndex);
        }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;

        public override bool Equals(object obj) => obj is Color c && c.ColorMethod == ColorMethod && c.ColorIndex == ColorIndex;
        public override int GetHashCode() => (int)ColorMethod * 1000 + ColorIndex;
        public override string ToString() => IsByLayer ? "BYLAYER" : IsByBlock ? "BYBLOCK" : ColorIndex.ToString();
    }
}

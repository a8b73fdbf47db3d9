// Stand-in of the CAD host's graphics API (Itjp.Ijcad.GraphicsInterface): drawing shows nothing.
namespace Itjp.Ijcad.GraphicsInterface
{
    public abstract class Drawable
    {
    }

    public class WorldDraw
    {
        internal WorldDraw()
        {
        }

        public WorldGeometry Geometry { get; } = new WorldGeometry();
    }

    public class WorldGeometry
    {
        internal WorldGeometry()
        {
        }

        public bool Draw(Drawable value)
        {
            return true;
        }
    }
}

using Microsoft.Xna.Framework;

namespace Celeste.Mod.evmeTor.Backdrops
{
    /// <summary>
    /// One node of a ColorFieldBackdrop; its colour is drawn at the node's vertex.
    /// </summary>
    public interface IColorFieldBackdropNode
    {
        Color Color { get; }
    }
}

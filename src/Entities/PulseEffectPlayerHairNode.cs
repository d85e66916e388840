using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.evmeTor.Entities {
    /// <summary>
    /// One hair node of the player as PulseEffect snapshots it, its position relative to the effect.
    /// </summary>
    public struct PulseEffectPlayerHairNode {
        public MTexture tex;
        public Vector2 pos;
        public Color color;
        public Vector2 scale;
    }
}

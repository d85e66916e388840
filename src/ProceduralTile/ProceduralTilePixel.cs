/*
 * One tile pixel: a color plus a transparency, where 0 means opaque and 1 invisible, turned into a
 * premultiplied color for the texture.
 */
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.evmeTor.ProceduralTile
{
    public struct ProceduralTilePixel
    {
        public Color Color;
        public float Transparency;

        public Color ColorWithTransparency =>
            new Color(Color.R, Color.G, Color.B) * Calc.ClampedMap(Transparency, 1f, 0f);
    }
}

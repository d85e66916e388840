/*
 * Carves a ragged bottom edge into a tile with no neighbour below. It makes the lowest pixels of
 * each column transparent to a noise-driven depth and blends the pixel just above the cut toward
 * that column's original bottom colour.
 */
using Microsoft.Xna.Framework;
using Monocle;
using Microsoft.Xna.Framework.Graphics;
using System;
using Celeste.Mod;

namespace Celeste.Mod.evmeTor.ProceduralTile.Passes
{
    [ProceduralTilePassID("brokenbottom")]
    public class PPass_BrokenBottom : ProceduralTilePass
    {
        public override string DefaultMask => "xxx-xxx-x0x"; // No tile below
        public override Color? DefaultAccent => Calc.HexToColor("bbccee");

        protected override void Apply(Random random, ProceduralTile tile)
        {
            // Generate random break heights
            float offset = Calc.NextFloat(random) * 100f;
            int[] heights = new int[8];
            Color[] cutout = new Color[8];
            for (int x = 0; x < 8; x++)
            {
                // Height is the first removed row. For example, noise 0.3 gives 7 + round(0.6) =
                // 8, and Calc.Range then adds −1, 0 or 1. A height of 8 or more removes nothing.
                heights[x] = 7 + (int)Math.Round(2f * SimplexNoise.Noise.Generate(x * 0.3f + offset));
                heights[x] += Calc.Range(random, -1, 2);
                cutout[x] = tile.Pixels[x, 7].Color;
            }

            if (tile.Definition.ConLeft == false)
            {
                // Open sides cut two rows deeper at the outer column and one row deeper at the
                // next, so the break rises toward the corners.
                heights[0] -= 2;
                heights[1] -= 1;
            }

            if (tile.Definition.ConRight == false)
            {
                heights[7] -= 2;
                heights[6] -= 1;
            }

            for (int x = 0; x < 8; x++)
            {
                for (int y = 7; y > 0; y--)
                {
                    if (y >= heights[x])
                    {
                        tile.Pixels[x, y].Transparency = 1f;
                    }
                    else
                    {
                        // The first kept pixel blends 50% toward the bottom colour saved before
                        // any removal. When nothing was removed, it blends with itself and stays
                        // the same. Row 0 is never reached.
                        tile.Pixels[x, y].Color = Color.Lerp(tile.Pixels[x, y].Color, cutout[x], 0.5f);
                        break;
                    }
                }
            }
        }
    }
}

/*
 * Paints grass of varying depth down from the top of a tile with no neighbour above. Per-column
 * heights come from one-dimensional noise, and open sides reach deeper. Each column is then shaded
 * light, primary and dark by a second, slanted noise field. Pixels at or below a column's height
 * are left untouched.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System;
using Celeste.Mod.evmeTor.ProceduralTile.Helper;

namespace Celeste.Mod.evmeTor.ProceduralTile.Passes
{
    [ProceduralTilePassID("grass")]
    public class PPass_Grass : ProceduralTilePass
    {
        public override string DefaultMask => "x0x-xxx-xxx"; // No tile up
        public override Color? DefaultAccent => Calc.HexToColor("1c7826");

        protected override void Apply(Random random, ProceduralTile tile)
        {
            // Generate random grass heights
            float offset = Calc.NextFloat(random) * 100f;
            float Oscillate = Calc.NextFloat(random) * 100f;
            int[] heights = new int[8];
            for (int i = 0; i < 8; i++)
            {
                // The cast truncates toward zero, so 3 × 0.9 adds 2 and 3 × −0.9 subtracts 2. The
                // result is capped at 7 here, and the side adjustment below may raise it to 8, the
                // full tile.
                heights[i] = 5 + (int)(3f * SimplexNoise.Noise.Generate(i * 0.25f + offset));
                if (heights[i] > 7)
                    heights[i] = 7;
            }

            if (tile.Definition.ConLeft == false)
            {
                heights[0] = Math.Min(heights[0] + 2, 8);
                // Column 1 is derived from the already raised column 0, e.g. column 0 goes from 5
                // to 7, then column 1 becomes 8.
                heights[1] = Math.Min(heights[0] + 1, 8);
            }

            if (tile.Definition.ConRight == false)
            {
                heights[7] = Math.Min(heights[7] + 2, 8);
                heights[6] = Math.Min(heights[7] + 1, 8);
            }

            for (int x = 0; x < 8; x++)
            {
                for (int y = 0; y < heights[x]; y++)
                {
                    float wiggleFactorLow = 0.2f + 0.4f * SimplexNoise.Noise.Generate(Oscillate + x * 0.4f - y * 0.3f);
                    float wiggleFactorHigh = (wiggleFactorLow + 1f) / 2f;

                    // With height 6 and noise 0, low = 0.2 and high = 0.6: rows 0–1 are light,
                    // rows 2–3 primary and rows 4–5 dark.
                    if (y < heights[x] * wiggleFactorLow)
                    {
                        tile.Pixels[x, y].Color = Params.AccentColors.Light;
                    }
                    else if (y > heights[x] * wiggleFactorHigh)
                    {
                        tile.Pixels[x, y].Color = Params.AccentColors.Dark;
                    }
                    else
                    {
                        tile.Pixels[x, y].Color = Params.AccentColors.Primary;
                    }
                }
            }
        }
    }
}

/*
 * Paints a snow cap down from the top of tiles that pass this pass's mask. Each column's depth
 * combines smooth noise, a random extra and a cap. Columns at unconnected left or right edges are
 * deepened so snow piles over the sides. Each column is shaded in three bands of the accent
 * palette. DefaultAccent gives the accent colours used when the tileset supplies none.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System;

namespace Celeste.Mod.evmeTor.ProceduralTile.Passes {
    [ProceduralTilePassID("snow")]
    public class PPass_Snow : ProceduralTilePass {

        public override string DefaultMask { get => "x0x-xxx-xxx"; }
        public override Color? DefaultAccent { get => Calc.HexToColor("bbccee"); }

        protected override void Apply(System.Random random, ProceduralTile tile) {
            float seedValue0 = Calc.NextFloat(random) * 100;
            float seedValue1 = Calc.NextFloat(random) * 100;

            int[] heights = new int[8];
            for (int i = 0; i < 8; i++) {
                // Noise sampled 0.2 apart keeps neighbouring columns at similar depths; adding a
                // random amount and capping at 7 leaves the bottom row uncovered in these columns.
                heights[i] = 3 + (int)(SimplexNoise.Noise.Generate(i * 0.2f + seedValue0) * 2.5f);
                heights[i] += Calc.Range(random, 0, 4);
                if (heights[i] > 7) { heights[i] = 7; }
            }

            if (tile.Definition.ConLeft == false) {
                heights[0] = Math.Min(heights[0] + 2, 8);
                heights[1] = Math.Min(heights[0] + 1, 8);
            }
            if (tile.Definition.ConRight == false) {
                heights[7] = Math.Min(heights[7] + 2, 8);
                heights[6] = Math.Min(heights[7] + 1, 8);
            }

            for (int x = 0; x < 8; x++) {
                for (int y = 0; y < heights[x]; y++) {
                    float wiggleFactorLow = 0.2f + SimplexNoise.Noise.Generate(seedValue1 + x * 0.4f - y * 0.3f) * 0.4f;
                    float wiggleFactorHigh = (wiggleFactorLow + 1) / 2;

                    // Rows above wiggleFactorLow times the height are light, rows below the midpoint
                    // between it and the full height are dark, and the band between them uses the
                    // primary colour.
                    if (y < heights[x] * wiggleFactorLow) {
                        tile.Pixels[x, y].Color = Params.AccentColors.Light;
                    } else if (y > heights[x] * wiggleFactorHigh) {
                        tile.Pixels[x, y].Color = Params.AccentColors.Dark;
                    } else {
                        tile.Pixels[x, y].Color = Params.AccentColors.Primary;
                    }
                }
            }
        }
    }
}

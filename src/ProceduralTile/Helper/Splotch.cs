/*
 * Builds a random blob-shaped 8 by 8 mask and paints it onto a tile: a fill colour on mask cells,
 * a shadow on empty cells just right of or below the blob, and a highlight along its upper-left
 * rim. The constructor seeds the mask from a mix of random values and distance from a random
 * centre, then runs neighbour-based smoothing passes. Make decides whether a splotch appears at
 * all and applies the fill before the highlight, since the highlight overwrites some filled cells.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System;

namespace Celeste.Mod.evmeTor.ProceduralTile.Helper {

    public class Splotch {
        bool[,] mask = new bool[8, 8];

        public static Splotch Make(System.Random random, ProceduralTile tile, float chance, float coverage, float noise, int smoothing, Color center, Color shadow, Color highlight) {
            if (Calc.NextFloat(random) < chance) {
                Splotch splotch = new Splotch(coverage, noise, random, smoothing);
                splotch.Apply(tile, center);
                splotch.ApplyShadow(tile, shadow);
                splotch.ApplyHighlight(tile, highlight);
                return splotch;
            }
            return null;
        }


        public Splotch(float coverage, float noise, System.Random random, int smoothingIterations = 1) {
            // Squared coverage maps 0 to 0.9 and 1 to 0.4, so more coverage lowers the bar;
            // coverage 0.5 gives 0.9 - 0.5 * 0.25 = 0.775.
            float threshold = Calc.Map(coverage * coverage, 0f, 1f, 0.9f, 0.4f);

            float distortion = Calc.ClampedMap(noise, 0f, 7f, 0f, 1f);
            int cornerx = random.Next(2, 5);
            int cornery = random.Next(2, 5);

            // Prepare the base noise
            for (int x = 0; x < 8; x++) {
                for (int y = 0; y < 8; y++) {
                    // With distortion 0 the value is (15 - Manhattan distance)/15; against 0.775,
                    // cells within distance 3 (0.8) turn on and distance 4 (0.733) stays off,
                    // giving a diamond around the centre. Higher noise blends in pure randomness.
                    float val = distortion * Calc.NextFloat(random, 1f) + (1f - distortion) / 15f * (15 - Math.Abs(cornerx - x) - Math.Abs(cornery - y));
                    mask[x, y] = val > threshold;
                    // Cells on any outer row or column survive only 80% of the time, which
                    // roughens the blob where it touches the tile edge.
                    if (mask[x, y] && (!(x != 0 && y != 0 && x != 7) || y == 7)) {
                        mask[x, y] &= random.NextDouble() < 0.8;
                    }
                }
            }

            // Smooth
            Smooth(smoothingIterations, random);
        }
        private void Smooth(int iterations, System.Random random) {
            // Equals the probability of a given square of the mask being on
            // Used for 'smoothing' - allowing a tile to be added or removed based on how many surrounding tiles exist in the mask.
            float[] chanceIfOn = new float[] { 0.05f, 0.5f, 0.8f, 0.95f, 1f };
            float[] chanceIfOff = new float[] { 0f, 0.1f, 0.7f, 0.95f, 1f };

            for (int i = 0; i < iterations; i++) {
                // Each pass writes a fresh array, so every cell is judged on the previous pass's
                // state rather than on cells already changed in this pass.
                bool[,] newData = new bool[8, 8];
                for (int x = 0; x < 8; x++) {
                    for (int y = 0; y < 8; y++) {
                        int neighbours = Geti(x - 1, y) + Geti(x + 1, y) + Geti(x, y - 1) + Geti(x, y + 1);
                        // The neighbour count is 0 to 4 and indexes the tables directly; an on
                        // cell with 2 neighbours stays on with chance 0.8, and an off cell with 3
                        // turns on with 0.95.
                        newData[x, y] = Calc.NextFloat(random) < (Get(x, y) ? chanceIfOn : chanceIfOff)[neighbours];
                    }
                }
                mask = newData;
            }
        }
        private bool Get(int x, int y) {
            if (x < 0 || x >= 8 || y < 0 || y >= 8) { return false; }
            return mask[x, y];
        }
        private int Geti(int x, int y) {
            return Get(x, y) ? 1 : 0;
        }

        internal void Apply(ProceduralTile tile, Color color) {
            for (int x = 0; x < 8; x++) {
                for (int y = 0; y < 8; y++) {
                    if (mask[x, y]) {
                        tile.Pixels[x, y].Color = color;
                    }
                }
            }
        }

        internal void ApplyShadow(ProceduralTile tile, Color shadow) {
            // Get treats the cells beyond the left and top edges as empty.
            for (int x = 0; x < 8; x++) {
                for (int y = 0; y < 8; y++) {
                    if (!mask[x, y]) {
                        // Shadow lands only on empty cells whose left or upper neighbour is
                        // filled, so it sits below and to the right of the blob without touching
                        // filled cells.
                        if (Get(x - 1, y) || Get(x, y - 1)) {
                            tile.Pixels[x, y].Color = shadow;
                        }
                    }
                }
            }
        }

        internal void ApplyHighlight(ProceduralTile tile, Color light) {
            for (int x = 0; x < 8; x++) {
                for (int y = 0; y < 8; y++) {
                    if (Get(x, y)) {
                        // Filled cells missing a left or upper neighbour, with an empty upper-left
                        // diagonal as well, are lit, tracing the blob's top-left rim.
                        if (!Get(x - 1, y) || !Get(x, y - 1)) {
                            if (!Get(x - 1, y - 1)) {
                                tile.Pixels[x, y].Color = light;
                            }
                        }
                    }
                }
            }
        }
    }
}

/*
 * Paints a staggered 8×8 brick pattern over every pixel of the tile, adds a few random mortar
 * specks, then darkens the sides whose neighbour is absent. The steps run in this order and later
 * ones overwrite earlier ones, so edge colours win over specks. Neighbour flags are nullable and
 * tested with == false, so an unknown (null) neighbour gets no edge, just like a present one.
 */
using Microsoft.Xna.Framework;
using Monocle;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace Celeste.Mod.evmeTor.ProceduralTile.Passes
{
    [ProceduralTilePassID("brick")]
    public class PPass_Brick : ProceduralTilePass
    {
        protected override void Apply(Random random, ProceduralTile tile)
        {
            Color baseColor = Params.Colors.Primary;
            Color mortarColor = Params.Colors.Shadow;
            Color bevelColor = Params.Colors.Dark;
            Color edgeColor = Params.Colors.Shadow;

            for (int x = 0; x < 8; x++)
            {
                for (int y = 0; y < 8; y++)
                {
                    // Mortar is tested before bevel, so a joint wins where both rules match, e.g.
                    // (2, 6). The vertical joint is at column 6 in rows 0–3 and at column 2 in
                    // rows 4–7, which staggers the courses.
                    if (y == 3 || y == 7 || (x == 2 && y > 3) || (x == 6 && y <= 3))
                    {
                        tile.Pixels[x, y].Color = mortarColor;
                    }
                    else if (y == 2 || y == 6 || (x == 1 && y > 3) || (x == 5 && y <= 3))
                    {
                        tile.Pixels[x, y].Color = bevelColor;
                    }
                    else
                    {
                        tile.Pixels[x, y].Color = baseColor;
                    }
                }
            }

            // Noise
            if (Calc.Chance(random, 0.1f))
            {
                // The second pixel of each pair is rolled only when the first roll fails, so at
                // most one of the two turns to mortar: 10% for the first, 0.9 × 0.1 = 9% for the
                // second.
                tile.Pixels[1, 4].Color = mortarColor;
            }
            else if (Calc.Chance(random, 0.1f))
            {
                tile.Pixels[1, 6].Color = mortarColor;
            }

            if (Calc.Chance(random, 0.1f))
            {
                tile.Pixels[5, 0].Color = mortarColor;
            }
            else if (Calc.Chance(random, 0.1f))
            {
                tile.Pixels[5, 2].Color = mortarColor;
            }

            if (Calc.Chance(random, 0.1f))
            {
                tile.Pixels[3, 4].Color = mortarColor;
            }
            else if (Calc.Chance(random, 0.1f))
            {
                tile.Pixels[3, 6].Color = mortarColor;
            }

            if (Calc.Chance(random, 0.1f))
            {
                tile.Pixels[7, 0].Color = mortarColor;
            }
            else if (Calc.Chance(random, 0.1f))
            {
                tile.Pixels[7, 2].Color = mortarColor;
            }

            // Edges
            if (tile.Definition.ConUp == false)
            {
                for (int x = 0; x < 8; x++)
                {
                    tile.Pixels[x, 0].Color = edgeColor;
                    // Skipping column 6 keeps the mortar pixel at (6, 1) from getting the random
                    // shade; only an open right side recolours it.
                    if (x == 6)
                        continue;
                    else if (Calc.Chance(random, 0.15f))
                    {
                        tile.Pixels[x, 1].Color = Params.Colors.ShadowLight;
                    }
                }
                if (tile.Definition.ConLeft == false)
                {
                    tile.Pixels[1, 1].Color = Params.Colors.ShadowLight;
                }
                if (tile.Definition.ConRight == false)
                {
                    tile.Pixels[6, 1].Color = Params.Colors.ShadowLight;
                }
            }
            else
            {
                // With the top connected, only the row-0 corners darken, and only where the
                // diagonal neighbour is absent.
                if (tile.Definition.ConUpLeft == false)
                {
                    tile.Pixels[0, 0].Color = edgeColor;
                }
                if (tile.Definition.ConUpRight == false)
                {
                    tile.Pixels[7, 0].Color = edgeColor;
                }
            }

            if (tile.Definition.ConLeft == false)
            {
                // This runs after the top-edge block and overwrites its column-0 pixels, corners
                // included.
                for (int y = 0; y < 8; y++)
                {
                    tile.Pixels[0, y].Color = edgeColor;
                }
                if (tile.Definition.ConDown == false)
                {
                    tile.Pixels[1, 6].Color = Params.Colors.ShadowLight;
                }
            }

            if (tile.Definition.ConRight == false)
            {
                for (int y = 0; y < 8; y++)
                {
                    tile.Pixels[7, y].Color = edgeColor;
                }
                if (tile.Definition.ConDown == false)
                {
                    tile.Pixels[6, 6].Color = Params.Colors.ShadowLight;
                }
            }
        }
    }
}

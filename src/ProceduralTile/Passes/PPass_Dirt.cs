/*
 * Adds splotches and rounded corners to a tile, picking the recipe by tile type: centre, padding,
 * or any masked edge tile. The Splotch and RoundCorners calls draw from the same Random in the
 * order written, so reordering them changes the result for a given seed.
 */
using Microsoft.Xna.Framework;
using Monocle;
using Microsoft.Xna.Framework.Graphics;
using System;
using Celeste.Mod.evmeTor.ProceduralTile.Helper;

namespace Celeste.Mod.evmeTor.ProceduralTile.Passes
{
    [ProceduralTilePassID("dirt")]
    public class PPass_Dirt : ProceduralTilePass
    {
        protected override void Apply(Random random, ProceduralTile tile)
        {
            if (tile.Definition.IsCenter)
            {
                // Only one variant index in three gets a splotch, e.g. 1, 4 and 7. The other
                // variants are left unchanged by this pass.
                if (tile.VariantIndex % 3 == 1)
                    Splotch.Make(random, tile, 1f, 0.5f, 1f, 3,
                        Params.Colors.Darker,
                        Params.Colors.ShadowDark,
                        Params.Colors.Lighter);
            }
            else if (tile.Definition.IsPadding)
            {
                Splotch.Make(random, tile, 0.8f, 0.6f, 1f, 2,
                    Params.Colors.Dark,
                    Params.Colors.Shadow,
                    Params.Colors.Highlight);
                Splotch.Make(random, tile, 0.5f, 0.3f, 0.5f, 2,
                    Params.Colors.Dark,
                    Params.Colors.Shadow,
                    Params.Colors.Highlight);
                // Calc.Choose passes 1 or 2, with equal odds, as the first RoundCorners argument.
                RoundCorners(tile, Calc.Choose(random, 1, 2), Params.Colors.Dark, true, true, true, true);
            }
            else
            {
                Splotch.Make(random, tile, 1f, 0.8f, 0.3f, 1,
                    Params.Colors.Light,
                    Params.Colors.ShadowLight,
                    Params.Colors.Highlight);
                // Corners are rounded between the two splotch calls, so the second splotch is
                // drawn after the rounding.
                RoundCorners(tile, Calc.Choose(random, 1, 2), Params.Colors.Dark, true, true, true, true);
                Splotch.Make(random, tile, 0.7f, 0.3f, 0.3f, 3,
                    Params.Colors.Light,
                    Params.Colors.ShadowLight,
                    Params.Colors.Highlight);
            }
        }
    }
}

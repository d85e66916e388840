/*
 * Replaces every pixel of the tile with horizontal colour bands chosen by which neighbours are
 * missing. The four cases are tested in priority order: no tile above, then either side open, then
 * no tile below, then everything else. Only the first match applies, and it overwrites the whole
 * tile.
 */
using Microsoft.Xna.Framework;
using Monocle;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace Celeste.Mod.evmeTor.ProceduralTile.Passes
{
    [ProceduralTilePassID("debug")]
    public class PPass_Debug : ProceduralTilePass
    {
        protected override void Apply(Random random, ProceduralTile tile)
        {
            // Only an explicit false counts as missing. A null flag falls through, so fully
            // connected tiles such as Center reach the last branch.
            if (tile.Definition.ConUp == false)
            {
                // Accent gradient, darkest in rows 0–1 and lightest in rows 6–7.
                for (int x = 0; x < 8; x++)
                {
                    tile.Pixels[x, 7].Color = Params.AccentColors.Lighter;
                    tile.Pixels[x, 6].Color = Params.AccentColors.Lighter;
                    tile.Pixels[x, 5].Color = Params.AccentColors.Light;
                    tile.Pixels[x, 4].Color = Params.AccentColors.Primary;
                    tile.Pixels[x, 3].Color = Params.AccentColors.Primary;
                    tile.Pixels[x, 2].Color = Params.AccentColors.Dark;
                    tile.Pixels[x, 1].Color = Params.AccentColors.Darker;
                    tile.Pixels[x, 0].Color = Params.AccentColors.Darker;
                }
            }
            else if (tile.Definition.ConLeft == false || tile.Definition.ConRight == false)
            {
                // A tile that is open on a side but closed above lands here even if it is also
                // open below, because this branch is tested first.
                for (int x = 0; x < 8; x++)
                {
                    tile.Pixels[x, 0].Color = Params.Colors.HighlightLight;
                    tile.Pixels[x, 1].Color = Params.Colors.HighlightLight;
                    tile.Pixels[x, 2].Color = Params.Colors.HighlightLight;
                    tile.Pixels[x, 3].Color = Params.Colors.Highlight;
                    tile.Pixels[x, 4].Color = Params.Colors.Highlight;
                    tile.Pixels[x, 5].Color = Params.Colors.HighlightDark;
                    tile.Pixels[x, 6].Color = Params.Colors.HighlightDark;
                    tile.Pixels[x, 7].Color = Params.Colors.HighlightDark;
                }
            }
            else if (tile.Definition.ConDown == false)
            {
                // Same band layout as the top branch, but taken from the main palette.
                for (int x = 0; x < 8; x++)
                {
                    tile.Pixels[x, 7].Color = Params.Colors.Lighter;
                    tile.Pixels[x, 6].Color = Params.Colors.Lighter;
                    tile.Pixels[x, 5].Color = Params.Colors.Light;
                    tile.Pixels[x, 4].Color = Params.Colors.Primary;
                    tile.Pixels[x, 3].Color = Params.Colors.Primary;
                    tile.Pixels[x, 2].Color = Params.Colors.Dark;
                    tile.Pixels[x, 1].Color = Params.Colors.Darker;
                    tile.Pixels[x, 0].Color = Params.Colors.Darker;
                }
            }
            else
            {
                // Shadow bands run from the light shade in rows 0–2 to the dark shade in rows 5–7.
                for (int x = 0; x < 8; x++)
                {
                    tile.Pixels[x, 0].Color = Params.Colors.ShadowLight;
                    tile.Pixels[x, 1].Color = Params.Colors.ShadowLight;
                    tile.Pixels[x, 2].Color = Params.Colors.ShadowLight;
                    tile.Pixels[x, 3].Color = Params.Colors.Shadow;
                    tile.Pixels[x, 4].Color = Params.Colors.Shadow;
                    tile.Pixels[x, 5].Color = Params.Colors.ShadowDark;
                    tile.Pixels[x, 6].Color = Params.Colors.ShadowDark;
                    tile.Pixels[x, 7].Color = Params.Colors.ShadowDark;
                }
            }
        }
    }
}

/*
 * Makes a tile's outer corners fully transparent wherever both sides meeting at that corner have
 * no connection, removing one pixel per corner when the amount parameter is 1 and three pixels,
 * forming a small diagonal cut, for 2 or more.
 */
namespace Celeste.Mod.evmeTor.ProceduralTile.Passes {

    [ProceduralTilePassID("roundedcorner")]
    public class PPass_RoundCorner : ProceduralTilePass {
        protected override void Apply(System.Random random, ProceduralTile tile) {
            int amount = Params.GetInt("amount", 1);
            if (amount <= 0) { return; }

            // Pixels are indexed [x, y] with y growing downward, so [0, 7] is the bottom-left
            // pixel and [7, 0] the top-right one.
            bool topleft = tile.Definition.ConUp == false && tile.Definition.ConLeft == false;
            bool topright = tile.Definition.ConUp == false && tile.Definition.ConRight == false;
            bool bottomleft = tile.Definition.ConDown == false && tile.Definition.ConLeft == false;
            bool bottomright = tile.Definition.ConDown == false && tile.Definition.ConRight == false;

            if (topleft) { tile.Pixels[0, 0].Transparency = 1f; }
            if (bottomleft) { tile.Pixels[0, 7].Transparency = 1f; }
            if (topright) { tile.Pixels[7, 0].Transparency = 1f; }
            if (bottomright) { tile.Pixels[7, 7].Transparency = 1f; }

            // Amounts above 2 cut no more than 2 does.
            if (amount <= 1) { return; }

            if (topleft) {
                tile.Pixels[1, 0].Transparency = 1f;
                tile.Pixels[0, 1].Transparency = 1f;
            }
            if (bottomleft) {
                tile.Pixels[0, 6].Transparency = 1f;
                tile.Pixels[1, 7].Transparency = 1f;
            }
            if (topright) {
                tile.Pixels[6, 0].Transparency = 1f;
                tile.Pixels[7, 1].Transparency = 1f;
            }
            if (bottomright) {
                tile.Pixels[6, 7].Transparency = 1f;
                tile.Pixels[7, 6].Transparency = 1f;
            }
        }
    }
}

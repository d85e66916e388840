/*
 * Fills every pixel of the tile with one colour, using the dark palette shade for center tiles and
 * the primary shade for all others.
 */
using System;

namespace Celeste.Mod.evmeTor.ProceduralTile.Passes {
    [ProceduralTilePassID("solid")]
    public class PPass_Solid : ProceduralTilePass {

        protected override void Apply(Random random, ProceduralTile tile) {
            Microsoft.Xna.Framework.Color color = tile.Definition.IsCenter ? Params.Colors.Dark : Params.Colors.Primary;

            for (int x = 0; x < 8; x++) {
                for (int y = 0; y < 8; y++) {
                    tile.Pixels[x, y].Color = color;
                }
            }
        }
    }
}

/*
 * Sometimes places a small plus-shaped glint of accent colours on a tile, with a lighter centre
 * and four primary arms, all forced opaque.
 */
namespace Celeste.Mod.evmeTor.ProceduralTile.Passes {
    [ProceduralTilePassID("sparkle")]
    public class Sparkle : ProceduralTilePass {
        protected override void Apply(System.Random random, ProceduralTile tile) {
            float prob = Params.GetFloat("probability", 0.6f);
            // Center tiles get 40% of the configured chance, so the default 0.6 becomes 0.24.
            if (tile.Definition.IsCenter) { prob *= 0.4f; }
            if (!Monocle.Calc.Chance(random, prob)) { return; }

            // Calc.Range excludes its upper bound, so the centre is 1 to 6 and the four arms land
            // inside the 8 by 8 grid.
            int x = Monocle.Calc.Range(random, 1, 7);
            int y = Monocle.Calc.Range(random, 1, 7);

            tile.Pixels[x, y].Color = Params.AccentColors.Lighter;
            tile.Pixels[x + 1, y].Color = Params.AccentColors.Primary;
            tile.Pixels[x, y + 1].Color = Params.AccentColors.Primary;
            tile.Pixels[x - 1, y].Color = Params.AccentColors.Primary;
            tile.Pixels[x, y - 1].Color = Params.AccentColors.Primary;
            tile.Pixels[x, y].Transparency = 0f;
            tile.Pixels[x + 1, y].Transparency = 0f;
            tile.Pixels[x, y + 1].Transparency = 0f;
            tile.Pixels[x - 1, y].Transparency = 0f;
            tile.Pixels[x, y - 1].Transparency = 0f;
        }
    }
}

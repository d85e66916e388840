/*
 * Holds one generated tile: the tile-type definition and variant it was made for, plus an 8x8
 * pixel grid that the passes fill in, indexed [x, y].
 */
namespace Celeste.Mod.evmeTor.ProceduralTile
{
    public class ProceduralTile
    {
        public readonly TileTypeDefinition Definition;
        public readonly int VariantIndex;
        public ProceduralTilePixel[,] Pixels = new ProceduralTilePixel[8, 8];

        public ProceduralTile(TileTypeDefinition def, int variantIndex)
        {
            this.Definition = def;
            this.VariantIndex = variantIndex;
        }
    }
}

/*
 * Builds a Celeste Tileset whose texture is generated when the tileset loads, driven by an XML
 * element. Create turns the element's attributes into a base pass and each child element into
 * another pass. The constructor then runs every pass over every tile type and variant, and paints
 * the results into one texture with a column per variant and a row per tile type. ReadInto later
 * hands each row's variants to the autotiler's terrain data, using fixed 3x3 masks, and reorders
 * the masked entries. Both steps walk GetTileDefs in the same order, so the texture rows and the
 * mask entries line up by index.
 */
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod;
using MonoMod.Cil;
using System;
using System.Collections.Generic;
using System.Xml;
using Celeste.Mod.evmeTor.ProceduralTile.Passes;
using static Celeste.Mod.evmeTor.ProceduralTile.ProceduralTileset;

namespace Celeste.Mod.evmeTor.ProceduralTile
{
    public class ProceduralTileset : Tileset
    {
        public const int PixelsPerTile = 8;
        /// <summary>
        /// Shared by all instances and incremented before use, so the first texture is suffixed 1
        /// and every later build gets a new name.
        /// </summary>
        private static int GeneratedTilesetsCounter = 0;

        public readonly ProceduralTilesetParams Params;

        /// <summary>
        /// The element's attributes give the base params, and the "base" attribute picks the first
        /// pass, which defaults to "solid". Each child element's name picks a further pass, and its
        /// params are built from the child element together with the base params.
        /// </summary>
        public static ProceduralTileset Create(XmlElement item)
        {
            ProceduralTilesetParams baseParams = new(item);
            List<ProceduralTilePass> passes = new();

            // Add the base pass
            string passName = baseParams.GetString("base", "solid");
            // This pass is added first, so on every tile it runs before all the child passes.
            passes.Add(ProceduralTilePass.Get(passName, baseParams));

            // Get all the other passes
            for (int i = 0; i < item.ChildNodes.Count; i++)
            {
                // Skips non-element children such as text, whitespace or comment nodes.
                if (item.ChildNodes[i] is not XmlElement passData || string.IsNullOrEmpty(passData.Name))
                {
                    continue;
                }
                ProceduralTilesetParams passParams = new(passData, baseParams);
                ProceduralTilePass pass = ProceduralTilePass.Get(passData.Name, passParams);
                // A null result is dropped, so a child element whose name yields no pass adds
                // nothing.
                if (pass is not null) passes.Add(pass);
            }

            // Create tileset
            return new ProceduralTileset(baseParams, passes);
        }

        /// <summary>
        /// The base constructor cuts the generated texture into 8x8 tiles. As a result,
        /// this[column, row] gives variant "column" of tile type "row".
        /// </summary>
        private ProceduralTileset(ProceduralTilesetParams genParams, List<ProceduralTilePass> passes)
            : base(GenerateSource(genParams, passes), PixelsPerTile, PixelsPerTile)
        {
            this.Params = genParams;
        }

        /// <summary>
        /// Starts from a tile whose pixels are all default (zero color, transparency 0). Each pass
        /// is then offered the tile in list order, and all of them draw on the same Random.
        /// </summary>
        private static ProceduralTile GenerateVariant(TileTypeDefinition tileDef, Random rand, List<ProceduralTilePass> passes, int variantIndex)
        {
            ProceduralTile pTile = new ProceduralTile(tileDef, variantIndex);
            foreach (var pass in passes)
            {
                pass.TryApply(rand, pTile);
            }
            return pTile;
        }

        internal void ReadInto(Autotiler autotiler, Autotiler.TerrainType data, XmlElement xml)
        {
            // Every mask in GetTileDefs has nine cells, so the scan area has to be 3x3 for them to
            // fit.
            data.ScanWidth = 3;
            data.ScanHeight = 3;
            TileTypeDefinition[] defs = GetTileDefs();
            for (int i = 0; i < defs.Length; i++)
            {
                TileTypeDefinition def = defs[i];
                Autotiler.Tiles tiles = GetTiles(autotiler, data, def);
                // Column j holds variant j and row i holds definition i, the same layout that
                // GenerateSource painted.
                for (int j = 0; j < Params.VariationsPerTileType; j++)
                    tiles.Textures.Add(this[j, i]);
                tiles.HasOverlays = false;
            }

            // Sorts ascending by a tiered key. If either mask has cells of 10 or more, their
            // counts decide. Otherwise, if either has 3 ('y') cells, those counts decide.
            // Otherwise the 2 ('x') cells decide. For example, "111-111-110" (zero x) sorts before
            // "x0x-111-x1x" (four x). List.Sort is not stable, so entries with equal counts may
            // change places.
            data.Masked.Sort((a, b) =>
            {
                int aPadding = 0;
                int bPadding = 0;

                int aEmpties = 0;
                int bEmpties = 0;

                int aNCrnrs = 0;
                int bNCrnrs = 0;

                for (int i = 0; i < data.ScanWidth * data.ScanHeight; i++)
                {
                    if (a.Mask[i] >= 10)
                        aPadding++;
                    if (b.Mask[i] >= 10)
                        bPadding++;

                    if (a.Mask[i] == 3)
                        aEmpties++;
                    if (b.Mask[i] == 3)
                        bEmpties++;

                    if (a.Mask[i] == 2)
                        aNCrnrs++;
                    if (b.Mask[i] == 2)
                        bNCrnrs++;
                }

                // When only one side has such cells, that side sorts later: for example a=0 and
                // b=2 returns -2, so a comes first.
                if (aPadding > 0 || bPadding > 0)
                    return aPadding - bPadding;
                if (aEmpties > 0 || bEmpties > 0)
                    return aEmpties - bEmpties;
                return aNCrnrs - bNCrnrs;
            });
        }

        /// <summary>
        /// Example: with 4 variations per type and 33 definitions, the texture is 32 by 264 pixels,
        /// which is 8448 colors.
        /// </summary>
        private static MTexture GenerateSource(ProceduralTilesetParams genParams, List<ProceduralTilePass> passes)
        {
            // Dimensions
            TileTypeDefinition[] tileDefinitions = GetTileDefs();
            int texWidth = genParams.VariationsPerTileType * PixelsPerTile;
            int texHeight = tileDefinitions.Length * PixelsPerTile;
            int texPixelCount = texWidth * texHeight;

            // Get variants
            Color[] texData = new Color[texPixelCount];
            // No seed is given, so the tiles can differ each time a tileset is built.
            Random rand = new();
            for (int tileTypeIdx = 0; tileTypeIdx < tileDefinitions.Length; tileTypeIdx++)
            {
                TileTypeDefinition def = tileDefinitions[tileTypeIdx];
                for (int tileVariantIdx = 0; tileVariantIdx < genParams.VariationsPerTileType; tileVariantIdx++)
                {
                    // Generate the tile
                    ProceduralTile tile = GenerateVariant(def, rand, passes, tileVariantIdx);

                    // Transfer to texture data
                    for (int y = 0; y < PixelsPerTile; y++)
                    {
                        for (int x = 0; x < PixelsPerTile; x++)
                        {
                            // Example: with texWidth 32, variant 2, type 1 and pixel (3, 4), the
                            // position is X=19, Y=12, which gives index 12*32+19=403.
                            int arrayLocX = x + tileVariantIdx * PixelsPerTile;
                            int arrayLocY = y + tileTypeIdx * PixelsPerTile;
                            texData[arrayLocY * texWidth + arrayLocX] = tile.Pixels[x, y].ColorWithTransparency;
                        }
                    }
                }
            }

            // Create the texture
            VirtualTexture virtTex = VirtualContent.CreateTexture($"melvaria_ProceduralTileset_{++GeneratedTilesetsCounter}", texWidth, texHeight, Color.Magenta);
            // The loops write every entry of texData, so this upload covers every texel.
            virtTex.Texture_Safe.SetData(texData);

            // Done
            return new MTexture(virtTex);
        }

        /// <summary>
        /// A new array is built on each call. The order sets the texture rows and the order of the
        /// autotiler entries, and both GenerateSource and ReadInto depend on it matching. The '-'
        /// characters are skipped when the masks are parsed.
        /// </summary>
        private static TileTypeDefinition[] GetTileDefs()
        {
            return new TileTypeDefinition[]
            {
                new("x0x-111-x1x"),
                new("x1x-111-x0x"),
                new("x1x-011-x1x"),
                new("x1x-110-x1x"),
                new("x0x-111-x0x"),
                new("x1x-010-x1x"),
                new("x0x-010-x1x"),
                new("x1x-010-x0x"),
                new("x0x-011-x0x"),
                new("x0x-110-x0x"),
                new("x0x-010-x0x"),
                new("x0x-011-x1x"),
                new("x0x-110-x1x"),
                new("x1x-011-x0x"),
                new("x1x-110-x0x"),
                new("111-111-110"),
                new("110-111-111"),
                new("111-111-011"),
                new("011-111-111"),
                new("110-111-110"),
                new("010-111-111"),
                new("011-111-011"),
                new("111-111-010"),
                new("010-111-110"),
                new("010-111-011"),
                new("011-111-010"),
                new("110-111-010"),
                new("010-111-010"),
                new("110-111-011"),
                new("011-111-110"),
                TileTypeDefinition.Padding,
                TileTypeDefinition.Center,
                new("xxx-xxx-xxx")
            };
        }

        private static Autotiler.Tiles GetTiles(Autotiler autotiler, Autotiler.TerrainType data, TileTypeDefinition def)
        {
            Autotiler.Tiles tiles;
            // The center and padding definitions add their textures to the terrain's existing
            // Center and Padded lists instead of creating a masked entry.
            if (def.IsCenter)
            {
                tiles = data.Center;
            }
            else if (def.IsPadding)
            {
                tiles = data.Padded;
            }
            else
            {
                // Each masked definition becomes a new Masked entry, sized by the scan area that
                // ReadInto set beforehand.
                Autotiler.Masked masked = new();
                masked.Mask = new byte[data.ScanWidth * data.ScanHeight];
                tiles = masked.Tiles;
                try
                {
                    int cell = 0;
                    string mask = def.Mask;
                    // '0' gives 0 and '1' gives 1, 'x' gives 2 and 'y' gives 3, in either case.
                    // Other letters go through the autotiler's byte lookup. 'z' and any non-letter
                    // take no cell. For example, "x0x-111-x1x" gives 2,0,2,1,1,1,2,1,2.
                    foreach (char c in mask)
                    {
                        switch (c)
                        {
                            default:
                                if (char.IsLetter(c))
                                {
                                    masked.Mask[cell++] = autotiler.GetByteLookup(c);
                                }
                                break;
                            case '0':
                                masked.Mask[cell++] = 0;
                                break;
                            case '1':
                                masked.Mask[cell++] = 1;
                                break;
                            case 'x':
                            case 'X':
                                masked.Mask[cell++] = 2;
                                break;
                            case 'y':
                            case 'Y':
                                masked.Mask[cell++] = 3;
                                break;
                            case 'z':
                            case 'Z':
                                break;
                        }
                    }
                }
                catch (IndexOutOfRangeException innerException)
                {
                    // More counted characters than the array holds overflow it, and the error is
                    // rethrown with the terrain ID attached.
                    throw new IndexOutOfRangeException($"Mask size in tileset with id '{data.ID}' is greater than the size specified by scanWidth and scanHeight (defaults to 3x3).", innerException);
                }
                // The entry is added only after its whole mask has been parsed.
                data.Masked.Add(masked);
            }
            return tiles;
        }
    }
}

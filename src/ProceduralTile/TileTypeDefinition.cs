/*
 * Describes which of a tile's eight neighbours must be present, must be absent, or may be either,
 * and tests this definition against another pattern. Each neighbour flag is true, false, or null
 * for either. Definitions come from a 3×3 pattern or from the padding and center keywords.
 */
using System;

namespace Celeste.Mod.evmeTor.ProceduralTile
{
    public class TileTypeDefinition
    {
        /// <summary>
        /// Options:
        /// "padding"
        /// "center"
        /// Tile pattern matching a specific adjacency pattern, where "x" accepts anything, 1 requires a tile, 0 prohibits a tile
        /// Example: "xxx-xxx-x0x" - requires no tile down, anything elsewhere.
        /// </summary>
        public readonly string Mask;

        public readonly bool? ConUpLeft;
        public readonly bool? ConUp;
        public readonly bool? ConUpRight;
        public readonly bool? ConLeft;
        public readonly bool? ConRight;
        public readonly bool? ConDownLeft;
        public readonly bool? ConDown;
        public readonly bool? ConDownRight;

        public bool IsCenter => Mask == "center";
        public bool IsPadding => Mask == "padding";

        private TileTypeDefinition(string mask, bool? upleft, bool? up, bool? upright, bool? left, bool? right, bool? downleft, bool? down, bool? downright)
        {
            Mask = mask.ToLower();
            ConUpLeft = upleft;
            ConUp = up;
            ConUpRight = upright;
            ConLeft = left;
            ConRight = right;
            ConDownLeft = downleft;
            ConDown = down;
            ConDownRight = downright;
        }

        /// <summary>
        /// Each access builds a new instance. These keyword definitions mark every neighbour
        /// present and set Mask to the keyword, which IsCenter and IsPadding compare against.
        /// </summary>
        public static TileTypeDefinition Padding => new("padding", true, true, true, true, true, true, true, true);
        public static TileTypeDefinition Center => new("center", true, true, true, true, true, true, true, true);

        public TileTypeDefinition(string mask)
        {
            // After trimming and dropping dashes, the pattern must have at least nine characters,
            // read row by row. Index 4 is the tile itself and is ignored. 'x' gives null, '1'
            // gives true and any other character gives false. A keyword such as "center" is too
            // short and indexes past its end.
            mask = mask.Trim().Replace("-", "").ToLower();
            Mask = mask;
            ConUpLeft = mask[0] == 'x' ? null : mask[0] == '1';
            ConUp = mask[1] == 'x' ? null : mask[1] == '1';
            ConUpRight = mask[2] == 'x' ? null : mask[2] == '1';
            ConLeft = mask[3] == 'x' ? null : mask[3] == '1';
            ConRight = mask[5] == 'x' ? null : mask[5] == '1';
            ConDownLeft = mask[6] == 'x' ? null : mask[6] == '1';
            ConDown = mask[7] == 'x' ? null : mask[7] == '1';
            ConDownRight = mask[8] == 'x' ? null : mask[8] == '1';
        }

        internal bool SatisfiesMask(string mask)
        {
            TileTypeDefinition definition = new(mask);
            // A null in the pattern is replaced by this tile's own flag, so that direction always
            // matches. Otherwise the flags must be equal, and a null on this tile fails any 0 or
            // 1. For example, Center against "xxx-xxx-x0x" fails on ConDown, because true ≠ false.
            return
                (definition.ConUp ?? ConUp) == ConUp
                && (definition.ConDown ?? ConDown) == ConDown
                && (definition.ConLeft ?? ConLeft) == ConLeft
                && (definition.ConRight ?? ConRight) == ConRight
                && (definition.ConUpLeft ?? ConUpLeft) == ConUpLeft
                && (definition.ConUpRight ?? ConUpRight) == ConUpRight
                && (definition.ConDownLeft ?? ConDownLeft) == ConDownLeft
                && (definition.ConDownRight ?? ConDownRight) == ConDownRight;
        }
    }
}

/*
 * Base class for one drawing step of procedural tile generation. Subclasses are registered by
 * ProceduralTilePassIDAttribute IDs, found by scanning this assembly once, and created by Get,
 * which also fills in default palettes the pass supplies when the tileset has none of its own.
 * TryApply runs the subclass's Apply only when the tile's definition satisfies the pass's mask.
 * RoundCorners offers subclasses a colour-based corner cut.
 */
using Celeste.Mod.evmeTor.ProceduralTile.Passes;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Utils;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Celeste.Mod.evmeTor.ProceduralTile {
    public abstract class ProceduralTilePass {

        public ProceduralTilesetParams Params { get; set; }
        /// <summary>
        /// Built lazily on the first Get and shared for the process lifetime; later calls skip the
        /// scan.
        /// </summary>
        static Dictionary<string, Type> cachedPassTypes = null;

        static void ScanForPassTypes(Assembly assembly = null) {
            if(cachedPassTypes != null) { return; }
            if (assembly == null) { assembly = Assembly.GetExecutingAssembly(); }

            cachedPassTypes = new Dictionary<string, Type>();

            foreach (Type item in assembly.GetTypes()) {
                ProceduralTilePassIDAttribute attrib = item.GetCustomAttribute<ProceduralTilePassIDAttribute>();
                if (attrib == null) {
                    continue;
                } else if (!item.IsAssignableTo(typeof(ProceduralTilePass))) {
                    Logger.Log(LogLevel.Error, "evmeTor", $"type has {nameof(ProceduralTilePassIDAttribute)} but is not assignable to {nameof(ProceduralTilePass)}: {item.AssemblyQualifiedName}");
                    throw new InvalidOperationException($"evmeTor: encountered a type with {nameof(ProceduralTilePassIDAttribute)} but is not assignable to {nameof(ProceduralTilePass)}: {item.AssemblyQualifiedName}");
                } else {
                    foreach (string id in attrib.IDs) {
                        // Dictionary.Add throws on a repeated ID, so two passes cannot share a
                        // name.
                        cachedPassTypes.Add(id, item);
                    }
                }
            }
        }

        public static ProceduralTilePass Get(string passID, ProceduralTilesetParams par) {
            // Lowercasing makes lookups case-insensitive for IDs registered in lowercase, such as
            // those used by the passes here.
            passID = passID.ToLower();

            ScanForPassTypes();

            if (cachedPassTypes.ContainsKey(passID)) {
                // Each call creates a new instance through the type's parameterless constructor,
                // so passes do not share state.
                ProceduralTilePass pass = Activator.CreateInstance(cachedPassTypes[passID]) as ProceduralTilePass;
                // Defaults are written into the shared params object, so they stay in effect for
                // later users of the same par and only fill palettes the tileset left unset.
                if (!par.HasOwnColor && pass.DefaultColor.HasValue) { par.Colors = new ProceduralTilesetColorPalette(pass.DefaultColor.Value); }
                if (!par.HasOwnAccent && pass.DefaultAccent.HasValue) { par.AccentColors = new ProceduralTilesetColorPalette(pass.DefaultAccent.Value); }
                pass.Params = par;
                return pass;
            } else {
                throw new InvalidOperationException($"'{passID}' is not a valid procedural tile pass. Use a valid pass name in your tilesets XML.");
            }
        }

        // Tries to apply this pass' effects to the tile, only if the tile's definition satisfies the mask
        public void TryApply(System.Random random, ProceduralTile tile) {
            string mask = DefaultMask;
            // A null or empty mask makes the pass apply to every tile.
            if (string.IsNullOrEmpty(mask) || tile.Definition.SatisfiesMask(mask)) {
                Apply(random, tile);
            }
        }

        public virtual string DefaultMask { get { return null; } }
        public virtual Color? DefaultColor { get { return null; } }
        public virtual Color? DefaultAccent { get { return null; } }

        protected abstract void Apply(System.Random random, ProceduralTile tile);

        /// <summary>
        /// Uses the same corner pattern as the round-corner pass, one pixel per corner for amount 1
        /// and three for 2 or more, but paints the colour instead of changing transparency.
        /// </summary>
        protected void RoundCorners(ProceduralTile tile, int amount, Color col, bool topleft = true, bool topright = true, bool bottomleft = true, bool bottomright = true) {
            if (amount <= 0) { return; }

            if (topleft) { tile.Pixels[0, 0].Color = col; }
            if (bottomleft) { tile.Pixels[0, 7].Color = col; }
            if (topright) { tile.Pixels[7, 0].Color = col; }
            if (bottomright) { tile.Pixels[7, 7].Color = col; }

            if (amount <= 1) { return; }

            if (topleft) {
                tile.Pixels[1, 0].Color = col;
                tile.Pixels[0, 1].Color = col;
            }
            if (bottomleft) {
                tile.Pixels[0, 6].Color = col;
                tile.Pixels[1, 7].Color = col;
            }
            if (topright) {
                tile.Pixels[6, 0].Color = col;
                tile.Pixels[7, 1].Color = col;
            }
            if (bottomright) {
                tile.Pixels[6, 7].Color = col;
                tile.Pixels[7, 6].Color = col;
            }
        }
    }
}

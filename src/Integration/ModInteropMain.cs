/*
 * Exports a pulse-effect spawner to other mods through MonoMod ModInterop under the name evmeTor,
 * and declares delegate fields that ModInterop fills from SpeedrunTool's SaveLoad exports.
 */
using Celeste.Mod.evmeTor.Entities;
using Monocle;
using MonoMod.ModInterop;
using System;
using System.Collections.Generic;

namespace Celeste.Mod.evmeTor.Integration
{
    [ModExportName("evmeTor")]
    public static class ModInteropMain
    {
        public static Entity DoPulseEffect(Player player) {
            // Spawns nothing and returns null when there is no player, the player is dead, or its
            // scene is not a Level, so callers must handle null.
            if (player == null || player.Dead || player.Scene is not Level level)
                return null;
            PulseEffect effect = new(player);
            level.Add(effect);
            return effect;
        }
    }

    [ModImportName("SpeedrunTool.SaveLoad")]
    public class SpeedrunTool {
        public static Func<Action<
            Dictionary<Type, Dictionary<string, object>>,
            Level>,
            Action<
            Dictionary<Type, Dictionary<string, object>>,
            Level>,
            Action,
            Action<Level>,
            Action<Level>,
            Action,
            object> RegisterSaveLoadAction;

        /// <summary>
        /// These fields are set only if the matching exports are found, so they may be null and
        /// should be checked before invoking.
        /// </summary>
        public static Action<Func<Type, bool>> AddReturnSameObjectProcessor;
        public static Action<Func<Type, bool>> RemoveReturnSameObjectProcessor;
    }
}

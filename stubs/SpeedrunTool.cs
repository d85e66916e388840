// Stand-in for SpeedrunTool's SpeedrunTool.SaveLoad export: it keeps the mods' "return the same object"
// predicates, and says for a type whether copying a level for a save state keeps its objects as they are.
using System;
using System.Collections.Generic;
using System.Linq;
using MonoMod.ModInterop;

namespace Celeste.Mod
{
    [ModExportName("SpeedrunTool.SaveLoad")]
    public static class SpeedrunToolSaveLoad
    {
        private static readonly List<Func<Type, bool>> returnSameObject = new();

        public static void AddReturnSameObjectProcessor(Func<Type, bool> predicate) => returnSameObject.Add(predicate);
        public static void RemoveReturnSameObjectProcessor(Func<Type, bool> predicate) => returnSameObject.Remove(predicate);

        /// <summary>True when a copy of the level returns an object of this type as the same object instead of a clone.</summary>
        public static bool ReturnsSameObject(Type type) => returnSameObject.Any(predicate => predicate(type));
    }
}

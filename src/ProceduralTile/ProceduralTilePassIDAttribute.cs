/*
 * An attribute for classes only, which keeps the string IDs given to it, in the given order, in
 * its IDs array.
 */
using System;

namespace Celeste.Mod.evmeTor.ProceduralTile
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ProceduralTilePassIDAttribute : Attribute
    {
        public readonly string[] IDs;
        public ProceduralTilePassIDAttribute(params string[] ids)
        {
            this.IDs = ids;
        }
    }
}

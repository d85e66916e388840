// Stand-in for MonoMod's generated On.* hooks: for each host method the mod hooks, its orig and hook
// delegates and an event that adds the hook to the chain the host method runs through.
using System.Collections;
using System.Xml;
using Microsoft.Xna.Framework;
using MonoMod.Utils;

namespace On.Monocle
{
    public static class EntityList
    {
        public delegate void orig_RenderExcept(global::Monocle.EntityList self, int excludeTags);
        public delegate void hook_RenderExcept(orig_RenderExcept orig, global::Monocle.EntityList self, int excludeTags);
        /// <summary>
        /// MonoMod's generated events detour the method itself. Here a hook takes effect only where
        /// the host stub runs its body through this list's Chain, as
        /// Monocle.EntityList.RenderExcept does.
        /// </summary>
        internal static readonly HookList<hook_RenderExcept, orig_RenderExcept> renderExcept = new((h, orig) => (self, tags) => h(orig, self, tags));
        public static event hook_RenderExcept RenderExcept { add => renderExcept.Add(value); remove => renderExcept.Remove(value); }
    }
}

namespace On.Celeste
{
    public static class Autotiler
    {
        /// <summary>data is the terrain type, given as object as for a private type.</summary>
        public delegate void orig_ReadInto(global::Celeste.Autotiler self, object data, global::Monocle.Tileset tileset, XmlElement xml);
        public delegate void hook_ReadInto(orig_ReadInto orig, global::Celeste.Autotiler self, object data, global::Monocle.Tileset tileset, XmlElement xml);
        internal static readonly HookList<hook_ReadInto, orig_ReadInto> readInto = new((h, orig) => (self, data, tileset, xml) => h(orig, self, data, tileset, xml));
        public static event hook_ReadInto ReadInto { add => readInto.Add(value); remove => readInto.Remove(value); }
    }

    public static class GameplayBuffers
    {
        public delegate void orig_Create();
        public delegate void hook_Create(orig_Create orig);
        internal static readonly HookList<hook_Create, orig_Create> create = new((h, orig) => () => h(orig));
        public static event hook_Create Create { add => create.Add(value); remove => create.Remove(value); }

        public delegate void orig_Unload();
        public delegate void hook_Unload(orig_Unload orig);
        internal static readonly HookList<hook_Unload, orig_Unload> unload = new((h, orig) => () => h(orig));
        public static event hook_Unload Unload { add => unload.Add(value); remove => unload.Remove(value); }
    }

    public static class Level
    {
        public delegate IEnumerator orig_TransitionRoutine(global::Celeste.Level self, global::Celeste.LevelData next, Vector2 direction);
        public delegate IEnumerator hook_TransitionRoutine(orig_TransitionRoutine orig, global::Celeste.Level self, global::Celeste.LevelData next, Vector2 direction);
        internal static readonly HookList<hook_TransitionRoutine, orig_TransitionRoutine> transitionRoutine = new((h, orig) => (self, next, direction) => h(orig, self, next, direction));
        public static event hook_TransitionRoutine TransitionRoutine { add => transitionRoutine.Add(value); remove => transitionRoutine.Remove(value); }
    }

    public static class Actor
    {
        public delegate bool orig_MoveH(global::Celeste.Actor self, float moveH, global::Monocle.Collision onCollide, global::Celeste.Solid pusher);
        public delegate bool hook_MoveH(orig_MoveH orig, global::Celeste.Actor self, float moveH, global::Monocle.Collision onCollide, global::Celeste.Solid pusher);
        internal static readonly HookList<hook_MoveH, orig_MoveH> moveH = new((h, orig) => (self, move, onCollide, pusher) => h(orig, self, move, onCollide, pusher));
        public static event hook_MoveH MoveH { add => moveH.Add(value); remove => moveH.Remove(value); }

        public delegate bool orig_MoveV(global::Celeste.Actor self, float moveV, global::Monocle.Collision onCollide, global::Celeste.Solid pusher);
        public delegate bool hook_MoveV(orig_MoveV orig, global::Celeste.Actor self, float moveV, global::Monocle.Collision onCollide, global::Celeste.Solid pusher);
        internal static readonly HookList<hook_MoveV, orig_MoveV> moveV = new((h, orig) => (self, move, onCollide, pusher) => h(orig, self, move, onCollide, pusher));
        public static event hook_MoveV MoveV { add => moveV.Add(value); remove => moveV.Remove(value); }
    }
}

/*
 * The mod's Everest module. Load installs every hook and Unload removes the same set. The
 * Autotiler constructor is patched so that XML tilesets with a Procedural child become
 * ProceduralTilesets, and a ReadInto hook routes those to their own reader. Player movement deltas
 * go to VelocityTrail backdrops, and room transitions and spawns go to ColorFieldBackdrop. Entity
 * rendering can be narrowed by the InvisibleEverything setting. The rainbow trail is added at
 * level load when its setting is on, and a predicate is registered with SpeedrunTool through
 * ModInterop.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Xml;

using Microsoft.Xna.Framework;
using Monocle;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.ModInterop;

using Celeste.Mod.Entities;

using Celeste.Mod.evmeTor.ProceduralTile;
using Celeste.Mod.evmeTor.Integration;
using Celeste.Mod.evmeTor.EfficientRendering;
using Celeste.Mod.evmeTor.Backdrops;

using CelesteGameplayBuffers = Celeste.GameplayBuffers;


namespace Celeste.Mod.evmeTor
{
    public class evmeTorModule : EverestModule
    {
        /// <summary>
        /// Set by the constructor, so the static Settings and Session accessors work only after
        /// Everest has created the module.
        /// </summary>
        public static evmeTorModule Instance { get; private set; }

        public override Type SettingsType => typeof(evmeTorModuleSettings);
        public static evmeTorModuleSettings Settings => (evmeTorModuleSettings) Instance._Settings;

        public override Type SessionType => typeof(evmeTorModuleSession);
        public static evmeTorModuleSession Session => (evmeTorModuleSession) Instance._Session;

       private ILHook hook_Autotiler_ctor;

        public evmeTorModule()
        {
            Instance = this;
        }

        public override void Load()
        {
            // Targets the Autotiler constructor that takes a single string.
            ConstructorInfo ctor_Autotiler = typeof(Autotiler).GetConstructor(new Type[] { typeof(string) });
            hook_Autotiler_ctor = new(ctor_Autotiler, IL_AutoTiler_ctor);
            On.Celeste.Autotiler.ReadInto += Autotiler_ReadInto;

            // Efficient rendering
            On.Celeste.GameplayBuffers.Create += RenderTargets.OnGameplayBuffersCreate;
            On.Celeste.GameplayBuffers.Unload += RenderTargets.OnGameplayBuffersUnload;

            On.Celeste.Level.TransitionRoutine += OnLevelTransitionRoutine;
            On.Celeste.Actor.MoveH += OnActorMoveH;
            On.Celeste.Actor.MoveV += OnActorMoveV;
            On.Monocle.EntityList.RenderExcept += OnEntityListRenderExcept;
            Everest.Events.Player.OnSpawn += OnPlayerSpawn;
            Everest.Events.LevelLoader.OnLoadingThread += OnLevelLoadingThread;

            typeof(ModInteropMain).ModInterop();
            typeof(SpeedrunTool).ModInterop();
            // The null-conditional call does nothing when the delegate field is null, for example
            // when no export was bound.
            SpeedrunTool.AddReturnSameObjectProcessor?.Invoke(SpeedrunToolReturnSameObjectPredicate);
        }

        public override void Unload()
        {
            hook_Autotiler_ctor.Dispose();
            hook_Autotiler_ctor = null;
            On.Celeste.Autotiler.ReadInto -= Autotiler_ReadInto;

            // Efficient rendering
            On.Celeste.GameplayBuffers.Create -= RenderTargets.OnGameplayBuffersCreate;
            On.Celeste.GameplayBuffers.Unload -= RenderTargets.OnGameplayBuffersUnload;

            On.Celeste.Level.TransitionRoutine -= OnLevelTransitionRoutine;
            On.Celeste.Actor.MoveH -= OnActorMoveH;
            On.Celeste.Actor.MoveV -= OnActorMoveV;
            On.Monocle.EntityList.RenderExcept -= OnEntityListRenderExcept;
            Everest.Events.Player.OnSpawn -= OnPlayerSpawn;
            Everest.Events.LevelLoader.OnLoadingThread -= OnLevelLoadingThread;

            SpeedrunTool.RemoveReturnSameObjectProcessor?.Invoke(SpeedrunToolReturnSameObjectPredicate);
        }


        /// <summary>
        /// When the setting is on, orig is not called. Instead the list is walked directly,
        /// applying the same visible and excluded-tag checks, and only entities that ShowEntity
        /// accepts are drawn.
        /// </summary>
        private void OnEntityListRenderExcept(On.Monocle.EntityList.orig_RenderExcept orig, Monocle.EntityList self, int matchTags)
        {
            if (Settings.InvisibleEverything)
            {
                foreach (Monocle.Entity entity in self.entities)
                {
                    if (entity.Visible && !entity.TagCheck(matchTags))
                    {
                        if (ShowEntity(entity))
                        {
                            entity.Render();
                        }
                    }
                }
            }
            else
            {
                orig(self, matchTags);
            }
        }

        /// <summary>
        /// Only the player, its dead body and SolidTiles remain visible.
        /// </summary>
        private bool ShowEntity(Monocle.Entity e)
        {
            return e is Player || // We want the player still
                   e is PlayerDeadBody || // The dead body
                   e is SolidTiles || // The solids
                   false;
        }


        /// <summary>
        /// Marks ColorFieldBackdrop and any subclass for SpeedrunTool's return-same-object
        /// processing.
        /// </summary>
        private static bool SpeedrunToolReturnSameObjectPredicate(Type type)
        {
            return type.IsAssignableTo(typeof(ColorFieldBackdrop));
        }


        /// <summary>
        /// For a living player in a Level, records the position before and after the original move
        /// and sends the actual delta to each VelocityTrail. The delta can be smaller than the
        /// request when a collision stops the move.
        /// </summary>
        private bool OnActorMoveV(On.Celeste.Actor.orig_MoveV orig, Actor self, float moveV, Collision onCollide, Solid pusher)
        {
            if (self is Player player && !player.Dead && player.Scene is Level level)
            {
                Vector2 orgPos = player.Position;
                bool result = orig(self, moveV, onCollide, pusher);
                Vector2 newPos = player.Position;
                foreach (var t in level.Background.GetEach<VelocityTrail>())
                {
                    t.PlayerMoved(player, newPos - orgPos);
                }
                return result;
            }
            return orig(self, moveV, onCollide, pusher);
        }

        /// <summary>
        /// The horizontal version of OnActorMoveV, with the same delta reporting.
        /// </summary>
        private bool OnActorMoveH(On.Celeste.Actor.orig_MoveH orig, Actor self, float moveH, Collision onCollide, Solid pusher)
        {
            if (self is Player player && !player.Dead && player.Scene is Level level)
            {
                Vector2 orgPos = player.Position;
                bool result = orig(self, moveH, onCollide, pusher);
                Vector2 newPos = player.Position;
                foreach (var t in level.Background.GetEach<VelocityTrail>())
                {
                    t.PlayerMoved(player, newPos - orgPos);
                }
                return result;
            }
            return orig(self, moveH, onCollide, pusher);
        }

        private IEnumerator OnLevelTransitionRoutine(On.Celeste.Level.orig_TransitionRoutine orig, Level self, LevelData next, Vector2 direction)
        {
            // SwapImmediately runs the original transition coroutine in place, so the loop below
            // runs only after the transition has finished.
            yield return new SwapImmediately(orig(self, next, direction));
            foreach (ColorFieldBackdrop colorField in self.Background.GetEach<ColorFieldBackdrop>())
            {
                colorField.OnTransitionEnd(self, next, direction);
            }
        }

        private void OnLevelLoadingThread(Level level)
        {
            // The setting-owned trail is added to each level as it loads.
            if (Settings.RainbowTrailEverywhere)
            {
                Settings.SetTrail(level, true);
            }
        }

        private void OnPlayerSpawn(Player player)
        {
            // SceneAs returns null when the scene is not a Level, and the pattern then returns
            // early.
            if (player.SceneAs<Level>() is not Level level) return;
            foreach (ColorFieldBackdrop bg in level.Background.GetEach<ColorFieldBackdrop>())
            {
                bg.OnPlayerSpawn(player);
            }
        }

        // AUTOTILER CLASS MODS here
        void IL_AutoTiler_ctor(ILContext il)
        {
            ILCursor cursor = new(il);
            // Finds ldstr "path" right after ldloc.2, where the constructor loads the current
            // XmlElement. The inserted call consumes that element and returns it with its
            // attributes possibly changed. A failed match skips the patch without error.
            if (cursor.TryGotoNext(MoveType.Before, i => i.MatchLdstr("path") && i.Previous.MatchLdloc(2)))
            {
                cursor.EmitDelegate(CheckForTilesetPath);
            }
            if (cursor.TryGotoNext(MoveType.After, i => i.MatchNewobj<Tileset>()))
            {
                // After the Tileset is constructed, the stack holds it. Pushing local 2 supplies
                // the XmlElement, so GetCorrectTileset can return a replacement in its place.
                cursor.Emit(OpCodes.Ldloc_2);
                cursor.EmitDelegate(GetCorrectTileset);
            }
        }


        /// <summary>
        /// Elements carrying a "procedural" attribute get their path set to "alternateTemplate"
        /// before the constructor reads the path attribute.
        /// </summary>
        static XmlElement CheckForTilesetPath(XmlElement item)
        {
            if (Calc.HasAttr(item, "procedural"))
            {
                Calc.SetAttr(item, "path", "alternateTemplate");
            }
            return item;
        }

        static Tileset GetCorrectTileset(Tileset set, XmlElement item)
        {
            // Returns the original set unless the tileset element has a Procedural child. The
            // first element named exactly "Procedural" is used, with case-sensitive matching.
            if (!Calc.HasChild(item, "Procedural")) return set;
            for (int i = 0; i < item.ChildNodes.Count; i++)
            {
                if (item.ChildNodes[i] is XmlElement procData)
                {
                    if (procData.Name == "Procedural")
                    {
                        return ProceduralTileset.Create(procData);
                    }
                }
            }
            return set;
        }

        void Autotiler_ReadInto(On.Celeste.Autotiler.orig_ReadInto orig, Autotiler self, object data, Tileset tileset, XmlElement xml)
        {
            // Procedural tilesets are handled entirely by their own ReadInto, and orig is skipped
            // for them.
            if (tileset is ProceduralTileset pTileset)
            {
                pTileset.ReadInto(self, data as Autotiler.TerrainType, xml);
                return;
            }
            orig(self, data, tileset, xml);
        }
    }
}

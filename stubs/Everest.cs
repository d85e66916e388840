// Stand-in for Everest, the mod loader (Celeste.Mod): module registration, the events the mod listens to,
// the [CustomEntity] and [CustomBackdrop] ids and the logger. Only the members the mod and the example use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Celeste.Mod
{
    public abstract class EverestModule
    {
        public virtual Type SettingsType => null;
        public virtual Type SessionType => null;
        public EverestModuleSettings _Settings { get; set; }
        public EverestModuleSession _Session { get; set; }
        public abstract void Load();
        public abstract void Unload();
    }

    public class EverestModuleSettings { }
    public class EverestModuleSession { }

    public enum LogLevel { Verbose, Debug, Info, Warn, Error }

    public static class Logger
    {
        public static void Log(LogLevel level, string tag, string message) => Console.WriteLine($"({level}) [{tag}] {message}");
    }

    public static class Everest
    {
        public static readonly List<EverestModule> Modules = new();

        /// <summary>
        /// Makes the module's settings and session, adds the textures of the folder its assembly lies in, and
        /// loads it.
        /// </summary>
        public static void Register(EverestModule module)
        {
            if (module.SettingsType != null) module._Settings = (EverestModuleSettings)Activator.CreateInstance(module.SettingsType);
            if (module.SessionType != null) module._Session = (EverestModuleSession)Activator.CreateInstance(module.SessionType);
            Modules.Add(module);
            GFX.Game.AddModContent(Path.GetDirectoryName(module.GetType().Assembly.Location));
            module.Load();
        }

        public static void Unregister(EverestModule module)
        {
            module.Unload();
            Modules.Remove(module);
        }

        public static class Events
        {
            public static class Player
            {
                public static event Action<global::Celeste.Player> OnSpawn;
                internal static void Spawn(global::Celeste.Player player) => OnSpawn?.Invoke(player);
            }

            public static class LevelLoader
            {
                public static event Action<Level> OnLoadingThread;
                internal static void LoadingThread(Level level) => OnLoadingThread?.Invoke(level);
            }
        }
    }
}

namespace Celeste.Mod.Entities
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEntityAttribute : Attribute
    {
        public readonly string[] IDs;
        public CustomEntityAttribute(params string[] ids) { IDs = ids; }
    }
}

namespace Celeste.Mod.Backdrops
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomBackdropAttribute : Attribute
    {
        public readonly string[] IDs;
        public CustomBackdropAttribute(params string[] ids) { IDs = ids; }
    }
}

namespace Celeste.Mod.Helpers
{
    public static class CustomTypes
    {
        /// <summary>The types of the registered modules' assemblies that carry the attribute, by each of its ids.</summary>
        public static Dictionary<string, Type> Find<TAttribute>(Func<TAttribute, string[]> ids) where TAttribute : Attribute
        {
            Dictionary<string, Type> found = new();
            foreach (Type type in Everest.Modules.Select(m => m.GetType().Assembly).Distinct().SelectMany(a => a.GetTypes()))
                if (type.GetCustomAttribute<TAttribute>() is { } attribute)
                    foreach (string id in ids(attribute)) found[id] = type;
            return found;
        }
    }
}

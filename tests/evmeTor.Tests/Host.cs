using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.evmeTor;
using Celeste.Mod.evmeTor.Backdrops;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace evmeTor.Tests
{
    /// <summary>
    /// Plays Everest's part for the tests: one engine for the run, the module registered once, maps and tileset
    /// files written from text.
    /// </summary>
    public static class Host
    {
        public static readonly evmeTorModule Module;

        static Host()
        {
            new Engine();
            Module = new evmeTorModule();
        }

        public static evmeTorModuleSettings Settings => evmeTorModule.Settings;

        /// <summary>Loads the module with new settings; the first time, registers it as Everest does.</summary>
        public static void Load()
        {
            Engine.Scene = null;
            if (Everest.Modules.Contains(Module))
            {
                Module._Settings = new evmeTorModuleSettings();
                Module.Load();
            }
            else Everest.Register(Module);
        }

        public static string WriteFile(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        public static string Trail(string attributes) => $"<evmeTor_x002F_VelocityTrail {attributes}/>";

        /// <summary>Room a (0..1600, spawn at 40,100) beside room b (1600..1920), with the given stylegrounds and triggers in a.</summary>
        public static Level LoadMap(string backgrounds, string triggers = "")
        {
            string map = WriteFile($@"<Map>
  <levels>
    <level name=""a"" x=""0"" y=""0"" width=""1600"" height=""180""><entities><player x=""40"" y=""100""/></entities><triggers>{triggers}</triggers></level>
    <level name=""b"" x=""1600"" y=""0"" width=""320"" height=""180""><entities/></level>
  </levels>
  <Style><Backgrounds>{backgrounds}</Backgrounds></Style>
</Map>");
            Level level = LevelLoader.Load(map);
            File.Delete(map);
            return level;
        }

        public static Player PlayerOf(Level level) => level.Entities.OfType<Player>().First();
        public static VelocityTrail[] Trails(Level level) => level.Background.GetEach<VelocityTrail>().ToArray();

        public static void Step(Level level, int frames = 1)
        {
            for (int i = 0; i < frames; i++) level.Update();
        }

        /// <summary>The trail's node under a point in pixels.</summary>
        public static SimulationNode Node(VelocityTrail trail, Vector2 at)
        {
            object map = typeof(ColorFieldBackdrop<SimulationNode>).GetProperty("nodes", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(trail);
            return (SimulationNode)map.GetType().GetProperty("Item").GetValue(map, new object[] { (int)Math.Floor(at.X / 4), (int)Math.Floor(at.Y / 4) });
        }
    }

    /// <summary>Each test runs with the module loaded, and unloads it at its end.</summary>
    public abstract class ModTest : IDisposable
    {
        protected ModTest() => Host.Load();

        public void Dispose()
        {
            Host.Module.Unload();
            GameplayBuffers.Unload();
        }
    }
}

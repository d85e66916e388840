// The example plays the host's part, as Everest and Celeste would: it starts the engine, loads SpeedrunTool's
// export, registers the mod, reads a tileset file, plays a map and unloads the mod, printing what the host sees.
// Usage: dotnet run --project example -- [tileset.xml] [map.xml]
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.evmeTor;
using Celeste.Mod.evmeTor.Backdrops;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.ModInterop;

string tilesPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "Tiles.xml");
string mapPath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "map.xml");

new Engine();
typeof(SpeedrunToolSaveLoad).ModInterop();
evmeTorModule module = new();
Everest.Register(module);
GraphicsDevice device = Engine.Graphics.GraphicsDevice;

// The tilesets, as the host's autotiler reads them.
Dictionary<char, Tileset> tilesets = new();
On.Celeste.Autotiler.ReadInto += (orig, self, data, tileset, xml) =>
{
    tilesets[xml.AttrChar("id")] = tileset;
    orig(self, data, tileset, xml);
};
foreach ((char id, Autotiler.TerrainType terrain) in new Autotiler(tilesPath).Lookup)
{
    Tileset tileset = tilesets[id];
    Console.WriteLine($"tileset {id}: {(tileset is Celeste.Mod.evmeTor.ProceduralTile.ProceduralTileset ? "procedural" : "plain")}, "
        + $"{terrain.Masked.Count} masks, texture {tileset.Texture.Width}x{tileset.Texture.Height}");
}

// The map, played.
Level level = LevelLoader.Load(mapPath);
Player player = level.Entities.OfType<Player>().First();
Show("loaded");

player.Speed = new Vector2(300, 0);
string room = level.LevelData.Name;
for (int frame = 0; frame < 600 && level.LevelData.Name == room; frame++)
    level.Update();
Step(5);
Show($"ran right into room {level.LevelData.Name}; trigger {(level.Entities.OfType<Trigger>().Any() ? "still there" : "used up")}");

evmeTorModule.Settings.RainbowTrailEverywhere = true;
Step(5);
Show("RainbowTrailEverywhere on");

typeof(OtherMod).ModInterop();
Entity pulse = OtherMod.DoPulseEffect(player);
Step(12);
Show($"DoPulseEffect gave {pulse?.GetType().Name ?? "null"}");

evmeTorModule.Settings.InvisibleEverything = true;
Show("InvisibleEverything on");

Everest.Unregister(module);
Console.WriteLine("unloaded");

void Step(int frames)
{
    for (int i = 0; i < frames; i++) level.Update();
}

// Renders the level, then prints each trail with its parameters and the lit nodes it draws, what was drawn, and the pulse.
void Show(string step)
{
    level.Render();
    List<SpriteDraw> drawn = device.BackBuffer.ToList();
    Console.WriteLine($"== {step} (player at {player.Position}, room {level.LevelData.Name})");
    foreach (VelocityTrail trail in level.Background.GetEach<VelocityTrail>())
    {
        int litBefore = device.DrawStats().LitVertices;
        trail.Render(level);
        string parameters = string.Join(", ", typeof(VelocityTrail).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
            .Select(f => $"{f.Name}={(f.GetValue(trail) is Array a ? string.Join(" ", a.Cast<object>()) : f.GetValue(trail))}"));
        Console.WriteLine($"  trail [{string.Join(",", trail.Tags)}] {parameters}");
        Console.WriteLine($"    lit nodes drawn: {device.DrawStats().LitVertices - litBefore}");
    }
    Console.WriteLine($"  drawn: {string.Join(", ", drawn.Select(d => d.Texture.Name))}");
    foreach (SpriteDraw shown in drawn.Where(d => d.Texture is RenderTarget2D))
        Console.WriteLine($"  pulse: {((RenderTarget2D)shown.Texture).Drawn.Count} sprites snapshotted, scale {shown.Scale.X:0.00}, alpha {shown.Color.A}");
    Console.WriteLine($"  FNA3D: {device.DrawStats()}");
}

/// <summary>Another mod, importing the pulse.</summary>
[ModImportName("evmeTor")]
static class OtherMod
{
    public static Func<Player, Entity> DoPulseEffect;
}

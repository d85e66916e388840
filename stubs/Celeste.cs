// Stand-in for Celeste itself: the autotiler, the gameplay buffers, maps read from XML into levels with their
// rooms, stylegrounds, player and triggers. Plain game logic only, enough for the mod's code to run; only the
// members the mod, its tests and the example use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using Celeste.Mod;
using Celeste.Mod.Backdrops;
using Celeste.Mod.Entities;
using Celeste.Mod.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste
{
    public static class GFX
    {
        public static readonly Atlas Game = new();
        public static readonly Effect FxPrimitive = new();
    }

    public static class GameplayBuffers
    {
        public static VirtualRenderTarget Gameplay;

        public static void Create() => On.Celeste.GameplayBuffers.create.Chain(orig_Create)();
        /// <summary>
        /// Celeste creates many gameplay buffers here besides Gameplay; this stub creates only the
        /// 320 by 180 Gameplay target.
        /// </summary>
        private static void orig_Create() => Gameplay = Create(320, 180);

        public static VirtualRenderTarget Create(int width, int height) => VirtualContent.CreateRenderTarget("gameplay", width, height);

        public static void Unload() => On.Celeste.GameplayBuffers.unload.Chain(orig_Unload)();
        private static void orig_Unload()
        {
            Gameplay?.Dispose();
            Gameplay = null;
        }
    }

    public class Autotiler
    {
        public class Tiles
        {
            public readonly List<MTexture> Textures = new();
            public bool HasOverlays;
        }

        public class Masked
        {
            public byte[] Mask;
            public Tiles Tiles = new();
        }

        public class TerrainType
        {
            public readonly char ID;
            public int ScanWidth = 3;
            public int ScanHeight = 3;
            public readonly List<Masked> Masked = new();
            public readonly Tiles Center = new();
            public readonly Tiles Padded = new();
            public TerrainType(char id) { ID = id; }
        }

        public readonly Dictionary<char, TerrainType> Lookup = new();

        /// <summary>
        /// Reads every Tileset of a tileset XML. Hooks rewrite this body: the element stays in local 2, and the
        /// path is read as ldloc.2; ldstr "path".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Autotiler(string filename)
        {
            XmlDocument document = new();
            document.Load(filename);
            foreach (XmlElement item in document.GetElementsByTagName("Tileset"))
            {
                // The copy and ignores attributes of a Tileset element are not read in this stub,
                // while Celeste's autotiler applies them.
                Tileset tileset = new Tileset(GFX.Game["tilesets/" + item.Attr("path")], 8, 8);
                TerrainType data = new TerrainType(item.AttrChar("id"));
                ReadInto(data, tileset, item);
                Lookup[data.ID] = data;
            }
        }

        private void ReadInto(TerrainType data, Tileset tileset, XmlElement xml)
            => On.Celeste.Autotiler.readInto.Chain((self, d, t, x) => self.orig_ReadInto((TerrainType)d, t, x))(this, data, tileset, xml);

        /// <summary>Each set child: a mask ("center", "padding" or cells of 0, 1, x and tileset letters) and its tiles as "x,y;x,y".</summary>
        private void orig_ReadInto(TerrainType data, Tileset tileset, XmlElement xml)
        {
            foreach (XmlElement set in xml.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "set"))
            {
                string mask = set.Attr("mask");
                Tiles tiles;
                if (mask == "center") tiles = data.Center;
                else if (mask == "padding") tiles = data.Padded;
                else
                {
                    Masked masked = new() { Mask = new byte[data.ScanWidth * data.ScanHeight] };
                    int cell = 0;
                    foreach (char c in mask.Where(char.IsLetterOrDigit))
                        masked.Mask[cell++] = c switch { '0' => 0, '1' => 1, 'x' or 'X' => 2, _ => GetByteLookup(c) };
                    data.Masked.Add(masked);
                    tiles = masked.Tiles;
                }
                foreach (string tile in set.Attr("tiles").Split(';'))
                {
                    string[] xy = tile.Split(',');
                    tiles.Textures.Add(tileset[int.Parse(xy[0]), int.Parse(xy[1])]);
                }
            }
        }

        /// <summary>A tileset letter in a mask stands for that tileset, 10 and up.</summary>
        public byte GetByteLookup(char c) => (byte)(10 + char.ToLowerInvariant(c) - 'a');
    }

    /// <summary>A map's element tree. Celeste reads it from binary; the stand-in reads it from XML.</summary>
    public static class BinaryPacker
    {
        public class Element
        {
            public string Name;
            public Dictionary<string, object> Attributes = new();
            public List<Element> Children = new();

            public bool HasAttr(string name) => Attributes.ContainsKey(name);
            public string Attr(string name, string defaultValue = "")
                => Attributes.TryGetValue(name, out object value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : defaultValue;
            public float AttrFloat(string name, float defaultValue = 0f)
                => HasAttr(name) ? float.Parse(Attr(name), CultureInfo.InvariantCulture) : defaultValue;
            public int AttrInt(string name, int defaultValue = 0) => (int)AttrFloat(name, defaultValue);
            public bool AttrBool(string name, bool defaultValue = false) => HasAttr(name) ? bool.Parse(Attr(name)) : defaultValue;
        }

        /// <summary>
        /// One XML element a node, its attributes as attributes. Names that XML can't hold are escaped as XML
        /// escapes them: evmeTor/VelocityTrail is written evmeTor_x002F_VelocityTrail.
        /// </summary>
        public static Element FromXml(string filename)
        {
            XmlDocument document = new();
            document.Load(filename);
            return Read(document.DocumentElement);
        }

        private static Element Read(XmlElement xml) => new()
        {
            Name = XmlConvert.DecodeName(xml.Name),
            Attributes = xml.Attributes.Cast<XmlAttribute>().ToDictionary(a => a.Name, a => (object)a.Value),
            Children = xml.ChildNodes.OfType<XmlElement>().Select(Read).ToList()
        };
    }

    public class EntityData
    {
        private readonly BinaryPacker.Element element;
        public string Name => element.Name;
        public Vector2 Position => new(element.AttrFloat("x"), element.AttrFloat("y"));
        public int Width => element.AttrInt("width");
        public int Height => element.AttrInt("height");

        public EntityData(BinaryPacker.Element element) { this.element = element; }

        public string Attr(string key, string defaultValue = "") => element.Attr(key, defaultValue);
        public float Float(string key, float defaultValue = 0f) => element.AttrFloat(key, defaultValue);
        public bool Bool(string key, bool defaultValue = false) => element.AttrBool(key, defaultValue);
    }

    /// <summary>A room: its bounds in pixels, its entities and triggers, and its spawn points.</summary>
    public class LevelData
    {
        public readonly string Name;
        public readonly Rectangle Bounds;
        public readonly List<EntityData> Entities = new();
        public readonly List<EntityData> Triggers = new();
        public readonly List<Vector2> Spawns = new();

        public LevelData(BinaryPacker.Element data)
        {
            Name = data.Attr("name");
            Bounds = new Rectangle(data.AttrInt("x"), data.AttrInt("y"), data.AttrInt("width"), data.AttrInt("height"));
            foreach (BinaryPacker.Element list in data.Children)
                foreach (BinaryPacker.Element e in list.Children)
                {
                    if (list.Name == "triggers") Triggers.Add(new EntityData(e));
                    else if (e.Name == "player") Spawns.Add(new Vector2(Bounds.X + e.AttrFloat("x"), Bounds.Y + e.AttrFloat("y")));
                    else Entities.Add(new EntityData(e));
                }
        }
    }

    public class MapData
    {
        public readonly List<LevelData> Levels = new();
        /// <summary>The stylegrounds behind the gameplay.</summary>
        public readonly List<BinaryPacker.Element> Backgrounds = new();

        public MapData(string filename)
        {
            BinaryPacker.Element map = BinaryPacker.FromXml(filename);
            foreach (BinaryPacker.Element child in map.Children)
            {
                if (child.Name == "levels") Levels.AddRange(child.Children.Select(room => new LevelData(room)));
                if (child.Name == "Style") Backgrounds.AddRange(child.Children.Where(c => c.Name == "Backgrounds").SelectMany(c => c.Children));
            }
        }
    }

    public static class LevelLoader
    {
        /// <summary>
        /// Loads a map: creates the gameplay buffers, builds the stylegrounds the registered mods name, raises
        /// OnLoadingThread, enters the first room with a spawn and makes the level the engine's scene.
        /// </summary>
        public static Level Load(string mapFile)
        {
            // The map is loaded synchronously on the calling thread, unlike Celeste, whose loader
            // is its own scene that loads on a separate thread and raises OnLoadingThread there.
            Level level = new(new MapData(mapFile));
            GameplayBuffers.Create();
            Dictionary<string, Type> backdrops = CustomTypes.Find<CustomBackdropAttribute>(a => a.IDs);
            foreach (BinaryPacker.Element element in level.Map.Backgrounds)
            {
                if (!backdrops.TryGetValue(element.Name, out Type type)) continue;
                Backdrop backdrop = (Backdrop)Activator.CreateInstance(type, element);
                backdrop.Tags = new HashSet<string>(element.Attr("tag").Split(',', StringSplitOptions.RemoveEmptyEntries));
                level.Background.Backdrops.Add(backdrop);
            }
            Everest.Events.LevelLoader.LoadingThread(level);
            level.LoadRoom(level.Map.Levels.First(room => room.Spawns.Count > 0));
            Engine.Scene = level;
            return level;
        }
    }

    public static class Tags
    {
        public const int HUD = 1;
    }

    public class Level : Scene
    {
        public readonly MapData Map;
        public LevelData LevelData { get; private set; }
        public Rectangle Bounds => LevelData.Bounds;
        public readonly Camera Camera = new();
        public readonly BackdropRenderer Background = new();

        public Level(MapData map) { Map = map; }

        internal void LoadRoom(LevelData room)
        {
            LevelData = room;
            AddEntities(room);
            Add(new SolidTiles());
            Add(new Player(room.Spawns[0]));
            Entities.UpdateLists();
        }

        private void AddEntities(LevelData room)
        {
            Dictionary<string, Type> types = CustomTypes.Find<CustomEntityAttribute>(a => a.IDs);
            foreach (EntityData data in room.Entities.Concat(room.Triggers))
                if (types.TryGetValue(data.Name, out Type type))
                    Add((Entity)Activator.CreateInstance(type, data, new Vector2(room.Bounds.X, room.Bounds.Y)));
        }

        /// <summary>Updates the entities and the backdrops, runs a transition when the player leaves into another room, and follows the player with the camera.</summary>
        public override void Update()
        {
            base.Update();
            Background.Update(this);
            if (Entities.OfType<Player>().FirstOrDefault() is not Player player) return;
            int x = (int)player.Center.X, y = (int)player.Center.Y;
            if (!Bounds.Contains(x, y) && Map.Levels.FirstOrDefault(room => room.Bounds.Contains(x, y)) is LevelData next)
            {
                Vector2 direction = x >= Bounds.Right ? new(1, 0) : x < Bounds.Left ? new(-1, 0) : y >= Bounds.Bottom ? new(0, 1) : new(0, -1);
                // The transition runs to its end within this one update, while Celeste spreads a
                // room transition over many frames and moves the camera along.
                SwapImmediately.RunToEnd(TransitionRoutine(next, direction));
            }
            Camera.Position = new Vector2(
                Calc.Clamp(player.Center.X - 160f, Bounds.Left, Bounds.Right - 320f),
                Calc.Clamp(player.Center.Y - 90f, Bounds.Top, Bounds.Bottom - 180f));
        }

        public IEnumerator TransitionRoutine(LevelData next, Vector2 direction)
            => On.Celeste.Level.transitionRoutine.Chain((self, n, d) => self.orig_TransitionRoutine(n, d))(this, next, direction);

        private IEnumerator orig_TransitionRoutine(LevelData next, Vector2 direction)
        {
            // Entities of the room being left are not removed in this stub, so they stay in the
            // scene; Celeste unloads the old room during the transition.
            LevelData = next;
            AddEntities(next);
            Entities.UpdateLists();
            yield break;
        }

        /// <summary>Runs the BeforeRenderHooks, then draws the backdrops and the entities but the HUD to the back buffer.</summary>
        public void Render()
        {
            foreach (BeforeRenderHook hook in Entities.SelectMany(e => e.Components).OfType<BeforeRenderHook>().ToArray())
                hook.Callback();
            GraphicsDevice device = Engine.Graphics.GraphicsDevice;
            // Everything is drawn straight to the back buffer, while Celeste renders gameplay into
            // GameplayBuffers.Gameplay first and scales that up to the screen.
            device.SetRenderTarget(null);
            device.Clear(Color.Transparent);
            Background.Render(this);
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null, Camera.Matrix);
            Entities.RenderExcept(Tags.HUD);
            Draw.SpriteBatch.End();
        }
    }

    public abstract class Backdrop
    {
        public HashSet<string> Tags = new();
        public bool Visible = true;
        public virtual void Update(Scene scene) { }
        public virtual void Render(Scene scene) { }
    }

    public class BackdropRenderer
    {
        public readonly List<Backdrop> Backdrops = new();
        public IEnumerable<T> GetEach<T>() where T : class => Backdrops.OfType<T>();

        public void Update(Scene scene)
        {
            foreach (Backdrop backdrop in Backdrops.ToArray()) backdrop.Update(scene);
        }

        public void Render(Scene scene)
        {
            foreach (Backdrop backdrop in Backdrops.ToArray()) if (backdrop.Visible) backdrop.Render(scene);
        }
    }

    public class Solid : Entity { }

    /// <summary>The level's tiles, drawn as one placeholder texture.</summary>
    public class SolidTiles : Solid
    {
        public override void Render() => GFX.Game["tilesets/scenery"].Draw(Position, Vector2.Zero, Color.White, Vector2.One);
    }

    public class Actor : Entity
    {
        public Actor(Vector2 position) : base(position) { }

        public bool MoveH(float moveH, Collision onCollide = null, Solid pusher = null)
            => On.Celeste.Actor.moveH.Chain((self, move, collide, push) => self.orig_MoveH(move))(this, moveH, onCollide, pusher);
        public bool MoveV(float moveV, Collision onCollide = null, Solid pusher = null)
            => On.Celeste.Actor.moveV.Chain((self, move, collide, push) => self.orig_MoveV(move))(this, moveV, onCollide, pusher);

        // Nothing collides here: the move always succeeds.
        private bool orig_MoveH(float moveH) { Position.X += moveH; return false; }
        private bool orig_MoveV(float moveV) { Position.Y += moveV; return false; }
    }

    public enum Facings { Right = 1, Left = -1 }

    public class Player : Actor
    {
        public Vector2 Speed;
        public bool Dead;
        public Facings Facing = Facings.Right;
        public readonly PlayerSprite Sprite;
        public readonly PlayerHair Hair;

        public Player(Vector2 position) : base(position)
        {
            Collider = new Hitbox(8f, 11f, -4f, -11f);
            Sprite = new PlayerSprite(this);
            Hair = new PlayerHair(this);
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            Everest.Events.Player.Spawn(this);
        }

        /// <summary>Moves by Speed, then enters each trigger it now overlaps for the first time.</summary>
        public override void Update()
        {
            // Speed is applied as it stands, with no input, gravity or state machine, unlike
            // Celeste's player, which updates Speed itself every frame.
            base.Update();
            MoveH(Speed.X * Engine.DeltaTime);
            MoveV(Speed.Y * Engine.DeltaTime);
            if (Speed.X != 0) Facing = Speed.X < 0 ? Facings.Left : Facings.Right;
            foreach (Trigger trigger in Scene.Entities.OfType<Trigger>().ToArray())
                if (!trigger.Triggered && CollideCheck(trigger)) trigger.OnEnter(this);
        }

        public override void Render()
        {
            Sprite.Texture.Draw(Sprite.RenderPosition, new Vector2(16f, 32f), Color.White, Sprite.Scale * new Vector2((int)Facing, 1f));
            base.Render();
        }
    }

    public class PlayerSprite
    {
        private readonly Player player;
        public PlayerSprite(Player player) { this.player = player; }
        public MTexture Texture => GFX.Game["characters/player/idle00"];
        public Vector2 Scale = Vector2.One;
        public bool HasHair = true;
        public int HairCount = 4;
        public Vector2 RenderPosition => player.Position;
    }

    /// <summary>Hair hanging straight behind the head; every node takes the sprite's scale and the hair colour.</summary>
    public class PlayerHair
    {
        private readonly Player player;
        public PlayerHair(Player player) { this.player = player; }
        public PlayerSprite Sprite => player.Sprite;
        public Color Color = Calc.HexToColor("ac3232");
        public Color Border = Color.Black;
        public float Alpha = 1f;
        public List<Vector2> Nodes => Enumerable.Range(0, Sprite.HairCount)
            .Select(i => player.Position + new Vector2(-(int)player.Facing * i, -10f + i)).ToList();
        public MTexture GetHairTexture(int index) => GFX.Game[index == 0 ? "characters/player/bangs00" : "characters/player/hair00"];
        public Color GetHairColor(int index) => Color;
        public Vector2 GetHairScale(int index) => Sprite.Scale;
    }

    public class PlayerDeadBody : Entity
    {
        public override void Render() => GFX.Game["characters/player/death00"].Draw(Position, new Vector2(16f, 32f), Color.White, Vector2.One);
    }

    public class Trigger : Entity
    {
        public bool Triggered;

        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Collider = new Hitbox(data.Width, data.Height);
            Visible = false;
        }

        public virtual void OnEnter(Player player) => Triggered = true;
    }
}

// Stand-in for Monocle, the engine Celeste runs on: the game loop's scene, entities and components, the
// texture and render-target wrappers, and the Calc and Ease helpers. Only the members the mod, its tests
// and the example use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoMod.Utils;

namespace Monocle
{
    public class Engine : Game
    {
        public static Engine Instance { get; private set; }
        public static GraphicsDeviceManager Graphics { get; private set; }
        public static Commands Commands { get; private set; }
        public static Scene Scene { get; set; }
        /// <summary>
        /// Fixed at one sixtieth of a second. Monocle's Engine instead sets DeltaTime on each
        /// update from the elapsed game time, scaled by its TimeRate.
        /// </summary>
        public static float DeltaTime => 1f / 60f;

        public Engine()
        {
            Instance = this;
            Graphics = new GraphicsDeviceManager(this);
            Commands = new Commands();
            Draw.SpriteBatch = new SpriteBatch(GraphicsDevice);
        }
    }

    public class Commands
    {
        /// <summary>Every line logged to the console, oldest first.</summary>
        public readonly List<string> Lines = new();
        public void Log(object obj)
        {
            Lines.Add(obj?.ToString());
            Console.WriteLine(obj);
        }
    }

    public static class Draw
    {
        public static SpriteBatch SpriteBatch { get; internal set; }
    }

    public delegate void Collision(object data);

    public class Scene
    {
        public EntityList Entities { get; }
        public Scene() { Entities = new EntityList(this); }
        public void Add(Entity entity) => Entities.Add(entity);
        public void Remove(Entity entity) => Entities.Remove(entity);

        public virtual void Update()
        {
            Entities.UpdateLists();
            foreach (Entity entity in Entities.ToArray())
                if (entity.Active) entity.Update();
            Entities.UpdateLists();
        }
    }

    public class EntityList : IEnumerable<Entity>
    {
        public Scene Scene { get; }
        public readonly List<Entity> entities = new();
        private readonly List<Entity> toAdd = new();
        private readonly List<Entity> toRemove = new();
        internal EntityList(Scene scene) { Scene = scene; }

        /// <summary>
        /// Monocle's EntityList skips an entity that is already in the list or already waiting to
        /// be added. This one queues it again, so the same entity can be added twice.
        /// </summary>
        public void Add(Entity entity) => toAdd.Add(entity);
        public void Remove(Entity entity) => toRemove.Add(entity);

        /// <summary>Adds and removes what was asked for since the last call.</summary>
        public void UpdateLists()
        {
            foreach (Entity entity in toRemove.ToArray())
                if (entities.Remove(entity)) entity.Removed(Scene);
            toRemove.Clear();
            Entity[] added = toAdd.ToArray();
            toAdd.Clear();
            foreach (Entity entity in added)
            {
                // Entities stay in the order they were added. Monocle's EntityList sorts them by
                // Depth, but here Depth has no effect on update or render order.
                entities.Add(entity);
                entity.Added(Scene);
            }
        }

        public void RenderExcept(int excludeTags)
            => On.Monocle.EntityList.renderExcept.Chain((self, tags) => self.orig_RenderExcept(tags))(this, excludeTags);

        private void orig_RenderExcept(int excludeTags)
        {
            foreach (Entity entity in entities)
                if (entity.Visible && !entity.TagCheck(excludeTags)) entity.Render();
        }

        public IEnumerator<Entity> GetEnumerator() => entities.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Hitbox
    {
        public float Width, Height;
        public Vector2 Position;
        public Hitbox(float width, float height, float x = 0, float y = 0)
        {
            Width = width; Height = height; Position = new Vector2(x, y);
        }
    }

    public class Entity
    {
        public Scene Scene { get; private set; }
        public Vector2 Position;
        public bool Active = true;
        public bool Visible = true;
        public int Depth;
        public int Tag;
        public Hitbox Collider;
        public readonly List<Component> Components = new();

        public Entity() { }
        public Entity(Vector2 position) { Position = position; }

        public float Left => Position.X + (Collider?.Position.X ?? 0);
        public float Top => Position.Y + (Collider?.Position.Y ?? 0);
        public float Right => Left + (Collider?.Width ?? 0);
        public float Bottom => Top + (Collider?.Height ?? 0);
        public Vector2 Center => new((Left + Right) / 2f, (Top + Bottom) / 2f);

        public T SceneAs<T>() where T : Scene => Scene as T;
        public bool TagCheck(int tag) => (Tag & tag) != 0;
        /// <summary>
        /// Monocle's collide check also requires the other entity to be Collidable and not this
        /// entity. Here neither of those is checked.
        /// </summary>
        public bool CollideCheck(Entity other)
            => Collider != null && other.Collider != null
               && Left < other.Right && other.Left < Right && Top < other.Bottom && other.Top < Bottom;

        /// <summary>
        /// Monocle adds components through its ComponentList, which defers the add while the list
        /// is updating and calls the component's Added. Here the component is appended at once and
        /// only its Entity is set.
        /// </summary>
        public void Add(Component component)
        {
            Components.Add(component);
            component.Entity = this;
        }

        public void RemoveSelf() => Scene?.Remove(this);

        public virtual void Added(Scene scene) => Scene = scene;
        public virtual void Removed(Scene scene) => Scene = null;

        public virtual void Update()
        {
            // Every component is updated here. Monocle's ComponentList updates only those whose
            // Active is set, a flag this Component does not have.
            foreach (Component component in Components.ToArray()) component.Update();
        }

        public virtual void Render()
        {
            foreach (Component component in Components) if (component.Visible) component.Render();
        }
    }

    public class Component
    {
        public Entity Entity { get; internal set; }
        public bool Visible = true;
        public virtual void Update() { }
        public virtual void Render() { }
    }

    /// <summary>Its callback runs before the scene renders, so it can draw into its own render target.</summary>
    public class BeforeRenderHook : Component
    {
        public readonly Action Callback;
        public BeforeRenderHook(Action callback) { Callback = callback; Visible = false; }
    }

    /// <summary>Yielded by a coroutine: runs the wrapped enumerator in its place, to its end, before going on.</summary>
    public class SwapImmediately
    {
        public readonly IEnumerator Inner;
        public SwapImmediately(IEnumerator inner) { Inner = inner; }

        /// <summary>Runs a coroutine to its end, entering nested enumerators and SwapImmediately.</summary>
        public static void RunToEnd(IEnumerator routine)
        {
            while (routine.MoveNext())
            {
                if (routine.Current is SwapImmediately swap) RunToEnd(swap.Inner);
                else if (routine.Current is IEnumerator nested) RunToEnd(nested);
            }
        }
    }

    public class Camera
    {
        public Vector2 Position;
        public float Left => Position.X;
        /// <summary>
        /// The view is a fixed 320 by 180 and Matrix only translates. Monocle's Camera takes its
        /// size from its viewport and also folds origin, zoom and angle into its matrix.
        /// </summary>
        public float Right => Position.X + 320f;
        public float Top => Position.Y;
        public float Bottom => Position.Y + 180f;
        public Matrix Matrix => Matrix.CreateTranslation(-Position.X, -Position.Y, 0f);
    }

    public class VirtualTexture
    {
        public Texture2D Texture { get; }
        public Texture2D Texture_Safe => Texture;
        public int Width => Texture.Width;
        public int Height => Texture.Height;
        public VirtualTexture(string name, int width, int height, Color color)
        {
            Texture = new Texture2D(width, height) { Name = name };
            Texture.SetData(Enumerable.Repeat(color, width * height).ToArray());
        }
    }

    public static class VirtualContent
    {
        public static VirtualTexture CreateTexture(string name, int width, int height, Color color) => new(name, width, height, color);
        public static VirtualRenderTarget CreateRenderTarget(string name, int width, int height) => new(name, width, height);
    }

    public class VirtualRenderTarget
    {
        public RenderTarget2D Target { get; }
        public VirtualRenderTarget(string name, int width, int height)
        {
            Target = new RenderTarget2D(width, height) { Name = name };
        }
        public void Dispose() => Target.Dispose();
        public static implicit operator RenderTarget2D(VirtualRenderTarget target) => target.Target;
    }

    public class MTexture
    {
        public VirtualTexture Texture { get; }
        public Rectangle ClipRect { get; }
        public int Width => ClipRect.Width;
        public int Height => ClipRect.Height;

        public MTexture(VirtualTexture texture)
        {
            Texture = texture;
            ClipRect = new Rectangle(0, 0, texture.Width, texture.Height);
        }

        public MTexture(MTexture parent, int x, int y, int width, int height)
        {
            Texture = parent.Texture;
            ClipRect = new Rectangle(parent.ClipRect.X + x, parent.ClipRect.Y + y, width, height);
        }

        public void Draw(Vector2 position, Vector2 origin, Color color, Vector2 scale)
            => Monocle.Draw.SpriteBatch.Draw(Texture.Texture, position, ClipRect, color, 0f, origin, scale, SpriteEffects.None, 0f);
    }

    /// <summary>
    /// Textures by path. Those of a mod's Graphics/Atlases/Gameplay folder are added as Everest adds them; only
    /// their size is read, their pixels stay blank. A missing texture is logged and given a blank 8x8 placeholder.
    /// </summary>
    public class Atlas
    {
        private readonly Dictionary<string, MTexture> textures = new();

        public void AddModContent(string modDirectory)
        {
            string root = Path.Combine(modDirectory, "Graphics", "Atlases", "Gameplay");
            if (!Directory.Exists(root)) return;
            foreach (string file in Directory.EnumerateFiles(root, "*.png", SearchOption.AllDirectories))
            {
                string id = Path.ChangeExtension(Path.GetRelativePath(root, file), null).Replace('\\', '/');
                byte[] header = File.ReadAllBytes(file)[..24];
                int width = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)), height = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20));
                textures[id] = new MTexture(new VirtualTexture(id, width, height, Color.Transparent));
            }
        }

        public MTexture this[string id]
        {
            get
            {
                if (textures.TryGetValue(id, out MTexture texture)) return texture;
                Celeste.Mod.Logger.Log(Celeste.Mod.LogLevel.Warn, "Atlas", $"Requested texture that does not exist: {id}");
                return textures[id] = new MTexture(new VirtualTexture(id, 8, 8, Color.Transparent));
            }
        }
    }

    public class Tileset
    {
        private readonly MTexture[,] tiles;
        public MTexture Texture { get; }
        public Tileset(MTexture texture, int tileWidth, int tileHeight)
        {
            Texture = texture;
            tiles = new MTexture[texture.Width / tileWidth, texture.Height / tileHeight];
            for (int x = 0; x < tiles.GetLength(0); x++)
                for (int y = 0; y < tiles.GetLength(1); y++)
                    tiles[x, y] = new MTexture(texture, x * tileWidth, y * tileHeight, tileWidth, tileHeight);
        }
        public MTexture this[int x, int y] => tiles[x, y];
    }

    public static class Ease
    {
        public static float CubeIn(float t) => t * t * t;
        public static float QuadOut(float t) => 1f - (1f - t) * (1f - t);
    }

    public static class Calc
    {
        public static bool HasAttr(this XmlElement xml, string attributeName) => xml.Attributes[attributeName] != null;
        public static string Attr(this XmlElement xml, string attributeName) => xml.Attributes[attributeName].InnerText;
        public static char AttrChar(this XmlElement xml, string attributeName) => Attr(xml, attributeName)[0];
        public static bool HasChild(this XmlElement xml, string childName) => xml[childName] != null;
        public static void SetAttr(this XmlElement xml, string attributeName, object setTo)
            => xml.SetAttribute(attributeName, Convert.ToString(setTo, CultureInfo.InvariantCulture));

        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
        public static float Map(float val, float min, float max, float newMin = 0f, float newMax = 1f)
            => (val - min) / (max - min) * (newMax - newMin) + newMin;
        public static float ClampedMap(float val, float min, float max, float newMin = 0f, float newMax = 1f)
            => Clamp((val - min) / (max - min), 0f, 1f) * (newMax - newMin) + newMin;
        public static Vector2 Floor(this Vector2 val) => new(MathF.Floor(val.X), MathF.Floor(val.Y));

        public static float NextFloat(this Random random) => (float)random.NextDouble();
        public static float NextFloat(this Random random, float max) => random.NextFloat() * max;
        public static bool Chance(this Random random, float chance) => random.NextFloat() < chance;
        /// <summary>The upper bound is exclusive.</summary>
        public static int Range(this Random random, int min, int max) => min + random.Next(max - min);
        public static T Choose<T>(this Random random, T a, T b) => random.Next(2) == 0 ? a : b;

        public static Color HexToColor(string hex)
        {
            hex = hex.TrimStart('#');
            return new Color(Convert.ToInt32(hex[..2], 16), Convert.ToInt32(hex[2..4], 16), Convert.ToInt32(hex[4..6], 16));
        }

        /// <summary>RRGGBBAA; six digits are opaque.</summary>
        public static Color HexToColorWithAlpha(string hex)
        {
            hex = hex.TrimStart('#');
            Color color = HexToColor(hex);
            if (hex.Length >= 8) color.A = (byte)Convert.ToInt32(hex[6..8], 16);
            return color;
        }

        /// <summary>Hue, saturation and value each 0..1.</summary>
        public static Color HsvToColor(float hue, float s, float v)
        {
            float h = (hue - MathF.Floor(hue)) * 6f;
            float c = v * s, x = c * (1f - Math.Abs(h % 2f - 1f)), m = v - c;
            (float r, float g, float b) = (int)h switch
            {
                0 => (c, x, 0f), 1 => (x, c, 0f), 2 => (0f, c, x),
                3 => (0f, x, c), 4 => (x, 0f, c), _ => (c, 0f, x)
            };
            return new Color(r + m, g + m, b + m);
        }
    }
}

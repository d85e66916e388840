// Stand-in for FNA (Microsoft.Xna.Framework): the maths types and a graphics device that keeps what was drawn
// instead of rendering it. Only the members the mod, its tests and the example use.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Vector2
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public Vector2(float value) : this(value, value) { }
        public static Vector2 Zero => new(0f);
        public static Vector2 One => new(1f);
        public float Length() => MathF.Sqrt(X * X + Y * Y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
        public static Vector2 operator *(Vector2 a, float f) => new(a.X * f, a.Y * f);
        public static Vector2 operator *(float f, Vector2 a) => a * f;
        public static Vector2 operator /(Vector2 a, float f) => new(a.X / f, a.Y / f);
        public override string ToString() => $"{{X:{X} Y:{Y}}}";
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    /// <summary>Packed as R, G, B, A bytes, the layout FNA3D reads from a vertex.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Color
    {
        public byte R, G, B, A;
        public Color(int r, int g, int b, int a = 255)
        {
            R = (byte)Math.Clamp(r, 0, 255); G = (byte)Math.Clamp(g, 0, 255);
            B = (byte)Math.Clamp(b, 0, 255); A = (byte)Math.Clamp(a, 0, 255);
        }
        public Color(float r, float g, float b, float a = 1f)
            : this((int)MathF.Round(r * 255f), (int)MathF.Round(g * 255f), (int)MathF.Round(b * 255f), (int)MathF.Round(a * 255f)) { }
        public static Color Transparent => new(0, 0, 0, 0);
        public static Color White => new(255, 255, 255);
        public static Color Black => new(0, 0, 0);
        public static Color Magenta => new(255, 0, 255);
        public static Color DarkGray => new(169, 169, 169);
        public static Color operator *(Color c, float f) => new((int)(c.R * f), (int)(c.G * f), (int)(c.B * f), (int)(c.A * f));
        public static bool operator ==(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public override bool Equals(object obj) => obj is Color c && c == this;
        public override int GetHashCode() => HashCode.Combine(R, G, B, A);
        public static Color Lerp(Color a, Color b, float amount)
        {
            amount = Math.Clamp(amount, 0f, 1f);
            return new((int)(a.R + (b.R - a.R) * amount), (int)(a.G + (b.G - a.G) * amount),
                (int)(a.B + (b.B - a.B) * amount), (int)(a.A + (b.A - a.A) * amount));
        }
        public override string ToString() => $"{{R:{R} G:{G} B:{B} A:{A}}}";
    }

    public struct Rectangle
    {
        public int X, Y, Width, Height;
        public Rectangle(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
        public int Left => X;
        public int Right => X + Width;
        public int Top => Y;
        public int Bottom => Y + Height;
        public bool Contains(int x, int y) => x >= Left && x < Right && y >= Top && y < Bottom;
    }

    /// <summary>Row-vector matrix, as XNA's: a * b applies a first.</summary>
    public struct Matrix
    {
        public System.Numerics.Matrix4x4 Value;
        public static Matrix Identity => new() { Value = System.Numerics.Matrix4x4.Identity };
        public static Matrix CreateScale(float x, float y, float z) => new() { Value = System.Numerics.Matrix4x4.CreateScale(x, y, z) };
        public static Matrix CreateTranslation(float x, float y, float z) => new() { Value = System.Numerics.Matrix4x4.CreateTranslation(x, y, z) };
        public static Matrix operator *(Matrix a, Matrix b) => new() { Value = a.Value * b.Value };
    }

    public class Game
    {
        /// <summary>
        /// The device exists as soon as a Game is built. In FNA it stays null until the
        /// GraphicsDeviceManager creates it when the game starts running.
        /// </summary>
        public GraphicsDevice GraphicsDevice { get; } = new();
    }

    public class GraphicsDeviceManager
    {
        private readonly Game game;
        public GraphicsDeviceManager(Game game) { this.game = game; }
        public GraphicsDevice GraphicsDevice => game.GraphicsDevice;
    }
}

namespace Microsoft.Xna.Framework.Graphics
{
    public enum BufferUsage { None, WriteOnly }
    public enum SetDataOptions { None, Discard, NoOverwrite }
    public enum PrimitiveType { TriangleList, TriangleStrip, LineList, LineStrip }
    public enum IndexElementSize { SixteenBits, ThirtyTwoBits }
    public enum SpriteSortMode { Deferred, Immediate, Texture, BackToFront, FrontToBack }
    public enum SpriteEffects { None, FlipHorizontally, FlipVertically }
    public enum VertexElementFormat { Single, Vector2, Vector3, Vector4, Color }
    public enum VertexElementUsage { Position, Color, TextureCoordinate }

    public class BlendState { public static readonly BlendState AlphaBlend = new(); }
    public class RasterizerState { public static readonly RasterizerState CullNone = new(); }
    public class SamplerState { public static readonly SamplerState PointClamp = new(); }
    public class DepthStencilState { public static readonly DepthStencilState None = new(); }

    public struct Viewport
    {
        public int X, Y, Width, Height;
        public Viewport(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
    }

    /// <summary>One sprite drawn, as the stand-in keeps it for whoever reads the target.</summary>
    public record SpriteDraw(Texture2D Texture, Vector2 Position, Color Color, Vector2 Origin, Vector2 Scale);

    public class Texture2D
    {
        public string Name { get; set; }
        public int Width { get; }
        public int Height { get; }
        private readonly Color[] pixels;
        public Texture2D(int width, int height) { Width = width; Height = height; pixels = new Color[width * height]; }
        public void SetData(Color[] data) => Array.Copy(data, pixels, pixels.Length);
        public void GetData(Color[] data) => Array.Copy(pixels, data, pixels.Length);
    }

    /// <summary>Keeps the sprites drawn into it since its last Clear.</summary>
    public class RenderTarget2D : Texture2D
    {
        public readonly List<SpriteDraw> Drawn = new();
        public RenderTarget2D(int width, int height) : base(width, height) { }
        /// <summary>
        /// Only forgets the recorded sprites and leaves the target usable, whereas FNA's Dispose
        /// releases the texture.
        /// </summary>
        public void Dispose() => Drawn.Clear();
    }

    public class GraphicsDevice
    {
        [DllImport("FNA3D")] private static extern IntPtr FNA3D_CreateDevice();
        [DllImport("FNA3D")] private static extern void FNA3D_GetDrawStats(IntPtr device, out int draws, out int litVertices, out int badDraws, out int liveBuffers);

        // FNA keeps its native device here; FNA3DHelper reflects on it.
        private readonly IntPtr GLDevice = FNA3D_CreateDevice();
        public Viewport Viewport { get; set; } = new(0, 0, 320, 180);
        public BlendState BlendState { get; set; }
        public RasterizerState RasterizerState { get; set; }
        /// <summary>Null for the back buffer.</summary>
        public RenderTarget2D RenderTarget { get; private set; }
        /// <summary>The back buffer's sprites since its last Clear.</summary>
        public readonly List<SpriteDraw> BackBuffer = new();
        internal List<SpriteDraw> Target => RenderTarget?.Drawn ?? BackBuffer;

        /// <summary>
        /// FNA also resets Viewport to the target's size, or to the back buffer's size for null.
        /// Here Viewport keeps its value.
        /// </summary>
        public void SetRenderTarget(RenderTarget2D target) => RenderTarget = target;
        /// <summary>
        /// Discards the target's recorded sprites and ignores the colour, whereas FNA fills the
        /// target with it.
        /// </summary>
        public void Clear(Color color) => Target.Clear();

        // FNA pushes its blend and rasterizer state to FNA3D here; the stand-in device has no state to push.
        private void ApplyState() { }

        /// <summary>What the native device counted: meshes drawn, their vertices with a visible colour, draws it refused, and buffers not yet disposed.</summary>
        public (int Draws, int LitVertices, int BadDraws, int LiveBuffers) DrawStats()
        {
            FNA3D_GetDrawStats(GLDevice, out int draws, out int lit, out int bad, out int live);
            return (draws, lit, bad, live);
        }
    }

    public class SpriteBatch
    {
        private readonly GraphicsDevice device;
        public SpriteBatch(GraphicsDevice device) { this.device = device; }
        private bool Begun;
        /// <summary>
        /// Sort mode, states, effect and matrix are all ignored. Only the pairing of Begin and End
        /// is enforced, as in FNA.
        /// </summary>
        public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState, Effect effect = null, Matrix? transformMatrix = null)
        {
            if (Begun) throw new InvalidOperationException("Begin cannot be called again until End has been called.");
            Begun = true;
        }
        public void End()
        {
            if (!Begun) throw new InvalidOperationException("Begin must be called before End.");
            Begun = false;
        }
        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth)
        {
            if (!Begun) throw new InvalidOperationException("Begin must be called before Draw.");
            // The sprite is recorded at once in the target current at Draw time, without its
            // source rectangle, rotation, effects or depth. FNA's deferred modes instead queue
            // sprites and draw them at End into whatever target is set then.
            device.Target.Add(new SpriteDraw(texture, position, color, origin, scale));
        }
        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth)
            => Draw(texture, position, sourceRectangle, color, rotation, origin, new Vector2(scale), effects, layerDepth);
    }

    public class EffectParameter
    {
        public Matrix Matrix { get; private set; }
        public void SetValue(Matrix value) => Matrix = value;
    }

    public class EffectParameterCollection
    {
        private readonly Dictionary<string, EffectParameter> parameters = new();
        /// <summary>
        /// An unknown name creates a new parameter here, whereas FNA's collection returns null for
        /// a name the effect lacks.
        /// </summary>
        public EffectParameter this[string name] => parameters.TryGetValue(name, out var p) ? p : parameters[name] = new EffectParameter();
    }

    /// <summary>
    /// Does nothing. In FNA, applying a pass sets the effect's shaders and parameters on the
    /// device.
    /// </summary>
    public class EffectPass { public void Apply() { } }
    public class EffectTechnique { public List<EffectPass> Passes { get; } = new() { new EffectPass() }; }

    public class Effect
    {
        public EffectParameterCollection Parameters { get; } = new();
        public EffectTechnique CurrentTechnique { get; } = new();
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct VertexElement
    {
        public int Offset;
        public VertexElementFormat VertexElementFormat;
        public VertexElementUsage VertexElementUsage;
        public int UsageIndex;
        public VertexElement(int offset, VertexElementFormat format, VertexElementUsage usage, int usageIndex)
        {
            Offset = offset; VertexElementFormat = format; VertexElementUsage = usage; UsageIndex = usageIndex;
        }
    }

    public class VertexDeclaration
    {
        public int VertexStride { get; }
        // FNA keeps the elements pinned for FNA3D; FNA3DHelper reflects on both fields.
        private readonly VertexElement[] elements;
        private readonly IntPtr elementsPin;
        public VertexDeclaration(int vertexStride, params VertexElement[] elements)
        {
            VertexStride = vertexStride;
            this.elements = elements;
            elementsPin = GCHandle.Alloc(elements, GCHandleType.Pinned).AddrOfPinnedObject();
        }
    }

    public interface IVertexType { VertexDeclaration VertexDeclaration { get; } }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct VertexPositionColor : IVertexType
    {
        public Vector3 Position;
        public Color Color;
        public static readonly VertexDeclaration VertexDeclaration = new(16,
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(12, VertexElementFormat.Color, VertexElementUsage.Color, 0));
        VertexDeclaration IVertexType.VertexDeclaration => VertexDeclaration;
    }
}

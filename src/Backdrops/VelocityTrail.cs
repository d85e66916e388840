using Celeste.Mod.Backdrops;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.evmeTor.Backdrops
{
    /// <summary>
    /// Colour field painted by the player's movement: nodes near a player moving faster than playerMinSpeed take
    /// the cycling trail colour, then fade out over fadeTime.
    /// </summary>
    [CustomBackdrop("evmeTor/VelocityTrail")]
    public class VelocityTrail : ColorFieldBackdrop<SimulationNode>
    {
        /// <summary>
        /// Marks the trail of the RainbowTrailEverywhere setting, which triggers leave alone.
        /// </summary>
        public readonly bool addedBySetting;

        private float colorCycleTime = 2f;
        private float fadeTime = 1f;
        private float trailSaturation = 1f;
        private float trailBrightness = 1f;
        private float playerMinSpeed = 80f;
        private float playerMaxSpeed = 300f;
        private float effectRadius = 20f;
        private Color[] colors = Array.Empty<Color>();
        private bool enableOffsceenUpdating;
        private float time;

        public VelocityTrail(bool addedBySetting = false)
        {
            this.addedBySetting = addedBySetting;
        }

        /// <summary>
        /// A map's styleground, with the trigger's attributes and defaults.
        /// </summary>
        public VelocityTrail(BinaryPacker.Element data)
        {
            Set(data.AttrFloat("colorCycleTime", 2f), data.AttrFloat("fadeTime", 1f), data.AttrFloat("trailSaturation", 1f),
                data.AttrFloat("trailBrightness", 1f), data.AttrFloat("playerMinSpeed", 80f), data.AttrFloat("playerMaxSpeed", 300f),
                data.AttrFloat("effectRadius", 20f), data.Attr("colors", ""), data.AttrBool("enableOffsceenUpdating", false));
        }

        public void Set(float colorCycleTime, float fadeTime, float trailSaturation, float trailBrightness, float playerMinSpeed, float playerMaxSpeed, float effectRadius, string colors, bool enableOffsceenUpdating)
        {
            this.colorCycleTime = colorCycleTime;
            this.fadeTime = fadeTime;
            this.trailSaturation = trailSaturation;
            this.trailBrightness = trailBrightness;
            this.playerMinSpeed = playerMinSpeed;
            this.playerMaxSpeed = playerMaxSpeed;
            this.effectRadius = effectRadius;
            // Comma-separated hex colours; none means the rainbow.
            this.colors = colors.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Calc.HexToColor).ToArray();
            this.enableOffsceenUpdating = enableOffsceenUpdating;
        }

        /// <summary>
        /// One whole cycle every colorCycleTime seconds: through the rainbow's hues, or from each listed colour
        /// into the next.
        /// </summary>
        private Color TrailColor()
        {
            float cycle = time / colorCycleTime % 1f;
            if (colors.Length == 0)
                return Calc.HsvToColor(cycle, trailSaturation, trailBrightness);
            float position = cycle * colors.Length;
            int i = (int)position;
            return Color.Lerp(colors[i], colors[(i + 1) % colors.Length], position - i);
        }

        /// <summary>
        /// Paints the nodes whose cells lie within effectRadius of the player's centre, at a strength from 0 at
        /// playerMinSpeed to 1 at playerMaxSpeed. A node keeps the stronger of its own and the painted one.
        /// </summary>
        public void PlayerMoved(Player player, Vector2 delta)
        {
            float speed = player.Speed.Length();
            if (speed < playerMinSpeed) return;
            float strength = Calc.ClampedMap(speed, playerMinSpeed, playerMaxSpeed);
            Color color = TrailColor();
            Vector2 center = player.Center;
            int xMin = (int)Math.Floor((center.X - effectRadius) / CellSize);
            int yMin = (int)Math.Floor((center.Y - effectRadius) / CellSize);
            int xMax = (int)Math.Floor((center.X + effectRadius) / CellSize);
            int yMax = (int)Math.Floor((center.Y + effectRadius) / CellSize);
            for (int x = xMin; x <= xMax; x++)
            {
                for (int y = yMin; y <= yMax; y++)
                {
                    Vector2 cellCenter = new((x + 0.5f) * CellSize, (y + 0.5f) * CellSize);
                    if ((cellCenter - center).Length() > effectRadius || nodes[x, y].opacity >= strength)
                        continue;
                    nodes[x, y] = new SimulationNode { color = color, opacity = strength };
                }
            }
        }

        /// <summary>
        /// Fades the nodes in the camera's view, or in the whole room when enableOffsceenUpdating is set, and
        /// applies them back to the map.
        /// </summary>
        public override void Update(Scene scene)
        {
            base.Update(scene);
            Level level = scene as Level;
            time += Engine.DeltaTime;
            (float left, float top, float right, float bottom) = enableOffsceenUpdating
                ? (level.Bounds.Left, level.Bounds.Top, level.Bounds.Right, level.Bounds.Bottom)
                : (level.Camera.Left, level.Camera.Top, level.Camera.Right, level.Camera.Bottom);
            int xMin = (int)Math.Floor(left / CellSize);
            int yMin = (int)Math.Floor(top / CellSize);
            SimulationNode[,] block = new SimulationNode[(int)Math.Ceiling(right / CellSize) - xMin + 1, (int)Math.Ceiling(bottom / CellSize) - yMin + 1];
            float fade = Engine.DeltaTime / fadeTime;
            for (int x = 0; x < block.GetLength(0); x++)
            {
                for (int y = 0; y < block.GetLength(1); y++)
                {
                    SimulationNode node = nodes[xMin + x, yMin + y];
                    node.opacity = Math.Max(node.opacity - fade, 0f);
                    block[x, y] = node;
                }
            }
            nodes.Apply(block, xMin, yMin);
        }
    }
}

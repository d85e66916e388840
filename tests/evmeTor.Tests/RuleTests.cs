/*
 * Checks the rules behind the procedural tileset and the velocity trail, one at a time. Apply
 * builds one tile from a mask string, runs a single named pass on it with a seeded Random, and
 * returns the tile so its 8×8 pixel grid can be inspected. Pass parameters are built with Root as
 * their parent, so values a pass does not set are looked up there. The trail tests load a map and
 * move the player as the job tests do, then read single nodes.
 */
using System.Globalization;
using System.Xml;
using Celeste;
using Celeste.Mod.evmeTor.Backdrops;
using Celeste.Mod.evmeTor.EfficientRendering;
using Celeste.Mod.evmeTor.ProceduralTile;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using Xunit;
using static evmeTor.Tests.Host;

namespace evmeTor.Tests
{
    /// <summary>The rules the procedural tileset job rests on.</summary>
    public class ProceduralRuleTests : ModTest
    {
        private static XmlElement Xml(string text)
        {
            XmlDocument document = new();
            document.LoadXml(text);
            return document.DocumentElement;
        }

        /// <summary>
        /// Parent of every pass's parameters: passes inherit color 8a6d4b and amount 3 from it.
        /// </summary>
        private static readonly ProceduralTilesetParams Root = new(Xml("<Procedural color=\"8a6d4b\" amount=\"3\"/>"));

        private static ProceduralTile Apply(string pass, string mask, string attributes = "", int seed = 1)
        {
            ProceduralTile tile = new(new TileTypeDefinition(mask), 0);
            // The fixed seed makes random passes give the same pixels on every run.
            ProceduralTilePass.Get(pass, new ProceduralTilesetParams(Xml($"<{pass} {attributes}/>"), Root)).TryApply(new Random(seed), tile);
            return tile;
        }

        [Fact]
        public void GrassGrowsOnlyOnTilesOpenAbove()
        {
            // Mask x0x-111-x1x is open above, so grass colours pixel 3,0 on the top row.
            Assert.NotEqual(default, Apply("grass", "x0x-111-x1x").Pixels[3, 0].Color);
            // A tile closed above gets no grass pixel at all.
            Assert.All(Apply("grass", "x1x-111-x1x").Pixels.Cast<ProceduralTilePixel>(), pixel => Assert.Equal(default, pixel.Color));
        }

        [Fact]
        public void RoundedCornerClearsOpenCornersByItsAmount()
        {
            ProceduralTile one = Apply("roundedcorner", "x0x-011-x1x", "amount=\"1\"");
            ProceduralTile two = Apply("roundedcorner", "x0x-011-x1x", "amount=\"2\"");
            // Mask x0x-011-x1x is open on top and left; amount 1 clears only the corner pixel, and
            // 7,0 on the closed right side stays.
            Assert.Equal((1f, 0f, 0f), (one.Pixels[0, 0].Transparency, one.Pixels[1, 0].Transparency, one.Pixels[7, 0].Transparency));
            // Amount 2 also clears the pixels beside and below the corner.
            Assert.Equal((1f, 1f, 1f, 0f), (two.Pixels[0, 0].Transparency, two.Pixels[1, 0].Transparency, two.Pixels[0, 1].Transparency, two.Pixels[7, 0].Transparency));
        }

        [Fact]
        public void BrokenBottomCutsTheRightCornerAsItsMirrorTheLeft()
        {
            // Counts the fully transparent pixels down column x.
            int Cut(ProceduralTile tile, int x) => Enumerable.Range(0, 8).Count(y => tile.Pixels[x, y].Transparency == 1f);
            ProceduralTile bottom = Apply("brokenbottom", "x1x-111-x0x");
            ProceduralTile left = Apply("brokenbottom", "x1x-011-x0x");
            ProceduralTile right = Apply("brokenbottom", "x1x-110-x0x");
            // An open left side cuts column 0 two pixels deeper and column 1 one deeper than the
            // plain bottom tile.
            Assert.Equal((2, 1), (Cut(left, 0) - Cut(bottom, 0), Cut(left, 1) - Cut(bottom, 1)));
            // The mirror case cuts columns 7 and 6 by the same amounts.
            Assert.Equal((2, 1), (Cut(right, 7) - Cut(bottom, 7), Cut(right, 6) - Cut(bottom, 6)));
        }

        [Fact]
        public void PassParametersInheritFromProceduralAndFallBackToDefaults()
        {
            ProceduralTilesetParams child = new(Xml("<grass probability=\"\"/>"), Root);
            // Grass sets no amount, so Root's 3 is found.
            Assert.Equal(3, child.GetInt("amount"));
            // Probability has no usable value here, so the passed default 0.6 is returned.
            Assert.Equal(0.6f, child.GetFloat("probability", 0.6f));
            // A machine whose locale writes decimals with a comma still reads 0.5 as a half.
            CultureInfo culture = CultureInfo.CurrentCulture, comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            (comma.NumberFormat.NumberDecimalSeparator, comma.NumberFormat.NumberGroupSeparator) = (",", ".");
            CultureInfo.CurrentCulture = comma;
            try { Assert.Equal(0.5f, new ProceduralTilesetParams(Xml("<sparkle probability=\"0.5\"/>"), Root).GetFloat("probability")); }
            finally { CultureInfo.CurrentCulture = culture; }
            // With no accent given, the accent palette matches the main palette.
            Assert.Equal(Root.Colors.Primary, Root.AccentColors.Primary);

            ProceduralTilePass grass = ProceduralTilePass.Get("grass", child);
            Assert.Equal(Root.Colors.Primary, grass.Params.Colors.Primary);
            // Grass keeps Root's main colour but brings its own default accent.
            Assert.Equal(Calc.HexToColor("1c7826"), grass.Params.AccentColors.Primary);
            ProceduralTilePass ownAccent = ProceduralTilePass.Get("grass", new ProceduralTilesetParams(Xml("<grass accent=\"ffffff\"/>"), Root));
            Assert.Equal(Color.White, ownAccent.Params.AccentColors.Primary);
        }

        [Fact]
        public void BadColourIsLoggedAndTheDefaultUsed()
        {
            // A leading # is not accepted, so the default DarkGray is used.
            Assert.Equal(Color.DarkGray, new ProceduralTilesetParams(Xml("<Procedural color=\"#8a6d4b\"/>")).Colors.Primary);
            // The message is written to the console lines.
            Assert.Contains(Engine.Commands.Lines, line => line.EndsWith("Expected color, got '#8a6d4b'"));
        }

        [Fact]
        public void UnknownPassNameThrowsNamingIt()
        {
            // An unknown pass name inside Procedural throws, and the message quotes that name.
            var error = Assert.Throws<InvalidOperationException>(() => ProceduralTileset.Create(Xml("<Procedural><moss/></Procedural>")));
            Assert.Contains("'moss'", error.Message);
        }
    }

    /// <summary>The rules the velocity trail and its drawing rest on.</summary>
    public class TrailRuleTests : ModTest
    {
        [Fact]
        public void StrengthFollowsSpeedAndTheStrongerPaintIsKept()
        {
            Level level = LoadMap(Trail(""));
            VelocityTrail trail = Trails(level)[0];
            Player player = PlayerOf(level);
            player.Speed = new Vector2(79, 0);
            Step(level);
            // 79 px/s is below the painting speed, so nothing is painted.
            Assert.Equal(0f, Node(trail, player.Center).opacity);

            player.Speed = new Vector2(190, 0);
            Step(level);
            Vector2 weak = player.Center;
            // 190 px/s paints the node at just under half opacity.
            Assert.InRange(Node(trail, weak).opacity, 0.45f, 0.5f);

            player.Speed = new Vector2(300, 0);
            Step(level);
            player.Speed = new Vector2(190, 0);
            Step(level);
            // A 300 px/s frame raises this node to near full, and the 190 px/s frame after it does
            // not lower it.
            Assert.InRange(Node(trail, weak).opacity, 0.9f, 1f);
        }

        [Fact]
        public void ListedColoursAreCycledInOrder()
        {
            Level level = LoadMap(Trail("colors=\"ff0000, 0000ff\""));
            VelocityTrail trail = Trails(level)[0];
            Player player = PlayerOf(level);
            // After 30 frames the cycle lies halfway between the two colours: 127,0,127.
            Step(level, 30);
            player.Speed = new Vector2(300, 0);
            Step(level);
            Assert.Equal(new Color(127, 0, 127), Node(trail, player.Center).color);

            player.Speed = Vector2.Zero;
            // Moving 100 px puts the next paint on fresh nodes.
            player.Position.X += 100;
            Step(level, 29);
            player.Speed = new Vector2(300, 0);
            Step(level);
            Color blue = Node(trail, player.Center).color;
            Assert.Equal((0, 0), (blue.R, blue.G));
            // 29 more frames plus the painting frame bring the cycle to blue, give or take one
            // unit.
            Assert.InRange(blue.B, 254, 255);
        }

        [Fact]
        public void OffscreenNodesFadeOnlyWhenOffscreenUpdatingIsSet()
        {
            // Trail a has no offscreen updating set; trail b has it set under this attribute name.
            Level level = LoadMap(Trail("tag=\"a\"") + Trail("tag=\"b\" enableOffsceenUpdating=\"true\""));
            Player player = PlayerOf(level);
            player.Speed = new Vector2(300, 0);
            Step(level);
            Vector2 painted = player.Center;
            player.Speed = Vector2.Zero;
            player.Position.X = 1000;
            Step(level, 70);
            Assert.InRange(Node(Trails(level)[0], painted).opacity, 0.9f, 1f);
            // Left off screen for 70 frames, paint on a stays, while on b it fades to zero.
            Assert.Equal(0f, Node(Trails(level)[1], painted).opacity);
        }

        [Fact]
        public void DisposedMeshRefusesToDraw()
        {
            Mesh<VertexPositionColor> mesh = new(3, 3);
            mesh.Dispose();
            // Drawing a disposed mesh throws instead of drawing.
            Assert.Throws<InvalidOperationException>(() => mesh.Draw(Matrix.Identity));
        }
    }
}

/*
 * Drives the mod end to end through the host's own entry points. Each test builds an autotiler
 * from the shared tileset text, or loads a map written by Host, then steps and renders the level.
 * It then checks trail nodes, drawn texture names or draw statistics. Hooked samples five hooked
 * behaviours at once so J1 can show that all of them switch on with Load and off with Unload.
 * Settings a test leaves changed are replaced by fresh ones when the next test's constructor calls
 * Load.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.evmeTor;
using Celeste.Mod.evmeTor.Backdrops;
using Celeste.Mod.evmeTor.EfficientRendering;
using Celeste.Mod.evmeTor.Entities;
using Celeste.Mod.evmeTor.ProceduralTile;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.ModInterop;
using Xunit;
using static evmeTor.Tests.Host;

namespace evmeTor.Tests
{
    /// <summary>
    /// ModInterop binds each static delegate field here to the export of the same name under the
    /// evmeTor interop name, so the field name must match the export.
    /// </summary>
    [ModImportName("evmeTor")]
    public static class EvmeTorImports
    {
        /// <summary>
        /// Per J8 it returns the pulse entity made for a live player and null for a dead one.
        /// </summary>
        public static Func<Player, Entity> DoPulseEffect;
    }

    /// <summary>A visible entity that none of the kept types is.</summary>
    public class Lamp : Entity
    {
        /// <summary>
        /// Draws a texture named "lamp" so Drawn can tell whether this entity got through
        /// InvisibleEverything.
        /// </summary>
        public override void Render() => GFX.Game["lamp"].Draw(Position, Vector2.Zero, Color.White, Vector2.One);
    }

    /// <summary>One test a job, each started as the host starts it.</summary>
    public class JobTests : ModTest
    {
        /// <summary>
        /// Tileset q is procedural and lists no set masks, so any masks it ends up with come from
        /// generation; p is an ordinary tileset kept as a control that must still be read the
        /// standard way.
        /// </summary>
        public static readonly string Tiles = WriteFile(@"<Data>
  <Tileset id=""q"" path=""stone"" procedural=""true"">
    <Procedural base=""solid"" color=""8a6d4b""><roundedcorner amount=""2""/></Procedural>
  </Tileset>
  <Tileset id=""p"" path=""alternateTemplate"">
    <set mask=""padding"" tiles=""0,0""/>
    <set mask=""center"" tiles=""0,0""/>
    <set mask=""x0x-111-x1x"" tiles=""0,0;0,0""/>
  </Tileset>
</Data>");

        /// <summary>
        /// J7 compares this list by order, so it keeps the back buffer's order.
        /// </summary>
        private static string[] Drawn() => Engine.Graphics.GraphicsDevice.BackBuffer.Select(d => d.Texture.Name).ToArray();

        /// <summary>Whether each hooked part of the host runs through the mod.</summary>
        private static bool[] Hooked()
        {
            // Without the hook, q has no set children, so 31 masks can only come from the
            // procedural reader.
            bool procedural = new Autotiler(Tiles).Lookup['q'].Masked.Count == 31;
            GameplayBuffers.Create();
            // Read between Create and Unload because the test requires the target to exist after
            // one and be gone after the other.
            VirtualRenderTarget made = RenderTargets.PulseEffectRenderTarget;
            GameplayBuffers.Unload();
            bool pulseTarget = made != null && RenderTargets.PulseEffectRenderTarget == null;
            // Set before the map loads, so the extra trail has to be added while the level is
            // built.
            Settings.RainbowTrailEverywhere = true;
            Level level = LoadMap(Trail(""));
            bool settingTrail = Trails(level).Any(t => t.addedBySetting);
            Player player = PlayerOf(level);
            // 300 px/s is well above the speed that paints nothing (79 px/s in TrailRuleTests), so
            // one update leaves paint under the player.
            player.Speed = new Vector2(300, 0);
            Step(level);
            bool painted = Node(Trails(level)[0], player.Center).opacity > 0;
            level.Add(new Lamp());
            // Level.Add only queues the lamp; the list update makes it part of the render.
            level.Entities.UpdateLists();
            Settings.InvisibleEverything = true;
            level.Render();
            bool lampHidden = !Drawn().Contains("lamp");
            // The scene is dropped before the flags are reset, and both flags are cleared so the
            // next call of Hooked in J1 starts from the same state.
            Engine.Scene = null;
            Settings.RainbowTrailEverywhere = Settings.InvisibleEverything = false;
            return new[] { procedural, pulseTarget, settingTrail, painted, lampHidden };
        }

        [Fact]
        public void J1_LoadHooksTheHostAndUnloadLeavesItAsItWas()
        {
            // Two rounds show that Load after Unload hooks everything again and a second Unload
            // removes it all again.
            for (int run = 0; run < 2; run++)
            {
                Assert.All(Hooked(), Assert.True);
                Module.Unload();
                Assert.All(Hooked(), Assert.False);
                Load();
            }
        }

        [Fact]
        public void J2_ProceduralTilesetIsCutFromOneGeneratedTexture()
        {
            Dictionary<char, Tileset> tilesets = new();
            // Records the Tileset object each element is read into, keyed by id, so the test can
            // see which type q and p got.
            On.Celeste.Autotiler.hook_ReadInto capture = (orig, self, data, tileset, xml) =>
            {
                tilesets[xml.AttrChar("id")] = tileset;
                orig(self, data, tileset, xml);
            };
            // The hook is attached only around the constructor and is removed right after, so
            // other tests never see it.
            On.Celeste.Autotiler.ReadInto += capture;
            Autotiler autotiler = new(Tiles);
            On.Celeste.Autotiler.ReadInto -= capture;

            Autotiler.TerrainType q = autotiler.Lookup['q'];
            Assert.IsType<ProceduralTileset>(tilesets['q']);
            // Masks are three by three cells, like the text mask x0x-111-x1x.
            Assert.Equal((3, 3), (q.ScanWidth, q.ScanHeight));
            Assert.Equal(31, q.Masked.Count);
            // 31 masked entries plus center and padding make 33 entries, each with six tile
            // variations.
            Autotiler.Tiles[] all = q.Masked.Select(m => m.Tiles).Append(q.Center).Append(q.Padded).ToArray();
            Assert.All(all, tiles => Assert.Equal(6, tiles.Textures.Count));
            // Every variation of every entry must share one texture.
            VirtualTexture texture = Assert.Single(all.SelectMany(t => t.Textures).Select(t => t.Texture).Distinct());
            // 48 = 6 variations × 8 px across; 264 = 33 entries × 8 px down, one row of tiles for
            // each entry.
            Assert.Equal((48, 264), (texture.Width, texture.Height));
            // The list starts with a mask containing no 2 and ends with a mask made only of 2s.
            Assert.DoesNotContain((byte)2, q.Masked[0].Mask);
            Assert.All(q.Masked[^1].Mask, cell => Assert.Equal(2, cell));

            // Row 10 is open on all four sides: corners cleared by roundedcorner, the rest the solid colour.
            Color[] pixels = new Color[48 * 264];
            texture.Texture.GetData(pixels);
            // Pixel x,y of the first tile in a row: (row·8 + y)·48 + x; for row 10, x 3, y 3 that
            // is 83·48 + 3 = 3987.
            Color At(int row, int x, int y) => pixels[(row * 8 + y) * 48 + x];
            ProceduralTilesetColorPalette palette = new(Calc.HexToColor("8a6d4b"));
            // roundedcorner amount 2 clears the first two pixels of the top row; the third is
            // opaque again.
            Assert.Equal((0, 0, 255), (At(10, 0, 0).A, At(10, 1, 0).A, At(10, 2, 0).A));
            Assert.Equal(palette.Primary, At(10, 3, 3));
            // Row 31 follows the 31 masked rows, and its inner pixel takes the palette's Dark
            // shade.
            Assert.Equal(palette.Dark, At(31, 3, 3));

            Autotiler.TerrainType p = autotiler.Lookup['p'];
            Assert.IsNotType<ProceduralTileset>(tilesets['p']);
            // p keeps exactly what its set lines give: one masked entry with the two tiles listed
            // as "0,0;0,0", and a single center and padding tile.
            Assert.Equal((1, 1, 1), (p.Masked.Count, p.Center.Textures.Count, p.Padded.Textures.Count));
            Assert.Equal(2, p.Masked[0].Tiles.Textures.Count);
        }

        [Fact]
        public void J3_PaletteShadesComeFromColorHLSToRGB()
        {
            // Hue 0.5 at full saturation and half lightness is cyan.
            Assert.Equal(new Color(0, 255, 255), ProceduralTilesetColorPalette.HSLToColor(0.5f, 1f, 0.5f));

            Color primary = new(200, 100, 50);
            ProceduralTilesetColorPalette palette = new(primary);
            ProceduralTilesetColorPalette.ColorToHSL(primary, out float hue, out _, out float lightness);
            ProceduralTilesetColorPalette.ColorToHSL(palette.Dark, out float darkHue, out _, out float darkLightness);
            Assert.Equal(primary, palette.Primary);
            // Dark must keep the primary's hue to within 0.02 and be darker.
            Assert.InRange(darkHue, hue - 0.02f, hue + 0.02f);
            Assert.True(darkLightness < lightness);

            ProceduralTilesetColorPalette grey = new(new Color(128, 128, 128));
            // A grey primary must give shades whose channels differ by at most 3, so no hue creeps
            // in.
            Assert.All(new[] { grey.Light, grey.Dark, grey.Shadow }, shade =>
                Assert.InRange(Math.Max(shade.R, Math.Max(shade.G, shade.B)) - Math.Min(shade.R, Math.Min(shade.G, shade.B)), 0, 3));
        }

        [Fact]
        public void J4_MovingPlayerPaintsTheTrailThatFadesAway()
        {
            Level level = LoadMap(Trail(""));
            VelocityTrail trail = Trails(level)[0];
            Player player = PlayerOf(level);
            player.Speed = new Vector2(300, 0);
            Step(level);
            // With no colors attribute the painted node is pure red.
            SimulationNode node = Node(trail, player.Center);
            Assert.Equal(new Color(255, 0, 0), node.color);
            Assert.InRange(node.opacity, 0.9f, 1f);
            // 24 px below is six nodes away and stays unpainted, so paint stays near the player.
            Assert.Equal(0f, Node(trail, player.Center + new Vector2(0, 24)).opacity);

            var before = Engine.Graphics.GraphicsDevice.DrawStats();
            level.Render();
            var after = Engine.Graphics.GraphicsDevice.DrawStats();
            Assert.True(after.Draws > before.Draws);
            Assert.True(after.LitVertices > before.LitVertices);
            // An unchanged BadDraws count means the render issued no invalid draw.
            Assert.Equal(before.BadDraws, after.BadDraws);

            player.Speed = Vector2.Zero;
            // Sixty frames at rest fade the node to zero, and the render after that adds no lit
            // vertices, so faded nodes are not drawn.
            Step(level, 60);
            Assert.Equal(0f, Node(trail, player.Center).opacity);
            before = Engine.Graphics.GraphicsDevice.DrawStats();
            level.Render();
            Assert.Equal(before.LitVertices, Engine.Graphics.GraphicsDevice.DrawStats().LitVertices);

            // Painted across the seam of two chunks at node 100: the left chunk's edge takes the right chunk's
            // colours in the same frame, so each lit node of that column is drawn twice.
            player.Position.X = 395;
            player.Speed = new Vector2(300, 0);
            Step(level);
            int lit = 0, seam = 0;
            // Node columns 90 to 109 bracket the seam at column 100, 400 px; seam counts the lit
            // nodes in that one column.
            for (int x = 90; x < 110; x++)
                for (int y = 10; y < 40; y++)
                    if (Node(trail, new Vector2(x * 4, y * 4)).opacity > 0) { lit++; if (x == 100) seam++; }
            Assert.True(seam > 0);
            before = Engine.Graphics.GraphicsDevice.DrawStats();
            level.Render();
            Assert.Equal(lit + seam, Engine.Graphics.GraphicsDevice.DrawStats().LitVertices - before.LitVertices);
        }

        [Fact]
        public void J5_TriggerChangesTheTrailsCarryingItsTag()
        {
            Settings.RainbowTrailEverywhere = true;
            // Trigger a covers x 60 to 76 and raises trail a's minimum speed to 5000, above the
            // player's 300.
            Level level = LoadMap(Trail("tag=\"a\"") + Trail("tag=\"b\""),
                "<evmeTor_x002F_ChangeVelocityTrailParamsTrigger x=\"60\" y=\"80\" width=\"16\" height=\"40\" tag=\"a\" playerMinSpeed=\"5000\" singleUse=\"true\"/>");
            Player player = PlayerOf(level);
            player.Speed = new Vector2(300, 0);
            // 14 frames carry the player through the trigger; because it is single-use it then
            // removes itself.
            Step(level, 14);
            Assert.Empty(level.Entities.OfType<Trigger>());
            VelocityTrail[] trails = Trails(level);
            Assert.Equal(0f, Node(trails.Single(t => t.Tags.Contains("a")), player.Center).opacity);
            Assert.True(Node(trails.Single(t => t.Tags.Contains("b")), player.Center).opacity > 0);
            // Trail b and the setting's trail do not carry tag a, so they keep painting.
            Assert.True(Node(trails.Single(t => t.addedBySetting), player.Center).opacity > 0);
        }

        [Fact]
        public void J6_RainbowSettingAddsAndRemovesOnlyItsOwnTrail()
        {
            Level level = LoadMap(Trail(""));
            Settings.RainbowTrailEverywhere = true;
            // Setting the flag a second time must not add a second trail.
            Settings.RainbowTrailEverywhere = true;
            // The map's own trail comes first and the setting's trail is appended after it.
            Assert.Equal(new[] { false, true }, Trails(level).Select(t => t.addedBySetting));
            Settings.RainbowTrailEverywhere = false;
            Assert.False(Assert.Single(Trails(level)).addedBySetting);

            // With no scene the setting has no level to change, so the next map must pick it up
            // when it loads.
            Engine.Scene = null;
            Settings.RainbowTrailEverywhere = true;
            Assert.Single(Trails(LoadMap("")), t => t.addedBySetting);
        }

        [Fact]
        public void J7_InvisibleEverythingDrawsOnlyThePlayerItsBodyAndTheTiles()
        {
            Level level = LoadMap("");
            // The dead body and the HUD-tagged tiles are kept types; the lamp is not.
            level.Add(new PlayerDeadBody());
            level.Add(new Lamp());
            level.Add(new SolidTiles { Tag = Tags.HUD });
            level.Entities.UpdateLists();
            Settings.InvisibleEverything = true;
            level.Render();
            Assert.Equal(new[] { "tilesets/scenery", "characters/player/idle00", "characters/player/death00" }, Drawn());
            Settings.InvisibleEverything = false;
            level.Render();
            Assert.Equal(new[] { "tilesets/scenery", "characters/player/idle00", "characters/player/death00", "lamp" }, Drawn());
        }

        [Fact]
        public void J8_OtherModsPulseThePlayer()
        {
            // Binds EvmeTorImports.DoPulseEffect to the mod's export before it is called.
            typeof(EvmeTorImports).ModInterop();
            Level level = LoadMap("");
            Player player = PlayerOf(level);
            Entity pulse = EvmeTorImports.DoPulseEffect(player);
            level.Entities.UpdateLists();
            Assert.Contains(Assert.IsType<PulseEffect>(pulse), level.Entities);

            level.Render();
            var target = RenderTargets.PulseEffectRenderTarget.Target;
            // The pulse target gets 21 draws, the last of them the player's sprite.
            Assert.Equal(21, target.Drawn.Count);
            Assert.Equal("characters/player/idle00", target.Drawn[^1].Texture.Name);
            var shown = Assert.Single(Engine.Graphics.GraphicsDevice.BackBuffer, d => d.Texture == target);
            // On its first frame the pulse is shown at scale 1 and full alpha.
            Assert.Equal((1f, 255), (shown.Scale.X, shown.Color.A));

            Step(level, 24);
            level.Render();
            shown = Assert.Single(Engine.Graphics.GraphicsDevice.BackBuffer, d => d.Texture == target);
            // After 24 frames it has grown and faded: scale between 1.5 and 1.99, alpha between
            // 200 and 230.
            Assert.InRange(shown.Scale.X, 1.5f, 1.99f);
            Assert.InRange(shown.Color.A, 200, 230);

            Step(level, 25);
            // After 49 frames in all the pulse has removed itself.
            Assert.DoesNotContain(pulse, level.Entities);

            player.Dead = true;
            Assert.Null(EvmeTorImports.DoPulseEffect(player));
            level.Entities.UpdateLists();
            Assert.Empty(level.Entities.OfType<PulseEffect>());
        }

        [Fact]
        public void J9_SpeedrunToolReturnsColorFieldsAsTheSameObject()
        {
            typeof(SpeedrunToolSaveLoad).ModInterop();
            Module.Unload();
            // Reloaded after the import is bound, so Load runs with the SpeedrunTool import in
            // place.
            Load();
            Assert.True(SpeedrunToolSaveLoad.ReturnsSameObject(typeof(VelocityTrail)));
            Assert.False(SpeedrunToolSaveLoad.ReturnsSameObject(typeof(Backdrop)));
            Module.Unload();
            // After Unload the trail type is no longer returned as the same object.
            Assert.False(SpeedrunToolSaveLoad.ReturnsSameObject(typeof(VelocityTrail)));
            Load();
        }

        [Fact]
        public void J10_SpawnClearsTheFieldAndATransitionMovesItsRange()
        {
            // Baseline for the live buffer count at the end.
            int buffers = Engine.Graphics.GraphicsDevice.DrawStats().LiveBuffers;
            Level level = LoadMap(Trail(""));
            VelocityTrail trail = Trails(level)[0];
            Player player = PlayerOf(level);
            Vector2 spawn = player.Center;
            player.Speed = new Vector2(300, 0);
            Step(level);
            // Removing and re-adding the player runs the level's removal and spawn paths, which
            // clear the field.
            void Respawn()
            {
                player.RemoveSelf();
                level.Entities.UpdateLists();
                level.Add(player);
                level.Entities.UpdateLists();
            }
            Respawn();
            Assert.Equal(0f, Node(trail, spawn).opacity);

            // Painted at the spawn, then left behind off screen: the new room's range no longer holds it.
            Step(level);
            // 1590 is 10 px short of room b at 1600; four frames carry the player across.
            player.Position.X = 1590;
            Step(level, 4);
            Assert.Equal("b", level.LevelData.Name);
            // The node at the spawn lies outside the range held for room b, so it reads as
            // unpainted.
            Assert.Equal(0f, Node(trail, spawn).opacity);
            Assert.True(Node(trail, player.Center).opacity > 0);
            var before = Engine.Graphics.GraphicsDevice.DrawStats();
            level.Render();
            var after = Engine.Graphics.GraphicsDevice.DrawStats();
            Assert.True(after.LitVertices > before.LitVertices);
            Assert.Equal(before.BadDraws, after.BadDraws);

            // The chunks the transition dropped were freed with it; the rest are freed on respawn.
            Respawn();
            // Back to the baseline: every chunk made during the test has been freed.
            Assert.Equal(buffers, Engine.Graphics.GraphicsDevice.DrawStats().LiveBuffers);
        }
    }
}

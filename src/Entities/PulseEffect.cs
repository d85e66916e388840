/*
 * Shows a brief expanding, fading copy of the player. The constructor snapshots the player's hair
 * nodes, border colour, sprite frame and placement relative to a 320 by 180 box centred on the
 * player. Before each frame's main rendering, the snapshot is redrawn into a shared render target.
 * Render then draws that target scaled about its centre with falling alpha. Update advances a 0 to
 * 1 timer and removes the entity once it passes 1.
 */
using Celeste.Mod.evmeTor.EfficientRendering;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.evmeTor.Entities {
    public class PulseEffect : Entity {
        private PulseEffectPlayerHairNode[] hair;
        private Player player;
        private MTexture playerTex;
        private Vector2 playerTexPos;
        private Vector2 playerTexScale;
        private bool playerTexFlipX;
        private Color hairBorderColor;

        private static readonly float AnimTime = 0.8f;
        /// <summary>
        /// Position is the top-left of this box, and Render uses half of it as the origin so
        /// scaling grows outward from the player.
        /// </summary>
        private static Vector2 RenderTargetSize { get => new Vector2(320f, 180f); }

        public PulseEffect(Player player) {
            Depth = -3;
            this.player = player;
            Position = player.Center - RenderTargetSize / 2;

            Add(new BeforeRenderHook(BeforeRender));
            PlayerHair hairInfo = player.Hair;
            int hairCount = hairInfo.Sprite.HasHair ? hairInfo.Sprite.HairCount : 0;
            hair = new PulseEffectPlayerHairNode[hairCount];
            hairBorderColor = hairInfo.Border * hairInfo.Alpha;
            for (int i = 0; i < hairCount; i++) {
                hair[i].tex = hairInfo.GetHairTexture(i);
                // Stored relative to Position so the snapshot can be drawn into the render target
                // with the box's corner at the origin.
                hair[i].pos = hairInfo.Nodes[i] - Position;
                hair[i].color = hairInfo.GetHairColor(i);
                hair[i].scale = hairInfo.GetHairScale(i);
            }

            playerTex = player.Sprite.Texture;
            playerTexFlipX = player.Facing == Facings.Left;

            playerTexScale = player.Sprite.Scale;
            // Multiplying X by the facing value mirrors the sprite when that value is negative.
            playerTexScale.X *= (int)player.Facing;
            // The fixed offset is multiplied by the scale, so a mirrored sprite shifts to the
            // correct side; Floor snaps the result to whole pixels.
            playerTexPos = (player.Sprite.RenderPosition + new Vector2(-16f, -32f) * playerTexScale - Position).Floor();
        }

        private Vector2 hairOrigin = new Vector2(5, 5);
        private float normalizedTimer = 0f;


        public override void Update() {
            base.Update();
            // With a frame time of 1/60 s each step adds about 0.0208, so the effect lasts roughly
            // 48 frames.
            normalizedTimer += Engine.DeltaTime / AnimTime;
            if (normalizedTimer > 1f)
                RemoveSelf();
        }

        private void BeforeRender() {
            Engine.Graphics.GraphicsDevice.SetRenderTarget(RenderTargets.PulseEffectRenderTarget);
            Engine.Graphics.GraphicsDevice.Clear(Color.Transparent);
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
            DrawImage();
            Draw.SpriteBatch.End();
        }

        public override void Render() {
            base.Render();

            // At a timer of 0.5, alpha is 1 - 0.125 = 0.875 and scale is 1 + QuadOut(0.65) =
            // 1.8775; scale reaches its cap of 2 at about 0.77 while alpha keeps fading.
            float alpha = 1 - Ease.CubeIn(normalizedTimer);
            float scale = 1 + Ease.QuadOut(Calc.Clamp(normalizedTimer * 1.3f, 0, 1));
            Draw.SpriteBatch.Draw(RenderTargets.PulseEffectRenderTarget, Position + RenderTargetSize / 2, null, Color.White * alpha, 0f, RenderTargetSize / 2, scale, SpriteEffects.None, 0f);
        }

        private void DrawImage() {
            for (int i = 0; i < hair.Length; i++) {
                // Four copies shifted one pixel left, right, up and down in the border colour
                // leave a one-pixel outline once the fill is drawn on top.
                hair[i].tex.Draw(hair[i].pos + new Vector2(-1, 0), hairOrigin, hairBorderColor, hair[i].scale);
                hair[i].tex.Draw(hair[i].pos + new Vector2(1, 0), hairOrigin, hairBorderColor, hair[i].scale);
                hair[i].tex.Draw(hair[i].pos + new Vector2(0, -1), hairOrigin, hairBorderColor, hair[i].scale);
                hair[i].tex.Draw(hair[i].pos + new Vector2(0, 1), hairOrigin, hairBorderColor, hair[i].scale);
            }
            // Filled in reverse so node 0 is drawn last and ends up on top, and the body is drawn
            // after all hair.
            for (int j = hair.Length - 1; j >= 0; j--) {
                hair[j].tex.Draw(hair[j].pos, hairOrigin, hair[j].color, hair[j].scale);
            }
            playerTex.Draw(playerTexPos, Vector2.Zero, Color.White, playerTexScale);
        }
    }
}

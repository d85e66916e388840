/*
 * Keeps an extra 320 by 180 gameplay buffer in step with the game's own buffers, creating it after
 * the originals are made and disposing it before they unload.
 */
using Celeste;
using Celeste.Mod.evmeTor.EfficientRendering;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.evmeTor.EfficientRendering
{
    public static class RenderTargets
    {
        internal static VirtualRenderTarget PulseEffectRenderTarget { get; private set; }

        internal static void OnGameplayBuffersCreate(On.Celeste.GameplayBuffers.orig_Create orig)
        {
            orig();
            PulseEffectRenderTarget = GameplayBuffers.Create(320, 180);
        }
        internal static void OnGameplayBuffersUnload(On.Celeste.GameplayBuffers.orig_Unload orig)
        {
            PulseEffectRenderTarget?.Dispose();
            // Clearing the reference makes a repeated unload skip disposal through the null check
            // above.
            PulseEffectRenderTarget = null;
            orig();
        }
    }
}

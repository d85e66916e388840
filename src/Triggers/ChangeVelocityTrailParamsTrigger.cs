/*
 * A trigger that, when the player enters, copies its trail settings into every VelocityTrail
 * backdrop in the level background. It skips trails that the global setting added, and, when a tag
 * is set, trails that lack that tag. With singleUse it removes itself after the first entry.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System.Runtime.CompilerServices;
using Celeste.Mod.Entities;
using Celeste.Mod.evmeTor.Backdrops;

namespace Celeste.Mod.evmeTor.Triggers
{
    [CustomEntity("evmeTor/ChangeVelocityTrailParamsTrigger")]
    public class ChangeVelocityTrailParamsTrigger : Trigger
    {
        private float colorCycleTime;
        private float fadeTime;
        private float trailSaturation = 1f;
        private float trailBrightness = 1f;
        private float playerMinSpeed = 80f;
        private float playerMaxSpeed = 300f;
        private float effectRadius;
        private string colors;
        private bool enableOffsceenUpdating;
        private bool singleUse;
        private string requiredTag;

        /// <summary>
        /// Each value from the constructor replaces the field initializers. Time values are kept at
        /// 0.016 or more, so they can never be zero. Saturation and brightness are kept between 0
        /// and 1, and speeds and radius are kept non-negative.
        /// </summary>
        public ChangeVelocityTrailParamsTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            colorCycleTime = Calc.Clamp(data.Float("colorCycleTime", 2f), 0.016f, 99999f);
            fadeTime = Calc.Clamp(data.Float("fadeTime", 1f), 0.016f, 99999f);
            trailSaturation = Calc.Clamp(data.Float("trailSaturation", 1.0f), 0, 1.0f);
            trailBrightness = Calc.Clamp(data.Float("trailBrightness", 1.0f), 0, 1.0f);
            playerMinSpeed = Calc.Clamp(data.Float("playerMinSpeed", 80f), 0, 1e11f);
            playerMaxSpeed = Calc.Clamp(data.Float("playerMaxSpeed", 300f), 0, 1e11f);
            effectRadius = Calc.Clamp(data.Float("effectRadius", 20f), 0, 1e11f);
            colors = data.Attr("colors", "");
            enableOffsceenUpdating = data.Bool("enableOffsceenUpdating", false);
            singleUse = data.Bool("singleUse", false);
            requiredTag = data.Attr("tag", "");
        }

        public override void OnEnter(Player player)
        {
            base.OnEnter(player);
            foreach (VelocityTrail trail in player.SceneAs<Level>().Background.GetEach<VelocityTrail>())
            {
                // The trail that the setting owns keeps its own parameters.
                if (trail.addedBySetting) continue;
                // An empty tag matches every trail.
                if (!string.IsNullOrEmpty(requiredTag) && !trail.Tags.Contains(requiredTag)) continue;
                trail.Set(colorCycleTime, fadeTime, trailSaturation, trailBrightness, playerMinSpeed, playerMaxSpeed, effectRadius, colors, enableOffsceenUpdating);
            }
            // Removal happens after the trails have been updated, so the single entry still
            // applies.
            if (singleUse) RemoveSelf();
        }

    }
}

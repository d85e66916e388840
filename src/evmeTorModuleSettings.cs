/*
 * Module settings: a rainbow-trail toggle that adds or removes a setting-owned VelocityTrail in
 * the current level when its value changes, and a flag that the module's entity render hook reads.
 */
using Celeste.Mod.evmeTor.Backdrops;
using Monocle;

namespace Celeste.Mod.evmeTor
{
    public class evmeTorModuleSettings : EverestModuleSettings
    {
        private bool _rainbowTrailEverywhere = false;
        public bool RainbowTrailEverywhere
        {
            get => _rainbowTrailEverywhere;
            set
            {
                // An unchanged value does nothing. If no Level is active, only the flag changes,
                // and the load hook applies it later.
                if (_rainbowTrailEverywhere == value) return;
                if (Engine.Scene is Level level)
                {
                    SetTrail(level, value);
                }
                _rainbowTrailEverywhere = value;
            }
        }

        public bool InvisibleEverything { get; set; } = false;

        internal void SetTrail(Level level, bool enabled)
        {
            // At most one setting-owned trail exists, because a new one is added only when this
            // search finds none.
            var trail = level.Background.Backdrops.Find(b => b is VelocityTrail vt && vt.addedBySetting) as VelocityTrail;
            if (trail is null)
            {
                if (enabled)
                    level.Background.Backdrops.Add(new VelocityTrail(addedBySetting: true));
            }
            else
            {
                if (!enabled)
                    level.Background.Backdrops.Remove(trail);
            }
        }
    }
}

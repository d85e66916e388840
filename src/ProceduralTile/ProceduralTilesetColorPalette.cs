/*
 * Derives a fixed set of shades from one primary colour. The constructor converts the primary to
 * hue, saturation and lightness once. Each shade property shifts those three values by its own
 * fixed amounts, converts back through the Windows shell HLS routine, and caches the result on
 * first access. Shades run from highlights, which are lighter and less saturated, through the
 * primary to shadows, which are darker and more saturated.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Runtime.InteropServices;

namespace Celeste.Mod.evmeTor.ProceduralTile
{
    public class ProceduralTilesetColorPalette
    {
        /// <summary>
        /// The Windows API conversion from HSL to an int (actually BGR)
        /// </summary>
        [DllImport("shlwapi.dll")]
        public static extern int ColorHLSToRGB(int H, int L, int S);


        /// <summary>
        /// Generates a color palette derived from the provided primary color.
        /// </summary>
        public ProceduralTilesetColorPalette(Color primary)
        {
            ColorToHSL(primary, out _hue, out _saturation, out _lightness);
            _primary = primary;
        }

        private Color? _highlightLight;
        private Color? _highlight;
        private Color? _highlightDark;
        private Color? _lighter;
        private Color? _light;
        private Color _primary;
        private Color? _dark;
        private Color? _darker;
        private Color? _shadowLight;
        private Color? _shadow;
        private Color? _shadowDark;
        private float _hue;
        private float _saturation;
        private float _lightness;

        public Color HighlightLight => _highlightLight ??= ShiftPrimary(0.03f, -0.5f, 0.20f);
        public Color Highlight => _highlight ??= ShiftPrimary(0.03f, -0.5f, 0.15f);
        public Color HighlightDark => _highlightDark ??= ShiftPrimary(0.03f, -0.5f, 0.10f);
        public Color Lighter => _lighter ??= ShiftPrimary(0.02f, -0.25f, 0.08f);
        public Color Light => _light ??= ShiftPrimary(0.005f, -0.15f, 0.04f);
        public Color Primary => _primary;
        public Color Dark => _dark ??= ShiftPrimary(-0.005f, 0f, -0.08f);
        public Color Darker => _darker ??= ShiftPrimary(-0.01f, 0.05f, -0.15f);
        public Color ShadowLight => _shadowLight ??= ShiftPrimary(-0.025f, 0.20f, -0.15f);
        public Color Shadow => _shadow ??= ShiftPrimary(-0.03f, 0.30f, -0.20f);
        public Color ShadowDark => _shadowDark ??= ShiftPrimary(-0.04f, 0.40f, -0.25f);


        private Color ShiftPrimary(float hueShift, float saturationShift, float lightnessShift) =>
            HSLToColor(
                Shift(_hue, hueShift),
                Shift(_saturation, saturationShift),
                Shift(_lightness, lightnessShift)
            );

        /// <summary>
        /// Negative shifts scale toward 0 and positive shifts move that fraction of the way to 1,
        /// so the result stays within 0–1. For example, lightness 0.5 with −0.2 gives 0.4, and with
        /// +0.2 gives 0.6. Values at the extremes come back as exactly 0 or 1, unshifted, so grey
        /// stays grey and black or white stay put.
        /// </summary>
        private static float Shift(float val, float shift)
        {
            if (val < 0.0001f) return 0f;
            if (val > 0.9999f) return 1f;
            return shift < 0f
                ? val * (1f + shift)
                : val + (1f - val) * shift;
        }

        public static void ColorToHSL(Color color, out float hue, out float saturation, out float lightness)
        {
            // Only R, G and B are read, so the colour's alpha has no effect on the palette. GetHue
            // yields degrees, scaled here to 0–1, and GetBrightness is the HSL lightness.
            System.Drawing.Color draw = System.Drawing.Color.FromArgb(color.R, color.G, color.B);
            hue = Math.Clamp(draw.GetHue() / 360f, 0f, 1f);
            if (float.IsNaN(hue)) hue = 0f;
            saturation = draw.GetSaturation();
            lightness = draw.GetBrightness();
        }

        public static Color HSLToColor(float hue, float saturation, float lightness)
        {
            // Each 0–1 value is mapped to 1–240 and truncated, e.g. lightness 0.5 gives 120.5,
            // which becomes 120. The routine takes its arguments in the order hue, lightness,
            // saturation.
            int bgr = ColorHLSToRGB(
                (int)Calc.ClampedMap(hue, 0, 1f, 1f, 240),
                (int)Calc.ClampedMap(lightness, 0, 1f, 1f, 240),
                (int)Calc.ClampedMap(saturation, 0, 1f, 1f, 240)
            );
            // The result is packed as 0x00BBGGRR: the lowest byte is red and the highest used byte
            // is blue.
            int r = (bgr >> 0) & 255;
            int g = (bgr >> 8) & 255;
            int b = (bgr >> 16) & 255;
            return new Color(r / 255f, g / 255f, b / 255f);
        }
    }
}

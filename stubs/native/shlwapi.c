/* Stand-in for Windows' shlwapi.dll: ColorHLSToRGB, the one function the mod calls.
 * Hue, luminance and saturation each 0..240 in; a COLORREF out, red in the low byte. */
#define HLSMAX 240
#define RGBMAX 255

static int hue_to_rgb(int n1, int n2, int hue)
{
    if (hue < 0) hue += HLSMAX;
    if (hue > HLSMAX) hue -= HLSMAX;
    if (hue < HLSMAX / 6) return n1 + ((n2 - n1) * hue + HLSMAX / 12) / (HLSMAX / 6);
    if (hue < HLSMAX / 2) return n2;
    if (hue < HLSMAX * 2 / 3) return n1 + ((n2 - n1) * (HLSMAX * 2 / 3 - hue) + HLSMAX / 12) / (HLSMAX / 6);
    return n1;
}

static int to_byte(int hls) { int v = (hls * RGBMAX + HLSMAX / 2) / HLSMAX; return v < 0 ? 0 : v > RGBMAX ? RGBMAX : v; }

int ColorHLSToRGB(int hue, int lum, int sat)
{
    int r, g, b;
    if (sat == 0) {
        r = g = b = to_byte(lum);
    } else {
        int m2 = lum <= HLSMAX / 2 ? (lum * (HLSMAX + sat) + HLSMAX / 2) / HLSMAX : lum + sat - (lum * sat + HLSMAX / 2) / HLSMAX;
        int m1 = 2 * lum - m2;
        r = to_byte(hue_to_rgb(m1, m2, hue + HLSMAX / 3));
        g = to_byte(hue_to_rgb(m1, m2, hue));
        b = to_byte(hue_to_rgb(m1, m2, hue - HLSMAX / 3));
    }
    return r | (g << 8) | (b << 16);
}

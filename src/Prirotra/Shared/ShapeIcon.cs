namespace Prirotra.Shared
{
    using System;
    using UnityEngine;

    // Procedural placeholder icons: a shape rendered as an alpha mask,
    // darkened slightly towards the edge and at the rim so stacked round
    // shapes don't read as flat discs. The image is supersampled by 4x4
    // so the edge is smooth, and the in-art edge band is kept thin so it
    // doesn't read as a heavy outline at small sizes.
    internal static class ShapeIcon
    {
        /// <summary>
        /// All buffers are Size*Size and indexed row-major as y * Size + x. At 100 pixels per unit
        /// the sprite is 1.28 units wide.
        /// </summary>
        const int Size = 128;
        /// <summary>
        /// Caps the edge-distance search, so depth never exceeds 16. The recess band (6 to 8) and
        /// the DeepNearby threshold (13) both lie below this cap.
        /// </summary>
        const int MaxDistance = 16;

        internal static Sprite Create(string name, Func<float, float, bool> inside)
        {
            float[] coverage = new float[Size * Size];

            // Supersampled coverage: sample at sub-pixel centres (x + (k + 0.5) / 4),
            // so edge pixels hold fractional coverage for the antialiased band.
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    int inCount = 0;
                    for (int j = 0; j < 4; j++)
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            if (inside(x + (i + 0.5f) / 4f, y + (j + 0.5f) / 4f))
                            {
                                inCount++;
                            }
                        }
                    }
                    // There are 16 samples per pixel, so coverage moves in steps of 1/16. For
                    // example, 8 samples inside gives 0.5, which becomes alpha 127.
                    coverage[y * Size + x] = inCount / 16f;
                }
            }

            float[] distance = new float[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Only covered pixels get a distance. Fully transparent pixels keep 0 and are
                    // never shaded.
                    distance[y * Size + x] = coverage[y * Size + x] > 0f
                        ? DistanceToEdge(coverage, x, y)
                        : 0f;
                }
            }

            Color32[] pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float cov = coverage[y * Size + x];
                    // Uncovered pixels become white, but their alpha is 0, so the colour only
                    // matters where bilinear filtering blends into them.
                    byte c = (byte)(Mathf.Clamp01(cov > 0f ? Shade(distance, x, y) : 1f) * 255);
                    pixels[y * Size + x] = new Color32(c, c, c, (byte)(cov * 255));
                }
            }

            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear; // smooth results when icons end up small
            // Clamp keeps bilinear sampling at one border from pulling in texels from the opposite
            // border.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(pixels);
            tex.Apply();

            // The pivot is at the centre, so the icon scales and rotates about its middle.
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            return sprite;
        }

        static float Shade(float[] distance, int x, int y)
        {
            // Perlin noise at two scales: broad patches for shape and a
            // fine grain for texture, with a slight darkening towards the
            // right.
            float broad = Mathf.PerlinNoise(x * 0.07f + 3.1f, y * 0.07f + 7.7f);
            float fine = Mathf.PerlinNoise(x * 0.19f + 11.3f, y * 0.19f + 1.9f);
            float mottle = broad * 0.6f + fine * 0.4f;
            // With no noise (mottle 0) at the left edge, d is 0.78. Towards the right edge the
            // second factor falls to 0.86, giving about 0.67.
            float d = Mathf.Lerp(0.78f, 1f, mottle) * Mathf.Lerp(1f, 0.86f, x / (float)Size);

            float depth = distance[y * Size + x];
            // At depth 0 the multiplier is 0.55, and at depth 1.25 it is 0.775. From 2.5 onwards
            // there is no edge darkening.
            if (depth < 2.5f)
            {
                // The in-art edge band is kept thin (~2px) so it doesn't
                // read as a heavy outline when the icon is shown small.
                d *= Mathf.Lerp(0.55f, 1f, depth / 2.5f);
            }
            else if (depth >= 6f && depth < 8f && DeepNearby(distance, x, y))
            {
                d *= 0.62f; // the boundary of a recess/hole
            }
            return d;
        }

        static bool DeepNearby(float[] distance, int x, int y)
        {
            // Checks an 11x11 window. Neighbours outside the image are ignored rather than treated
            // as deep.
            for (int j = -5; j <= 5; j++)
            {
                for (int i = -5; i <= 5; i++)
                {
                    int nx = x + i;
                    int ny = y + j;
                    if (nx >= 0 && ny >= 0 && nx < Size && ny < Size && distance[ny * Size + nx] >= 13f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        static float DistanceToEdge(float[] coverage, int x, int y)
        {
            // Search for the nearest cell that's (mostly) outside; cells
            // with less than half coverage count as outside.
            int best = MaxDistance * MaxDistance;
            for (int j = -MaxDistance; j <= MaxDistance; j++)
            {
                int ny = y + j;
                for (int i = -MaxDistance; i <= MaxDistance; i++)
                {
                    int d2 = i * i + j * j;
                    if (d2 >= best)
                    {
                        continue;
                    }
                    int nx = x + i;
                    // Cells beyond the image count as outside, so a shape touching the border gets
                    // an edge band there too.
                    if (nx < 0 || ny < 0 || nx >= Size || ny >= Size || coverage[ny * Size + nx] < 0.5f)
                    {
                        best = d2;
                    }
                }
            }
            return Mathf.Sqrt(best);
        }

        // x left/right, y bottom/top - widest at bottom when bottomLeft/Right are wider
        internal static bool Trapezoid(float x, float y, float bottom, float top,
            float bottomLeft, float bottomRight, float topLeft, float topRight)
        {
            if (y < bottom || y > top)
            {
                return false;
            }
            // t runs from 0 at bottom to 1 at top. Both bounds are inclusive.
            float t = (y - bottom) / (top - bottom);
            float left = Mathf.Lerp(bottomLeft, topLeft, t);
            float right = Mathf.Lerp(bottomRight, topRight, t);
            return x >= left && x <= right;
        }

        internal static bool Ellipse(float x, float y, float cx, float cy, float rx, float ry)
        {
            // rx and ry are radii. Points exactly on the ellipse count as inside.
            float dx = (x - cx) / rx;
            float dy = (y - cy) / ry;
            return dx * dx + dy * dy <= 1f;
        }
    }
}

/*
 * Numeric model of liquid in an upright cylinder whose local up vector is (nx, ny, nz).
 * VolumeBelow samples the base disc at 8 rings by 24 segments and measures what fraction of each
 * sample's vertical column lies below the plane dot(n, p) = plane. SurfacePlane inverts that by
 * bisection, and MaximumRetained places the plane at the rim's lowest lip. Volumes are fractions
 * of the full cylinder, and a Remaining of 1 corresponds to InitialFill.
 */
using System;

namespace CalsaRia;

internal static class CupMath
{
    internal const float InitialFill = .82f;
    private const int Rings = 8, Segments = 24;

    private static float Clamp01(float x) => Math.Max(0f, Math.Min(1f, x));

    internal static float VolumeBelow(float nx, float ny, float nz, float plane, float radius, float height)
    {
        double below = 0.0;
        for (int ring = 0; ring < Rings; ring++)
        {
            // Square-root spacing gives rings of equal area, so every sample carries equal weight.
            double r = radius * Math.Sqrt((ring + .5) / Rings);
            for (int segment = 0; segment < Segments; segment++)
            {
                double angle = (segment + .5) * Math.PI * 2.0 / Segments;
                double cx = nx * r * Math.Cos(angle) + nz * r * Math.Sin(angle);
                if (Math.Abs(ny) < .00001f)
                    below += cx <= plane ? 1.0 : 0.0;
                else
                {
                    // t is how far up the column the plane crosses; when ny is negative the column
                    // runs the other way, so the part below is 1 - t.
                    float t = Clamp01((float)((plane - cx) / (ny * height)));
                    below += ny > 0 ? t : 1f - t;
                }
            }
        }
        return (float)(below / (Rings * Segments));
    }

    internal static float MaximumRetained(float nx, float ny, float nz, float radius, float height)
    {
        // The lowest point of the open top rim: dot(n, top centre) minus the rim's horizontal
        // reach, radius times the length of (nx, nz).
        float offset = ny * height - radius * (float)Math.Sqrt(nx * nx + nz * nz);
        return Clamp01(VolumeBelow(nx, ny, nz, offset, radius, height) / InitialFill);
    }

    internal static float SurfacePlane(float nx, float ny, float nz, float radius, float height, float remaining)
    {
        float expansion = radius * (float)Math.Sqrt(nx * nx + nz * nz);
        float low = Math.Min(0f, ny * height) - expansion, high = Math.Max(0f, ny * height) + expansion;
        float target = Clamp01(remaining) * InitialFill;
        // 18 halvings narrow the bracket to about 1/262144 of its starting width.
        for (int i = 0; i < 18; i++)
        {
            float mid = (low + high) * .5f;
            if (VolumeBelow(nx, ny, nz, mid, radius, height) < target) low = mid; else high = mid;
        }
        return (low + high) * .5f;
    }

    /// <summary>
    /// Removes part of the excess above safe, scaled by step and faster when there is more excess,
    /// and never drops below safe; for example, remaining 0.8, safe 0.5 and step 0.1 give a loss of
    /// min(0.3, 0.1 * 0.66) = 0.066.
    /// </summary>
    internal static float Spill(ref float remaining, float safe, float step)
    {
        float available = Math.Max(0f, remaining - Clamp01(safe));
        float loss = Math.Min(available, Math.Max(0f, step) * (.12f + available * 1.8f));
        remaining = Clamp01(remaining - loss);
        return loss;
    }
}

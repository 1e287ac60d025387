using System;

namespace CreaturesCatch.Ball;

/// <summary>
/// How bright a ball's light burns, as a pure pulse over game time so the rhythm can be
/// tested. An empty ball burns steady and dim - a lamp you can carry. A full one breathes at
/// the held creature's heartbeat; a ball warming itself in a hut breathes faster and
/// swells wider.
/// </summary>
public static class BallGlowRules
{
    /// <summary>
    /// Full balls range about 0.8 to 1.7 and resting ones about 1.0 to 2.4, because the pulse peaks
    /// at 1.
    /// </summary>
    public const float EmptyIntensity = 0.5f;
    private const float FullBase = 0.8f;
    private const float FullBeat = 0.9f;
    private const float RestingBase = 1f;
    private const float RestingBeat = 1.4f; // resting balls throb harder: it is visible progress

    /// <summary>The brightness of the ball's glass: full tint when full, dimmed when empty.</summary>
    public static float GlassBrightness(bool full) => full ? 1f : 0.4f;

    /// <summary>One lub-dub, in seconds: slower for a steady creature, quicker for a ball
    /// that is healing.</summary>
    public static float BeatSeconds(bool resting) => resting ? 0.9f : 1.4f;

    /// <summary>Brightness at the given game time. An empty ball burns at
    /// <see cref="EmptyIntensity"/> whatever time it is - steady, like a lamp.</summary>
    public static float Intensity(float time, bool full, bool resting)
    {
        if (!full)
        {
            return EmptyIntensity;
        }

        float beat = BeatSeconds(resting);
        // C# % keeps the sign of the dividend, so the second modulo folds negative times into [0,
        // 1): time -0.35 with a 1.4 s beat gives 1.05 / 1.4 = 0.75.
        float phase = (time % beat + beat) % beat / beat;
        float pulse = Heartbeat(phase);
        return resting
            ? RestingBase + RestingBeat * pulse
            : FullBase + FullBeat * pulse;
    }

    /// <summary>A heartbeat: one strong lub shortly after the cycle opens, one weaker dub.</summary>
    private static float Heartbeat(float phase)
    {
        // Max, not a sum, so the overlapping lub and dub never push the pulse above 1.
        return Math.Max(Bump(phase, 0.08f), 0.6f * Bump(phase, 0.3f));
    }

    private static float Bump(float phase, float center)
    {
        // At 0.07 of a cycle from its centre a bump has fallen to e^-1, about 0.37.
        float t = (phase - center) / 0.07f;
        return (float)Math.Exp(-t * t);
    }
}

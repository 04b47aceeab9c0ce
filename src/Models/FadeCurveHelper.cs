namespace SoundFactory.Models;

public static class FadeCurveHelper
{
    /// <summary>Map a linear t (0-1) through the fade curve, returning the shaped value (0-1).</summary>
    public static float Evaluate(FadeCurve curve, float t)
    {
        // Out-of-range t is clamped. For SCurve, t=0.25 gives 0.0625, and both halves give 0.5 at
        // t=0.5, so the curve is continuous.
        t = Math.Clamp(t, 0f, 1f);
        return curve switch
        {
            FadeCurve.Linear => t,
            FadeCurve.Exponential => t * t * t,                       // slow start, fast end
            FadeCurve.Logarithmic => 1f - MathF.Pow(1f - t, 3f),      // fast start, slow end
            FadeCurve.SCurve => t < 0.5f
                ? 4f * t * t * t                                        // cubic ease-in-out first half
                : 1f - MathF.Pow(-2f * t + 2f, 3f) / 2f,               // cubic ease-in-out second half
            _ => t,
        };
    }
}

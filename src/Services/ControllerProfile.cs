/*
 * Describes one controller family's input tuning as init-only values, and shapes stick response
 * through ApplyCurve.
 */
using System;

namespace SoundFactory.Services;

public class ControllerProfile
{
    public ControllerFamily Family { get; init; }
    public bool TriggersNeedCalibration { get; init; } = false;
    public short DeadzoneLeft { get; init; } = 5500;
    public short DeadzoneRight { get; init; } = 5500;
    public double CurveLeft { get; init; } = 1.0;
    public double CurveRight { get; init; } = 1.0;
    public double CursorSpeedMultiplier { get; init; } = 1.0;
    public byte TriggerThreshold { get; init; } = 20;
    public ButtonLayout WinMMLayout { get; init; }
    public bool HasTouchpad { get; init; }
    public string Name { get; init; } = "Unknown Controller";

    /// <summary>
    /// Raises the magnitude to the selected stick's exponent, so curve 2.0 turns 0.5 into 0.25.
    /// Exponents within 0.01 of 1 return the input unchanged.
    /// </summary>
    public double ApplyCurve(double normalizedMag, bool isRightStick)
    {
        double n = isRightStick ? CurveRight : CurveLeft;
        if (Math.Abs(n - 1.0) < 0.01) return normalizedMag;
        return Math.Pow(normalizedMag, n);
    }
}

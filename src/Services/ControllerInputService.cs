/*
 * Enumerates gamepad buttons, controller hardware families and on-screen button layouts for input
 * handling.
 */
namespace SoundFactory.Services;

public enum GamepadButton
{
    A, B, X, Y,
    DPadUp, DPadDown, DPadLeft, DPadRight,
    LeftShoulder, RightShoulder,
    Start, Back,
    LeftThumb, RightThumb,
    TouchpadClick,
}

public enum ControllerFamily { Xbox, PlayStation, HandheldPC, Nintendo, Generic }
public enum ButtonLayout { Xbox, PlayStation, Nintendo }

/*
 * Maps a USB vendor ID and product ID pair to a preset ControllerProfile holding deadzones,
 * response curves, cursor speed, trigger threshold, button layout and touchpad flag. Two static
 * tables are filled once when the class is first used: one keyed by the exact vendor/product pair
 * and one keyed by vendor alone. GetProfile searches them in that order and falls back to
 * DefaultProfile, so every input yields a profile and no null is returned. No shown code writes to
 * the tables after initialization; callers only read them through GetProfile.
 */
using System.Collections.Generic;

namespace SoundFactory.Services;

/// <summary>
/// Curated device profiles for known gamepads. Values are tuned so that
/// renderer/mapper behave naturally out of the box; user overrides still apply.
/// </summary>
public static class ControllerDatabase
{
    // Common USB VIDs
    public const ushort VID_MICROSOFT   = 0x045E;
    /// <summary>
    /// Vendor IDs are compared as raw 16-bit numbers, so two constants holding the same value
    /// select the same table entries.
    /// </summary>
    public const ushort VID_SONY        = 0x054C;
    public const ushort VID_NINTENDO    = 0x057E;
    public const ushort VID_ASUS        = 0x0B05;
    public const ushort VID_LENOVO      = 0x17EF;
    public const ushort VID_VALVE       = 0x28DE;
    public const ushort VID_MSI         = 0x0DB0;
    public const ushort VID_AYANEO      = 0x045E;
    public const ushort VID_GPD         = 0x2F24;
    public const ushort VID_HORI        = 0x0F0D;
    public const ushort VID_RAZER       = 0x1532;
    public const ushort VID_8BITDO      = 0x2DC8;
    public const ushort VID_POWERAGG    = 0x20D6;

    // Selected PIDs
    public const ushort PID_DUALSENSE        = 0x0CE6;
    /// <summary>
    /// A product ID only means something together with a vendor ID; the same number under another
    /// vendor forms a different key in the exact table.
    /// </summary>
    public const ushort PID_DUALSENSE_EDGE   = 0x0DF2;
    public const ushort PID_DUALSHOCK4_V1    = 0x05C4;
    public const ushort PID_DUALSHOCK4_V2    = 0x09CC;
    public const ushort PID_XBOX_ONE         = 0x02FF;
    public const ushort PID_XBOX_SERIES      = 0x0B13;
    public const ushort PID_XBOX_ELITE_2     = 0x0B05;
    public const ushort PID_XBOX_ADAPTIVE    = 0x0B0A;
    public const ushort PID_STEAM_DECK       = 0x1205;
    public const ushort PID_STEAM_CTRL       = 0x1142;
    public const ushort PID_SWITCH_PRO       = 0x2009;

    /// <summary>
    /// Keyed by the (vendor, product) value tuple, whose equality compares both members, so an
    /// entry matches only when both IDs are equal. Entries use indexer assignment, so a repeated
    /// key would replace the earlier entry rather than throw during type initialization. Properties
    /// left out of an entry keep whatever defaults ControllerProfile defines, which is why entries
    /// differ in which fields they set.
    /// </summary>
    private static readonly Dictionary<(ushort vid, ushort pid), ControllerProfile> _exactProfiles = new()
    {
        // Sony
        [(VID_SONY, PID_DUALSENSE)] = new ControllerProfile
        {
            Name = "DualSense", Family = ControllerFamily.PlayStation,
            DeadzoneLeft = 5000, DeadzoneRight = 5000,
            CurveLeft = 1.0, CurveRight = 1.0, CursorSpeedMultiplier = 1.0,
            TriggerThreshold = 15, TriggersNeedCalibration = true,
            WinMMLayout = ButtonLayout.PlayStation, HasTouchpad = true,
        },
        [(VID_SONY, PID_DUALSENSE_EDGE)] = new ControllerProfile
        {
            Name = "DualSense Edge", Family = ControllerFamily.PlayStation,
            DeadzoneLeft = 4000, DeadzoneRight = 4000,
            CurveLeft = 1.0, CurveRight = 1.0, CursorSpeedMultiplier = 1.05,
            TriggerThreshold = 10, TriggersNeedCalibration = true,
            WinMMLayout = ButtonLayout.PlayStation, HasTouchpad = true,
        },
        [(VID_SONY, PID_DUALSHOCK4_V1)] = new ControllerProfile
        {
            Name = "DualShock 4", Family = ControllerFamily.PlayStation,
            DeadzoneLeft = 5500, DeadzoneRight = 5500,
            CurveLeft = 1.0, CurveRight = 1.0,
            TriggerThreshold = 20, TriggersNeedCalibration = true,
            WinMMLayout = ButtonLayout.PlayStation, HasTouchpad = true,
        },
        [(VID_SONY, PID_DUALSHOCK4_V2)] = new ControllerProfile
        {
            Name = "DualShock 4 v2", Family = ControllerFamily.PlayStation,
            DeadzoneLeft = 5500, DeadzoneRight = 5500,
            CurveLeft = 1.0, CurveRight = 1.0,
            TriggerThreshold = 20, TriggersNeedCalibration = true,
            WinMMLayout = ButtonLayout.PlayStation, HasTouchpad = true,
        },

        // Microsoft / Xbox
        [(VID_MICROSOFT, PID_XBOX_SERIES)] = new ControllerProfile
        {
            Name = "Xbox Series Controller", Family = ControllerFamily.Xbox,
            DeadzoneLeft = 5500, DeadzoneRight = 5500,
            CurveLeft = 1.0, CurveRight = 1.0,
        },
        [(VID_MICROSOFT, PID_XBOX_ELITE_2)] = new ControllerProfile
        {
            Name = "Xbox Elite 2", Family = ControllerFamily.Xbox,
            DeadzoneLeft = 3500, DeadzoneRight = 3500,
            CurveLeft = 1.0, CurveRight = 1.0,
            CursorSpeedMultiplier = 1.1, TriggerThreshold = 10,
        },

        // Steam Deck / Valve
        [(VID_VALVE, PID_STEAM_DECK)] = new ControllerProfile
        {
            Name = "Steam Deck", Family = ControllerFamily.HandheldPC,
            DeadzoneLeft = 5000, DeadzoneRight = 5000,
            CurveLeft = 1.10, CurveRight = 1.10,
            CursorSpeedMultiplier = 1.0,
        },

        // Nintendo
        [(VID_NINTENDO, PID_SWITCH_PRO)] = new ControllerProfile
        {
            Name = "Switch Pro Controller", Family = ControllerFamily.Nintendo,
            DeadzoneLeft = 6000, DeadzoneRight = 6000,
            CurveLeft = 1.0, CurveRight = 1.0,
            WinMMLayout = ButtonLayout.Nintendo,
        },
    };

    /// <summary>
    /// Consulted only when the exact pair is absent, so each entry covers every other product of
    /// that vendor. For vendors also in the exact table (VID_SONY, VID_NINTENDO, VID_VALVE) these
    /// entries apply only to their unlisted products; for example (VID_VALVE, PID_STEAM_CTRL) has
    /// no exact entry and lands here with curves of 1.10. VID_MICROSOFT has no entry here, so its
    /// unlisted products go to DefaultProfile.
    /// </summary>
    private static readonly Dictionary<ushort, ControllerProfile> _vendorProfiles = new()
    {
        // ASUS — make sure ASUS ROG handhelds get gamepad-friendly deadzones
        [VID_ASUS] = new ControllerProfile
        {
            Name = "ASUS ROG Controller",
            Family = ControllerFamily.HandheldPC,
            DeadzoneLeft = 5000, DeadzoneRight = 5000,
            CurveLeft = 1.0, CurveRight = 1.0,
            CursorSpeedMultiplier = 1.0,
        },
        // Lenovo Legion Go / Go S
        [VID_LENOVO] = new ControllerProfile
        {
            Name = "Lenovo Legion Controller",
            Family = ControllerFamily.HandheldPC,
            DeadzoneLeft = 5000, DeadzoneRight = 5000,
            CurveLeft = 1.0, CurveRight = 1.0,
            CursorSpeedMultiplier = 1.0,
        },
        // Valve (Steam Deck, Steam Controller)
        [VID_VALVE] = new ControllerProfile
        {
            Name = "Valve Controller",
            Family = ControllerFamily.HandheldPC,
            DeadzoneLeft = 5000, DeadzoneRight = 5000,
            CurveLeft = 1.10, CurveRight = 1.10,
        },
        // GPD / AYA / low-power handhelds slightly tighter deadzone
        [VID_GPD] = new ControllerProfile
        {
            Name = "GPD Controller",
            Family = ControllerFamily.HandheldPC,
            DeadzoneLeft = 5500, DeadzoneRight = 5500,
            CurveLeft = 1.0, CurveRight = 1.0,
        },
        // Sony (if model not in exact list)
        [VID_SONY] = new ControllerProfile
        {
            Name = "Sony Controller",
            Family = ControllerFamily.PlayStation,
            DeadzoneLeft = 5500, DeadzoneRight = 5500,
            TriggersNeedCalibration = true,
            WinMMLayout = ButtonLayout.PlayStation,
            HasTouchpad = true,
        },
        // Nintendo
        [VID_NINTENDO] = new ControllerProfile
        {
            Name = "Nintendo Controller",
            Family = ControllerFamily.Nintendo,
            DeadzoneLeft = 6000, DeadzoneRight = 6000,
            WinMMLayout = ButtonLayout.Nintendo,
        },
        // 8BitDo — XInput family with standard settings
        [VID_8BITDO] = new ControllerProfile
        {
            Name = "8BitDo Controller",
            Family = ControllerFamily.Xbox,
            DeadzoneLeft = 5000, DeadzoneRight = 5000,
        },
        // HORI
        [VID_HORI] = new ControllerProfile
        {
            Name = "HORI Controller",
            Family = ControllerFamily.Xbox,
            DeadzoneLeft = 5500, DeadzoneRight = 5500,
        },
        // Razer
        [VID_RAZER] = new ControllerProfile
        {
            Name = "Razer Controller",
            Family = ControllerFamily.Xbox,
            DeadzoneLeft = 4500, DeadzoneRight = 4500,
            CursorSpeedMultiplier = 1.05,
        },
    };

    /// <summary>
    /// Returned for any pair that matches neither table. It sets only name, family, deadzones and
    /// curves; every other property comes from ControllerProfile's defaults.
    /// </summary>
    public static ControllerProfile DefaultProfile { get; } = new()
    {
        Name = "Xbox Controller",
        Family = ControllerFamily.Xbox,
        DeadzoneLeft = 5500, DeadzoneRight = 5500,
        CurveLeft = 1.0, CurveRight = 1.0,
    };

    /// <summary>
    /// Resolves from most to least specific and returns at the first hit, so a vendor entry can
    /// never shadow an exact one.
    /// </summary>
    public static ControllerProfile GetProfile(ushort vendorId, ushort productId)
    {
        // Example: (VID_SONY, PID_DUALSENSE_EDGE) stops here with deadzones of 4000 and a trigger
        // threshold of 10.
        if (_exactProfiles.TryGetValue((vendorId, productId), out var exact))
            return exact;
        // Example: VID_SONY with a product missing from the exact table stops here with deadzones
        // of 5500.
        if (_vendorProfiles.TryGetValue(vendorId, out var byVendor))
            return byVendor;
        // Reached for any vendor absent from both tables, including VID_MICROSOFT products such as
        // PID_XBOX_ONE that have no exact entry.
        return DefaultProfile;
    }
}

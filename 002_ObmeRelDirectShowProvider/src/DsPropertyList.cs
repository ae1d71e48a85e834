/*
 * Names the camera settings, each matched case-insensitively by name against the handle's
 * properties.
 */
namespace ObmeRel.DirectShowProvider
{
    internal enum DsPropertyList
    {
        Brightness,
        Contrast,
        Hue,
        Saturation,
        Sharpness,
        Gamma,
        ColorEnable,
        WhiteBalance,
        BacklightCompensation,
        Gain,
        Exposure,
        PixelClock
    }
}

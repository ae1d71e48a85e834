namespace ObmeRel.Tools.Wrappers
{
    /// <summary>
    /// Corner refinement used when detecting fiducials.
    /// </summary>
    public enum FiducialCornerRefinementMethod
    {
        None = 0,
        SubPixel = 1,
        Contour = 2
    }

    /// <summary>
    /// Dictionary used when detecting fiducials.
    /// </summary>
    public enum FiducialDictionaryConfiguration
    {
        Dict4X4_250 = 0,
        Dict5X5_250 = 1,
        Dict6X6_250 = 2,
        Dict7X7_250 = 3,
        Dict7X7_1000 = 4
    }

    /// <summary>
    /// Image layer a tool works on.
    /// </summary>
    public enum LayerType
    {
        Monochrome = 0,
        Red = 1,
        Green = 2,
        Blue = 3
    }

    /// <summary>
    /// Camera properties that can be adjusted.
    /// </summary>
    public enum PeakPropertyList
    {
        Brightness = 0,
        Contrast = 1,
        Hue = 2,
        Saturation = 3,
        Sharpness = 4,
        Gamma = 5,
        ColorEnable = 6,
        WhiteBalance = 7,
        Offset = 8,
        GainBoost = 9,
        MasterGain = 10,
        RedGain = 11,
        GreenGain = 12,
        BlueGain = 13,
        PixelClock = 14,
        Exposure = 15,
        Focus = 16,
        Zoom = 17
    }

    /// <summary>
    /// Colour used to draw results.
    /// </summary>
    public enum ResultColor
    {
        Gold = 0,
        Blue = 1,
        Violet = 2,
        Red = 3,
        Black = 4,
        White = 5
    }
}

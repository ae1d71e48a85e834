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
        White = 5,
        None = 6,
        Green = 7
    }

    /// <summary>
    /// FiducialLocator's sData slots; the rectangle is the marker's first and third corner.
    /// </summary>
    public enum FiducialLocatorResult
    {
        AverageWhite = FiducialLocator.specialData_WhiteIntensity,
        AverageBlack = FiducialLocator.specialData_BlackIntensity,
        RectLeftX = FiducialLocator.specialData_Corner1X,
        RectTopY = FiducialLocator.specialData_Corner1Y,
        RectRightX = FiducialLocator.specialData_Corner3X,
        RectBottomY = FiducialLocator.specialData_Corner3Y
    }

    /// <summary>
    /// SharpnessDetector's sData slot.
    /// </summary>
    public enum SharpnessDetectorResult
    {
        Sharpness = SharpnessDetector.specialData_Sharpness
    }

    /// <summary>
    /// FindMid's two line fitters.
    /// </summary>
    public enum LineIndex
    {
        LEFT = 0,
        RIGHT = 1
    }

    /// <summary>
    /// Classifier's prediction; the values are the training labels.
    /// </summary>
    public enum DetectionResult
    {
        NotFound = 0,
        Found = 1
    }

    /// <summary>
    /// Bits of Classifier's result display mask.
    /// </summary>
    public enum ResultsToDisplay
    {
        Rotation = 0,
        ReferenceLine = 1
    }
}

// Replacement for Emgu.CV's enums (Emgu.CV.CvEnum), written for this program: the values the code uses, with OpenCV's numbers.
namespace Emgu.CV.CvEnum
{
    public enum BorderType
    {
        Constant = 0,
        Replicate = 1,
        Reflect101 = 4,
        Default = 4,
    }

    public enum ChainApproxMethod
    {
        ChainApproxSimple = 2,
    }

    public enum CmpType
    {
        Equal = 0,
    }

    public enum ColorConversion
    {
        Bgr2Rgb = 4,
        Bgr2Gray = 6,
        Gray2Bgr = 8,
        Bgr2Hsv = 40,
        Bgr2Lab = 44,
        Lab2Bgr = 56,
    }

    /// <summary>Columns of the statistics of ConnectedComponentsWithStats.</summary>
    public enum ConnectedComponentsTypes
    {
        Area = 4,
    }

    public enum DepthType
    {
        Cv8U = 0,
        Cv32S = 4,
        Cv32F = 5,
    }

    public enum ElementShape
    {
        Rectangle = 0,
        Ellipse = 2,
    }

    public enum FlipType
    {
        /// <summary>Mirror left to right (about the vertical axis).</summary>
        Horizontal = 1,
    }

    public enum ImreadModes
    {
        Unchanged = -1,
        Color = 1,
    }

    public enum InpaintType
    {
        Telea = 1,
    }

    public enum Inter
    {
        Linear = 1,
        Lanczos4 = 4,
    }

    public enum LineType
    {
        EightConnected = 8,
    }

    public enum MorphOp
    {
        Erode = 0,
        Dilate = 1,
        Open = 2,
        Close = 3,
    }

    public enum NormType
    {
        L2 = 4,
    }

    public enum RetrType
    {
        External = 0,
        Ccomp = 2,
    }

    public enum TemplateMatchingType
    {
        CcoeffNormed = 5,
    }

    public enum ThresholdType
    {
        Binary = 0,
        BinaryInv = 1,
    }

    /// <summary>Warp flags, OR-ed into the interpolation.</summary>
    public enum Warp
    {
        Default = 0,
    }
}

// Replacement for the VIS 4 imaging library (namespace ObmeRel), written for this program: its
// rectangle structs and display enum.
namespace ObmeRel
{
    /// <summary>A rectangle rotated by dAngle degrees about its centre dCenter[0], dCenter[1].</summary>
    public struct vbVsToolRect
    {
        public double[] dCenter;
        public double dWidth;
        public double dHeight;
        public double dAngle;
    }

    /// <summary>An axis-aligned pixel rectangle: corner (iX, iY) and its extent.</summary>
    public struct vbVsImRect
    {
        public int iX;
        public int iY;
        public int iWidth;
        public int iHeight;
    }

    /// <summary>How a class shows its graphics; the service has no display, so nothing reads it back.</summary>
    public enum DisplayMode
    {
        NONE = 0,
        SHOW_ORIGINAL_IMAGE = 1,
        DISPLAY_ALL_IMAGES = 2,
        SHOW_SOME_POINTS = 3,
        VISIONDISPLAYTOOL = 4,
        DISPLAY_HIDE = 100,
    }
}

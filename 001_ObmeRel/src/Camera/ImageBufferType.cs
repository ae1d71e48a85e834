using System;

namespace ObmeRel.Camera
{
    /// <summary>
    /// Used for reading/writing into a camera device.
    /// </summary>
    [Flags]
    public enum ImageBufferType
    {
        /// <summary>
        /// These values are 0, 1 and 2 rather than powers of two, so combining them with bitwise OR
        /// does not give distinct flags. For example, Vis4 OR Mat equals 3.
        /// </summary>
        None,   //No access.
        Vis4,   //Bitmap image.
        Mat     //OpenCV 'Mat'.
    }
}

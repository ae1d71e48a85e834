// Stand-in for the DirectShow camera device library (namespace Ralvenia.DirectShow), written for this program: DirectShow and its cameras are absent here, so the scanner lists one generated stand-in camera.
using System.Collections.Generic;

namespace Ralvenia.DirectShow
{
    /// <summary>An image format a camera offers at a resolution; only its name is read.</summary>
    public enum DSImageType { RGB24, YUY2 }

    /// <summary>One frame size a camera offers, with its image formats.</summary>
    public class DSResolution
    {
        internal DSResolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }

        public IEnumerable<DSImageType> ImageTypes { get; } = new[] { DSImageType.RGB24, DSImageType.YUY2 };
    }

    /// <summary>A camera found by the scanner.</summary>
    public class DSCameraInfo
    {
        public string FriendlyName { get; internal set; }

        public string DevicePath { get; internal set; }

        public IEnumerable<DSResolution> Resolutions { get; internal set; }
    }

    /// <summary>Lists the capture devices: here the one stand-in camera.</summary>
    public class CameraScanner
    {
        /// <summary>Friendly name of the stand-in camera.</summary>
        private const string StandInName = "Stand-in Camera";

        public IEnumerable<DSCameraInfo> Scan()
        {
            return new[]
            {
                new DSCameraInfo
                {
                    FriendlyName = StandInName,
                    DevicePath = "standin:0",
                    Resolutions = new[] { new DSResolution(640, 480), new DSResolution(1280, 720), new DSResolution(320, 240) },
                },
            };
        }
    }
}

// Stand-in for the DirectShow camera device library (namespace Ralvenia.DirectShow), written for this program: an open stand-in camera that generates its frames and holds its settings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralvenia.DirectShow
{
    /// <summary>A camera setting, found by name; auto mode holds only where the setting can take it.</summary>
    public abstract class DSCameraProperty
    {
        private bool autoMode;

        protected DSCameraProperty(string name, bool canAuto)
        {
            Name = name;
            CanAuto = canAuto;
        }

        public string Name { get; }

        public bool CanAuto { get; }

        public bool IsAutoMode() => autoMode;

        public void SetAutoMode(bool auto) => autoMode = auto && CanAuto;
    }

    /// <summary>An integer setting; values are kept within Min..Max.</summary>
    public class DSCameraPropertyRange : DSCameraProperty
    {
        private int value;

        internal DSCameraPropertyRange(string name, int min, int max, int value, bool canAuto = false) : base(name, canAuto)
        {
            Min = min;
            Max = max;
            Value = value;
        }

        public int Min { get; }

        public int Max { get; }

        public int Value
        {
            get => value;
            set => this.value = Math.Max(Min, Math.Min(Max, value));
        }
    }

    /// <summary>An on/off setting.</summary>
    public class DSCameraPropertyBoolean : DSCameraProperty
    {
        internal DSCameraPropertyBoolean(string name, bool value) : base(name, false)
        {
            Value = value;
        }

        public bool Value { get; set; }
    }

    /// <summary>A setting chosen from a list of values by index; the index is kept within the list.</summary>
    public class DSCameraPropertyDoubleList : DSCameraProperty
    {
        private int index;

        internal DSCameraPropertyDoubleList(string name, double[] values, int index) : base(name, false)
        {
            Values = values;
            Index = index;
        }

        public double[] Values { get; }

        public int Index
        {
            get => index;
            set => index = Math.Max(0, Math.Min(Values.Length - 1, value));
        }
    }

    /// <summary>
    /// The stand-in camera opened at one of its resolutions. Each read of FrameImage is the next frame, packed
    /// 3 bytes per pixel (blue, green, red when IsBGR, else red, green, blue), top row first: a colour ramp
    /// with a white square that moves 8 pixels to the right per frame.
    /// </summary>
    public class DSCameraHandle : IDisposable
    {
        private int frameNumber;
        private bool closed;

        public DSCameraHandle(string friendlyName, int width, int height)
        {
            if (!new CameraScanner().Scan().Any(c => c.FriendlyName == friendlyName && c.Resolutions.Any(r => r.Width == width && r.Height == height)))
            {
                throw new ArgumentException("No camera " + friendlyName + " with resolution " + width + "x" + height);
            }

            FrameWidth = width;
            FrameHeight = height;
            Properties = new List<DSCameraProperty>
            {
                new DSCameraPropertyRange("Brightness", 0, 255, 128),
                new DSCameraPropertyRange("Contrast", 0, 255, 32),
                new DSCameraPropertyRange("Hue", -180, 180, 0),
                new DSCameraPropertyRange("Saturation", 0, 255, 64),
                new DSCameraPropertyRange("Sharpness", 0, 7, 3),
                new DSCameraPropertyRange("Gamma", 1, 10, 5),
                new DSCameraPropertyBoolean("ColorEnable", true),
                new DSCameraPropertyRange("WhiteBalance", 2800, 6500, 4600, true),
                new DSCameraPropertyRange("BacklightCompensation", 0, 2, 1),
                new DSCameraPropertyRange("Gain", 0, 100, 1, true),
                new DSCameraPropertyRange("Exposure", 0, 15, 5, true),
                new DSCameraPropertyDoubleList("PixelClock", new[] { 24.0, 48.0, 96.0 }, 1),
            };
        }

        public bool IsBGR { get; set; }

        public int FrameWidth { get; }

        public int FrameHeight { get; }

        public IEnumerable<DSCameraProperty> Properties { get; }

        public byte[] FrameImage
        {
            get
            {
                if (closed)
                {
                    throw new InvalidOperationException("The camera is closed");
                }

                var frame = new byte[FrameWidth * FrameHeight * 3];
                var side = Math.Min(FrameWidth, FrameHeight) / 4;
                var left = frameNumber++ * 8 % (FrameWidth - side);
                var top = (FrameHeight - side) / 2;
                var blue = IsBGR ? 0 : 2;
                for (int y = 0, i = 0; y < FrameHeight; y++)
                {
                    for (var x = 0; x < FrameWidth; x++, i += 3)
                    {
                        var inSquare = x >= left && x < left + side && y >= top && y < top + side;
                        frame[i + blue] = inSquare ? (byte)255 : (byte)(x * 255 / FrameWidth);
                        frame[i + 1] = inSquare ? (byte)255 : (byte)(y * 255 / FrameHeight);
                        frame[i + 2 - blue] = inSquare ? (byte)255 : (byte)64;
                    }
                }

                return frame;
            }
        }

        /// <summary>Stops the camera; no frames come after it.</summary>
        public void Close() => closed = true;

        public void Dispose() => Close();
    }
}

/*
 * Holds one width and height a camera offers, along with a list of format strings added after
 * construction. Formats returns a copy, so callers cannot change the stored list.
 */
using System.Collections.Generic;
using Ralvenia.Common.Core.Util;

namespace ObmeRel.Camera
{
    public class CameraResolution
    {
        private readonly List<string> formats;

        public int Width { get; }
        public int Height { get; }

        public string[] Formats => formats.ToArray();

        public CameraResolution(int width, int height)
        {
            formats = new List<string>();

            Width = width;
            Height = height;
        }

        public void AddFormat(string value)
        {
            formats.Add(value);
        }

        public override string ToString()
        {
            // Joins width and height with an x, so a width of 1280 and a height of 720 become
            // 1280x720.
            return StringUtils.ToString(Width) + "x" + StringUtils.ToString(Height);
        }
    }
}

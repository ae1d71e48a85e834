// Replacement for the VIS 4 imaging library (namespace ObmeRel), written for this program: setting and storing an image's calibration.
using System.Globalization;
using System.IO;
using System.Linq;

namespace ObmeRel
{
    /// <summary>Sets an image's calibration by mode.</summary>
    public class Calibrate
    {
        private readonly long image;

        /// <summary>Mode 0, the only one the program uses, restores the default calibration (world units are pixels).</summary>
        public Calibrate(long oCamImage, int mode)
        {
            image = oCamImage;
        }

        /// <summary>Returns 0.</summary>
        public int DoIt()
        {
            ImagePlane.FromHandle(image).Store.SetCalibration(ImageStore.Identity());
            return 0;
        }
    }

    /// <summary>Stores an image's calibration in a file.</summary>
    public class CalibLoadStore
    {
        /// <summary>
        /// Writes the calibration as text: a "PixelToMM" line and the 3x3 pixel-to-world matrix a
        /// row a line, the same for "MMToPixel", then "PixelSize" and the x and y pixel sizes.
        /// Returns 0.
        /// </summary>
        public int SaveCalib(long oCamImage, string file)
        {
            var store = ImagePlane.FromHandle(oCamImage).Store;
            string Row(params double[] values) => string.Join(" ", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
            var lines = new[] { "PixelToMM" }
                .Concat(Enumerable.Range(0, 3).Select(r => Row(store.PixelToMM[r, 0], store.PixelToMM[r, 1], store.PixelToMM[r, 2])))
                .Concat(new[] { "MMToPixel" })
                .Concat(Enumerable.Range(0, 3).Select(r => Row(store.MMToPixel[r, 0], store.MMToPixel[r, 1], store.MMToPixel[r, 2])))
                .Concat(new[] { "PixelSize", Row(store.XPixelSize, store.YPixelSize) });
            File.WriteAllLines(file, lines);
            return 0;
        }
    }
}

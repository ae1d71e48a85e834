using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Ralvenia.Common.Core.Util;

namespace ObmeRel.System.Commands.ObjectFinder
{
    /// <summary>
    /// Class used to hold the template parameters.
    /// </summary>
    internal class ObjectFinderParameters
    {
        #region Readonly

        /// <summary>
        /// Holds the default file extension for template parameters.
        /// </summary>
        public const string DefaultFileExtension = ".parameters";

        #endregion

        #region Public Static Methods

        /// <summary>
        /// Loads the template parameters from an XML file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        public static ObjectFinderParameters Load(string filePath)
        {
            // Starting from a default instance gives every property a value even when optional
            // elements are absent.
            ObjectFinderParameters result = new ObjectFinderParameters();

            XDocument document = XDocument.Load(filePath);
            // Both elements are required: First throws InvalidOperationException when a file has
            // no CoarseImageReductionRatio or CameraNumber under Template.
            result.CoarseImageReductionRatio = NumberUtils.ConvertToDouble(document.Descendants("Template").Elements("CoarseImageReductionRatio").First().Value);
            result.CameraNumber = NumberUtils.ConvertToInteger(document.Descendants("Template").Elements("CameraNumber").First().Value);

            // The offset, origin and UseOffset elements are read only when OffsetX is present.
            // Files without it keep the constructor defaults. Once OffsetX exists, every other
            // Offset, Origin and UseOffset element must exist too, or First throws.
            if (document.Descendants("Template").Elements("OffsetX") is var offsetXs && offsetXs != null && offsetXs.Any())
            {
                double x = NumberUtils.ConvertToDouble(offsetXs.First().Value);
                double y = NumberUtils.ConvertToDouble(document.Descendants("Template").Elements("OffsetY").First().Value);
                double z = NumberUtils.ConvertToDouble(document.Descendants("Template").Elements("OffsetZ").First().Value);
                double yaw = NumberUtils.ConvertToDouble(document.Descendants("Template").Elements("OffsetYaw").First().Value);
                double pitch = NumberUtils.ConvertToDouble(document.Descendants("Template").Elements("OffsetPitch").First().Value);
                double roll = NumberUtils.ConvertToDouble(document.Descendants("Template").Elements("OffsetRoll").First().Value);
                // The six values are passed in the order x, y, z, yaw, pitch, roll, matching the
                // element names.
                result.Offset = new GplTransform(x, y, z, yaw, pitch, roll);

                // The x to roll locals are reused for the origin only after the offset transform
                // has been built from them.
                x = NumberUtils.ConvertToDouble(document.Descendants("Template").Elements("OriginX").First().Value);
                y = NumberUtils.ConvertToDouble(document.Descendants("Template").Elements("OriginY").First().Value);
                z = NumberUtils.ConvertToDouble(document.Descendants("Template").Elements("OriginZ").First().Value);
                yaw = NumberUtils.ConvertToDouble(document.Descendants("Template").Elements("OriginYaw").First().Value);
                pitch = NumberUtils.ConvertToDouble(document.Descendants("Template").Elements("OriginPitch").First().Value);
                roll = NumberUtils.ConvertToDouble(document.Descendants("Template").Elements("OriginRoll").First().Value);
                result.TemplateOrigin = new GplTransform(x, y, z, yaw, pitch, roll);

                // UseOffset is read only inside this block, so a file without OffsetX always loads
                // with UseOffset false.
                result.UseOffset = NumberUtils.ConvertToBoolean(document.Descendants("Template").Elements("UseOffset").First().Value);
            }

            return result;
        }

        /// <summary>
        /// Saves the template parameters to an XML file.
        /// </summary>
        /// <param name="parameters">The parameters to save to the file.</param>
        /// <param name="filePath">The file path.</param>
        public static void Save(ObjectFinderParameters parameters, string filePath)
        {
            // Offset and TemplateOrigin must not be null here, because their members are read
            // unguarded below.
            GplTransform o = parameters.Offset;
            GplTransform to = parameters.TemplateOrigin;

            // Every element is always written, including the offset block, so a saved file always
            // reloads through the full offset branch of Load.
            XDocument document = new XDocument(new XElement("Parameters", new XElement("Template",
                                       new XElement("CoarseImageReductionRatio", StringUtils.ToString(parameters.CoarseImageReductionRatio)),
                                       new XElement("CameraNumber", StringUtils.ToString(parameters.CameraNumber)),
                                       new XElement("OffsetX", StringUtils.ToString(o.X)), new XElement("OffsetY", StringUtils.ToString(o.Y)), new XElement("OffsetZ", StringUtils.ToString(o.Z)), new XElement("OffsetYaw", StringUtils.ToString(o.Yaw)), new XElement("OffsetPitch", StringUtils.ToString(o.Pitch)), new XElement("OffsetRoll", StringUtils.ToString(o.Roll)),
                                       new XElement("OriginX", StringUtils.ToString(to.X)), new XElement("OriginY", StringUtils.ToString(to.Y)), new XElement("OriginZ", StringUtils.ToString(to.Z)), new XElement("OriginYaw", StringUtils.ToString(to.Yaw)), new XElement("OriginPitch", StringUtils.ToString(to.Pitch)), new XElement("OriginRoll", StringUtils.ToString(to.Roll)),
                                       new XElement("UseOffset", StringUtils.ToString(parameters.UseOffset))
                                   )));
            // FileMode.Create overwrites an existing file, so the previous contents are replaced,
            // not merged.
            using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
            {
                document.Save(fileStream);
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the camera number for the template image.
        /// </summary>
        public int CameraNumber { get; set; }

        /// <summary>
        /// Gets or sets the ratio to use to reduce the image for initial dot location. Allowable values are between 0.1 and 1.0.
        /// </summary>
        public double CoarseImageReductionRatio { get; set; }

        /// <summary>
        /// Gets or sets whether or not to use the calibration offset when displaying the template.
        /// </summary>
        /// <value>True if to use the calibration offset.</value>
        public bool UseOffset { get; set; }

        /// <summary>
        /// Gets or sets the origin through which the template should be displayed through. This is usually the origin established when the template was created.
        /// </summary>
        public GplTransform TemplateOrigin { get; set; }

        /// <summary>
        /// Gets or sets the offset to use when displaying the template.
        /// </summary>
        /// <value>The offset.</value>
        public GplTransform Offset { get; set; }

        /// <summary>
        /// Gets the ratio to use to reduce the image for final dot location. Values are between 0.5 and 1.0.
        /// </summary>
        public double FineImageReductionRatio { get => Math.Min(1.0, Math.Max(0.5, 5.0 * CoarseImageReductionRatio)); }

        /// <summary>
        /// Gets the size of the coarse template in world coordinates in meters.
        /// </summary>
        public double CoarseSizeM { get => CoarseImageReductionRatio / 0.2; }

        /// <summary>
        /// Gets the coarse template size squared.
        /// </summary>
        public double CoarseSizeM2 { get => CoarseSizeM * CoarseSizeM; }

        #endregion

        #region Constructor

        /// <summary>
        /// Creates a new instance of the received object.
        /// </summary>
        public ObjectFinderParameters()
        {
            // These defaults are what Load returns for any element it does not read.
            CameraNumber = 1;
            CoarseImageReductionRatio = 0.1;
            UseOffset = false;
            TemplateOrigin = new GplTransform();
            Offset = new GplTransform();
        }

        #endregion
    }
}

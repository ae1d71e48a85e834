/*
 * Wraps one camera as a vision tool whose Doit, depending on AcquireMode, does one of five things:
 * acquires a frame, acquires and saves it, plays saved images back from a folder, saves the image
 * already held, or clears the buffer. Settings live in three private arrays (integers, floats and
 * strings) indexed by the nested iOperate, sOperate and oStr enums. The public string properties
 * convert between those stored numbers and display text such as "Auto" or "N/A". Before each live
 * acquire, DoItNormal pushes the stored camera settings to the CameraDevice. GetFileSaveDetails
 * builds all file names for saving and playback, while oRingCounter and oCurrentFile carry the
 * save index and the playback position from one Doit call to the next.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;

using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Util;
using ObmeRel.Camera;

namespace ObmeRel.Tools.Wrappers
{
    /// <summary>
    /// Acquisition tool for one camera, described to the property grid through its range provider
    /// and property filter attributes. Camera settings are exposed as strings holding a number,
    /// "Auto" or "N/A". It produces no search result, so most IVisionTool members return fixed
    /// values and ignore writes.
    /// </summary>
    [RangeProvider(typeof(AcquireRangeProvider))]
    [PropertyFilter(typeof(AcquirePropertyFilter))]
    public class Acquire : VisionToolBase, IVisionTool, IDisposable
    {
        /// <summary>
        /// Acquire extension type
        /// </summary>
        public enum AcquireExt
        {
            /// <summary>
            /// Bitmap
            /// </summary>
            BMP = 0,

            /// <summary>
            /// PNG
            /// </summary>
            PNG = 1,

            /// <summary>
            /// JPEG
            /// </summary>
            JPG = 2,
        }

        #region Acquire Modes
        /// <summary>
        /// Acquire Mode Enumeration
        /// </summary>
        public enum AcquireModeEnum
        {
            /// <summary>
            /// Normal (Only Acquire)
            /// </summary>
            NORMAL_ACQUIRE = 0,

            /// <summary>
            /// Acquire and Save Images
            /// </summary>
            ACQUIRE_AND_SAVE = 1,

            /// <summary>
            /// Play from Disk
            /// </summary>
            PLAY_FROM_DISK = 2,
            /// <summary>
            /// Saves the current images to disk
            /// </summary>
            SAVE_ONLY = 3,

            /// <summary>
            /// Clears the current image buffer.
            /// </summary>
            CLEAR_BUFFER = 4,
        }

        /// <summary>
        /// Active layer, used by others tools
        /// </summary>
        public enum ActiveColor
        {
            /// <summary>
            /// None
            /// </summary>
            Monochrome = 0,

            /// <summary>
            /// Red layer
            /// </summary>
            RedLayer = 1,

            /// <summary>
            /// Green layer
            /// </summary>
            GreenLayer = 2,

            /// <summary>
            /// Blue layer
            /// </summary>
            BlueLayer = 3,
        }

        /// <summary>
        /// Stored as an int in the oMode slot of iOpr; the zeroed array makes NORMAL_ACQUIRE the
        /// value until something is set. Doit reads it on every call, and any int cast to an
        /// unlisted mode matches no case there, so Doit does nothing and returns 0.
        /// </summary>
        [Category("3A. Advanced Operation")]
        [Description("Acquire Mode")]
        [DefaultValue(true)]
        public AcquireModeEnum AcquireMode
        {
            get { return (AcquireModeEnum)iOpr[(int)iOperate.oMode]; }
            set { iOpr[(int)iOperate.oMode] = (int)value; }
        }

        #endregion

        #region Parameters
        /// <summary>
        /// Stored in the oLayer slot. UpdateActiveLayer uses it to pick which colour plane is
        /// copied into the monochrome buffer after an acquire or a playback load.
        /// </summary>
        [Category("3A. Advanced Operation")]
        [Description("Active Color, For color camera use specified layer for subsequent vision tools.")]
        [DefaultValue(true)]
        public ActiveColor ActiveLayer
        {
            get { return (ActiveColor)iOpr[(int)iOperate.oLayer]; }
            set
            {
                // The camera is consulted on every write. On a non-colour camera any requested
                // layer is stored as Monochrome, so UpdateActiveLayer returns at once; Clone
                // relies on this same setter, so a clone on a monochrome camera loses the layer.
                if (HardwareCamera.IsColor)
                {
                    iOpr[(int)iOperate.oLayer] = (int)value;
                }
                else
                {
                    iOpr[(int)iOperate.oLayer] = (int)ActiveColor.Monochrome;
                }
            }
        }


        /// <summary>
        /// Plain auto property that starts false. Within this class it is only copied by Clone.
        /// </summary>
        [Category("3A. Advanced Operation")]
        [Description("Does the image display as a monochrome image (false) or as a color image (true).")]
        [DefaultValue(true)]
        public bool MonochromeDisplay { get; set; }



        /// <summary>
        /// Stored raw in oStrings; GetFileSaveDetails interprets it. Empty selects the project's
        /// Images folder, a relative name is joined to the project directory, and a trailing
        /// backslash is added. GetFileSaveDetails reads its Length, so it expects a non-null
        /// string; the constructor starts it empty.
        /// </summary>
        [Category("3A. Advanced Operation")]
        [Description("Acquire Path (Playback and Record mode only)")]
        [DefaultValue(true)]
        public string AcquirePath
        {
            get { return oStrings[(int)oStr.oPath]; }
            set { oStrings[(int)oStr.oPath] = value; }
        }

        /// <summary>
        /// May contain "%T". When saving, the first "%T" is replaced by a timestamp; when searching
        /// the folder, it is replaced by a wildcard. Example: "cam%T" saves as "cam", the timestamp
        /// and "_00001.png" with the default settings.
        /// </summary>
        [Category("3A. Advanced Operation")]
        [Description("Acquire Prefix (Playback and Record mode only)")]
        [DefaultValue(true)]
        public string AcquirePrefix
        {
            get { return oStrings[(int)oStr.oPrefix]; }
            set { oStrings[(int)oStr.oPrefix] = value; }
        }

        /// <summary>
        /// Chooses how the save index is picked. A negative value (for example -1) scans the folder
        /// for the highest existing index plus one. A positive N cycles the indexes 1..N and
        /// overwrites older files. Zero writes every save to the same name with no index suffix.
        /// </summary>
        [Category("3A. Advanced Operation")]
        [Description("Acquire Max Images (-1 = infinite)")]
        [DefaultValue(true)]
        public int AcquireMaxSaveImages
        {
            get { return iOpr[(int)iOperate.oMaxSaveImages]; }
            set { iOpr[(int)iOperate.oMaxSaveImages] = value; }
        }

        /// <summary>
        /// The enum name, lowercased, becomes the file extension: BMP gives ".bmp", PNG ".png" and
        /// JPG ".jpg". Both saving and playback filter on it.
        /// </summary>
        [Category("3A. Advanced Operation")]
        [Description("Acquire Extension (Playback and Record mode only)")]
        [DefaultValue(true)]
        public AcquireExt AcquireExtension
        {
            get { return (AcquireExt)iOpr[(int)iOperate.oAcquireExtension]; }
            set { iOpr[(int)iOperate.oAcquireExtension] = (int)value; }
        }

        /// <summary>
        /// Held in the oJpgSaveQuality slot; the constructor sets 90.
        /// </summary>
        [Category("3A. Advanced Operation")]
        [Description("Image quality for JPEG (.jpg) file save, from 0 to 100")]
        [DefaultValue(90)]
        public int JpegQuality
        {
            get { return iOpr[(int)iOperate.oJpgSaveQuality]; }
            set
            {
                // Clamped to 0..100 before storing, so 150 becomes 100 and -5 becomes 0.
                value = Math.Min(value, 100);
                value = Math.Max(0, value);
                iOpr[(int)iOperate.oJpgSaveQuality] = value;
            }
        }

        #endregion

        #region Video Parameters

        [Category("4. Video Properties")]
        [Description("Backlight Compensation")]
        [DefaultValue(true)]
        public string BacklightCompensation
        {
            // Unlike most video properties, this one bypasses GetCameraProperty and
            // CheckCameraProperty. It never shows "Auto" and is not clamped to the camera's range;
            // an unsupported camera shows "N/A".
            get
            {
                CameraDevice camera = HardwareCamera;
                if(camera.BacklightCompensation.IsSupported)
                {
                    return StringUtils.ToString(iOpr[(int)iOperate.oDsBacklight]);
                }
                else
                {
                    return "N/A";
                }
            }

            set
            {
                CameraDevice camera = HardwareCamera;
                // When the camera does not support it, the write is dropped and the previously
                // stored number is kept.
                if(camera.BacklightCompensation.IsSupported)
                {
                    iOpr[(int)iOperate.oDsBacklight] = NumberUtils.ConvertToInteger(value);
                }
            }
        }

        /// <summary>
        /// Brightness
        /// </summary>
        [Category("4. Video Properties")]
        [Description("Brightness")]
        [DefaultValue(true)]
        public string Brightness
        {
            // The video properties below follow one pattern. The getter formats the stored int
            // through GetCameraProperty, and the setter parses and clamps it through
            // CheckCameraProperty against the CameraDevice attached at that moment. The stored
            // value therefore depends on which camera was present when it was set.
            get
            {
                CameraDevice camera = HardwareCamera;
                return GetCameraProperty(camera.Brightness, iOpr[(int)iOperate.oDsBrightness]);
            }
            set
            {
                CameraDevice camera = HardwareCamera;
                // Worked example with Minimum 0 and Maximum 255: "300" stores 255 and "-4" stores
                // 0. "auto" stores int.MinValue when the property CanAuto, and any text stores 0
                // when the property is unsupported.
                iOpr[(int)iOperate.oDsBrightness] = CheckCameraProperty(camera.Brightness, value);
            }
        }

        /// <summary>
        /// Contrast
        /// </summary>
        [Category("4. Video Properties")]
        [Description("Contrast")]
        [DefaultValue(true)]
        public string Contrast
        {
            get
            {
                CameraDevice camera = HardwareCamera;
                return GetCameraProperty(camera.Contrast, iOpr[(int)iOperate.oDsContrast]);
            }
            set
            {
                CameraDevice camera = HardwareCamera;
                iOpr[(int)iOperate.oDsContrast] = CheckCameraProperty(camera.Contrast, value);
            }
        }

        /// <summary>
        /// Hue
        /// </summary>
        [Category("4. Video Properties")]
        [Description("Hue")]
        [DefaultValue(true)]
        public string Hue
        {
            get
            {
                CameraDevice camera = HardwareCamera;
                return GetCameraProperty(camera.Hue, iOpr[(int)iOperate.oDsHue]);
            }
            set
            {
                CameraDevice camera = HardwareCamera;
                iOpr[(int)iOperate.oDsHue] = CheckCameraProperty(camera.Hue, value);
            }
        }

        /// <summary>
        /// Color saturation
        /// </summary>
        [Category("4. Video Properties")]
        [Description("Saturation")]
        [DefaultValue(true)]
        public string Saturation
        {
            get
            {
                CameraDevice camera = HardwareCamera;
                return GetCameraProperty(camera.Saturation, iOpr[(int)iOperate.oDsSaturation]);
            }
            set
            {
                CameraDevice camera = HardwareCamera;
                iOpr[(int)iOperate.oDsSaturation] = CheckCameraProperty(camera.Saturation, value);
            }
        }

        /// <summary>
        /// Image Sharpness
        /// </summary>
        [Category("4. Video Properties")]
        [Description("Sharpness")]
        [DefaultValue(true)]
        public string Sharpness
        {
            get
            {
                CameraDevice camera = HardwareCamera;
                return GetCameraProperty(camera.Sharpness, iOpr[(int)iOperate.oDsSharpness]);
            }
            set
            {
                CameraDevice camera = HardwareCamera;
                iOpr[(int)iOperate.oDsSharpness] = CheckCameraProperty(camera.Sharpness, value);
            }
        }

        /// <summary>
        /// Image Gamma
        /// </summary>
        [Category("4. Video Properties")]
        [Description("Gamma")]
        [DefaultValue(true)]
        public string Gamma
        {
            get
            {
                CameraDevice camera = HardwareCamera;
                return GetCameraProperty(camera.Gamma, iOpr[(int)iOperate.oDsGamma]);
            }
            set
            {
                CameraDevice camera = HardwareCamera;
                iOpr[(int)iOperate.oDsGamma] = CheckCameraProperty(camera.Gamma, value);
            }
        }

        /// <summary>
        /// Color enabled
        /// </summary>
        [Category("4. Video Properties")]
        [Description("Color Enable")]
        [DefaultValue(true)]
        public string ColorEnable
        {
            get
            {
                CameraDevice camera = HardwareCamera;
                return GetCameraProperty(camera.ColorEnable, iOpr[(int)iOperate.oDsColorEnable]);
            }
            set
            {
                CameraDevice camera = HardwareCamera;
                iOpr[(int)iOperate.oDsColorEnable] = CheckCameraProperty(camera.ColorEnable, value);
            }
        }

        /// <summary>
        /// White balance
        /// </summary>
        [Category("4. Video Properties")]
        [Description("White Balance")]
        [DefaultValue(true)]
        public string WhiteBalance
        {
            get
            {
                CameraDevice camera = HardwareCamera;
                return GetCameraProperty(camera.WhiteBalance, iOpr[(int)iOperate.oDsWhiteBalance]);
            }
            set
            {
                CameraDevice camera = HardwareCamera;
                iOpr[(int)iOperate.oDsWhiteBalance] = CheckCameraProperty(camera.WhiteBalance, value);
            }
        }

        /// <summary>
        /// Image gain
        /// </summary>
        [Category("4. Video Properties")]
        [Description("Gain")]
        [DefaultValue(true)]
        public string Gain
        {
            get
            {
                CameraDevice camera = HardwareCamera;
                return GetCameraProperty(camera.Gain, iOpr[(int)iOperate.oDsGain]);
            }
            set
            {
                CameraDevice camera = HardwareCamera;
                iOpr[(int)iOperate.oDsGain] = CheckCameraProperty(camera.Gain, value);
            }
        }




        /// <summary>
        /// Pixel Clock
        /// </summary>
        [Category("4. Video Properties")]
        [Description("PixelClock")]
        [DefaultValue(true)]
        public string PixelClock
        {
            get
            {
                CameraDevice camera = HardwareCamera;
                return GetCameraProperty(camera.PixelClock, iOpr[(int)iOperate.oDsPixelClock]);
            }
            set
            {
                CameraDevice camera = HardwareCamera;
                iOpr[(int)iOperate.oDsPixelClock] = CheckCameraProperty(camera.PixelClock, value);
            }
        }

        /// <summary>
        /// Image Offset
        /// </summary>
        [Category("4. Video Properties")]
        [Description("Offset")]
        [DefaultValue(true)]
        public string Offset
        {
            // Like BacklightCompensation, this one has its own support check. It shows the raw
            // stored number or "N/A", with no "Auto" form and no clamping.
            get
            {
                CameraDevice camera = HardwareCamera;
                if(camera.Offset.IsSupported)
                {
                    return StringUtils.ToString(iOpr[(int)iOperate.oUeyeOffset]);
                }
                else
                {
                    return "N/A";
                }
            }
            set
            {
                CameraDevice camera = HardwareCamera;
                // An unsupported camera ignores the write, leaving the oUeyeOffset slot unchanged.
                if(camera.Offset.IsSupported)
                {
                    iOpr[(int)iOperate.oUeyeOffset] = NumberUtils.ConvertToInteger(value);
                }
            }
        }

        [Category("4. Video Properties")]
        [Description("GainBoost")]
        [DefaultValue(true)]
        public string GainBoost
        {
            get
            {
                CameraDevice camera = HardwareCamera;
                return GetCameraProperty(camera.GainBoost, iOpr[(int)iOperate.oUeyeGainBoost]);
            }
            set
            {
                CameraDevice camera = HardwareCamera;
                iOpr[(int)iOperate.oUeyeGainBoost] = CheckCameraProperty(camera.GainBoost, value);
            }
        }

        /// <summary>
        /// Hidden from the grid. Stores an int in oUeyeRedGain, clamped against camera.GainRed.
        /// This is separate from the visible GainRed, which keeps a float in sOpr; DoItNormal sends
        /// GainRed to the camera, and Clone copies both.
        /// </summary>
        [Browsable(false)]
        [Category("4. Video Properties")]
        [Description("GainRed")]
        [DefaultValue(true)]
        public string DsGainRed
        {
            get
            {
                CameraDevice camera = HardwareCamera;
                return GetCameraProperty(camera.GainRed, iOpr[(int)iOperate.oUeyeRedGain]);
            }
            set
            {
                CameraDevice camera = HardwareCamera;
                iOpr[(int)iOperate.oUeyeRedGain] = CheckCameraProperty(camera.GainRed, value);
            }
        }

        [Browsable(false)]
        [Category("4. Video Properties")]
        [Description("GainGreen")]
        [DefaultValue(true)]
        public string DsGainGreen
        {
            get
            {
                CameraDevice camera = HardwareCamera;
                return GetCameraProperty(camera.GainGreen, iOpr[(int)iOperate.oUeyeGreenGain]);
            }
            set
            {
                CameraDevice camera = HardwareCamera;
                iOpr[(int)iOperate.oUeyeGreenGain] = CheckCameraProperty(camera.GainGreen, value);
            }
        }

        [Browsable(false)]
        [Category("4. Video Properties")]
        [Description("GainBlue")]
        [DefaultValue(true)]
        public string DsGainBlue
        {
            get
            {
                CameraDevice camera = HardwareCamera;
                return GetCameraProperty(camera.GainBlue, iOpr[(int)iOperate.oUeyeBlueGain]);
            }
            set
            {
                CameraDevice camera = HardwareCamera;
                iOpr[(int)iOperate.oUeyeBlueGain] = CheckCameraProperty(camera.GainBlue, value);
            }
        }

        /// <summary>
        /// Visible colour gain, kept as a float in the sRed slot of sOpr rather than in iOpr. A
        /// non-colour camera reads "N/A" and ignores writes.
        /// </summary>
        [Category("3. Operation")]
        [Description("Color Red Gain (0-12) -1 =not color")]
        [DefaultValue(0)]
        public string GainRed
        {
            get
            {
                if(HardwareCamera.IsColor)
                {
                    return StringUtils.ToString(sOpr[(int)sOperate.sRed]);
                }
                else
                {
                    return "N/A";
                }
            }

            set
            {
                if(HardwareCamera.IsColor)
                {
                    // On a colour camera the text is parsed as a double. A value within 0..12 is
                    // stored as a float, and anything outside becomes 0: "2.5" stores 2.5, while
                    // "15" or "-1" stores 0.
                    if(NumberUtils.ConvertToDouble(value) >= 0 && NumberUtils.ConvertToDouble(value) <= 12)
                    {
                        sOpr[(int)sOperate.sRed] = NumberUtils.ConvertToSingle(value);
                    }
                    else
                    {
                        sOpr[(int)sOperate.sRed] = 0.0f;
                    }
                }
            }
        }

        /// <summary>
        /// Same rules as GainRed, using the sGreen slot: a colour camera only, 0..12 kept, anything
        /// else 0.
        /// </summary>
        [Category("3. Operation")]
        [Description("Color Green Gain (0-12) -1=not color")]
        [DefaultValue(0)]
        public string GainGreen
        {
            get
            {
                if(HardwareCamera.IsColor)
                {
                    return StringUtils.ToString(sOpr[(int)sOperate.sGreen]);
                }
                else
                {
                    return "N/A";
                }
            }

            set
            {
                if(HardwareCamera.IsColor)
                {
                    if(NumberUtils.ConvertToDouble(value) >= 0 && NumberUtils.ConvertToDouble(value) <= 12)
                    {
                        sOpr[(int)sOperate.sGreen] = NumberUtils.ConvertToSingle(value);
                    }
                    else
                    {
                        sOpr[(int)sOperate.sGreen] = 0.0f;
                    }
                }
            }
        }

        /// <summary>
        /// Same rules as GainRed, using the sBlue slot: a colour camera only, 0..12 kept, anything
        /// else 0.
        /// </summary>
        [Category("3. Operation")]
        [Description("Color Blue Gain (0-12) -1=not color")]
        [DefaultValue(0)]
        public string GainBlue
        {
            get
            {
                if(HardwareCamera.IsColor)
                {
                    return StringUtils.ToString(sOpr[(int)sOperate.sBlue]);
                }
                else
                {
                    return "N/A";
                }
            }

            set
            {
                if(HardwareCamera.IsColor)
                {
                    if(NumberUtils.ConvertToDouble(value) >= 0 && NumberUtils.ConvertToDouble(value) <= 12)
                    {
                        sOpr[(int)sOperate.sBlue] = NumberUtils.ConvertToSingle(value);
                    }
                    else
                    {
                        sOpr[(int)sOperate.sBlue] = 0.0f;
                    }
                }
            }
        }


        /// <summary>
        /// Exposure time
        /// </summary>
        [Category("4. Video Properties")]
        [Description("Exposure")]
        [DefaultValue(true)]
        public string Exposure
        {
            // Exposure follows the common pattern, so its range and "Auto" support come from
            // camera.Exposure.
            get
            {
                CameraDevice camera = HardwareCamera;
                return GetCameraProperty(camera.Exposure, iOpr[(int)iOperate.oDsExposure]);
            }
            set
            {
                CameraDevice camera = HardwareCamera;
                iOpr[(int)iOperate.oDsExposure] = CheckCameraProperty(camera.Exposure, value);
            }
        }
        #endregion

        #region "Camera_Properties"

        /// <summary>
        /// Focus position
        /// </summary>
        [Category("4. Video Properties")]
        [Description("Focus")]
        [DefaultValue(true)]
        public string Focus
        {
            // Focus and Zoom use the common pattern too, stored in the oUeyeFocus and oUeyeZoom
            // slots.
            get
            {
                CameraDevice camera = HardwareCamera;
                return GetCameraProperty(camera.Focus, iOpr[(int)iOperate.oUeyeFocus]);
            }
            set
            {
                CameraDevice camera = HardwareCamera;
                iOpr[(int)iOperate.oUeyeFocus] = CheckCameraProperty(camera.Focus, value);
            }
        }

        /// <summary>
        /// Zoom position
        /// </summary>
        [Category("4. Video Properties")]
        [Description("Zoom")]
        [DefaultValue(true)]
        public string Zoom
        {
            get
            {
                CameraDevice camera = HardwareCamera;
                return GetCameraProperty(camera.Zoom, iOpr[(int)iOperate.oUeyeZoom]);
            }
            set
            {
                CameraDevice camera = HardwareCamera;
                iOpr[(int)iOperate.oUeyeZoom] = CheckCameraProperty(camera.Zoom, value);
            }
        }

        #endregion

        /// <summary>
        /// AcquireTool class initializer
        /// </summary>
        public Acquire()
           : base()
        {
            // None of these setters reads HardwareCamera, so construction works before
            // InitializeHandles. ActiveLayer and all camera settings stay at the zeroed array
            // slots until InitToolProperties or a setter fills them.
            ImageBufferAccessType = ImageBufferType.None;
            // An empty path selects the project's Images folder; with the other defaults, saves go
            // there as demoimage_00001.png up to demoimage_00100.png and then wrap.
            AcquirePath = string.Empty;
            AcquirePrefix = "demoimage";
            AcquireMaxSaveImages = 100;
            AcquireExtension = AcquireExt.PNG;
            JpegQuality = 90;
            AcquireMode = AcquireModeEnum.NORMAL_ACQUIRE;
        }
        #region 공개 인터페이스 VisionToolBase

        /// <summary>
        /// Clear all the links between releative tool
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public int ClearLinks(OperationMode mode)
        {
            // No links are kept; clearing only marks the tool as not complete and always returns
            // 0.
            IsComplete = false;

            return 0;
        }

        /// <summary>
        /// Clear all the links between move tool
        /// </summary>
        /// <param name="vsTool"></param>
        /// <returns></returns>
        public int ClearRelTool(IVisionTool vsTool)
        {
            // No related tools are kept, so there is nothing to clear.
            return 0;
        }
        #endregion

        #region 공개 인터페이스 IVisionTool

        /// <summary>
        /// Relative tool list
        /// </summary>
        [Browsable(false)]
        public ArrayList RelativeToolList
        {
            // Returns a new empty list on every read, so anything added to it is not kept.
            get { return (new ArrayList()); }
        }

        /// <summary>
        /// Position X of VertualRect
        /// </summary>
        [Browsable(false)]
        public override float XPos
        {
            // The position comes from the base class, and the setter below discards writes, so the
            // tool's rectangle cannot be moved through this property.
            get
            {
                return base.XPos;
            }
            set
            {
            }
        }

        /// <summary>
        /// Position Y of VertualRect
        /// </summary>
        [Browsable(false)]
        public override float YPos
        {
            get
            {
                return base.YPos;
            }
            set
            {
            }
        }

        /// <summary>
        /// Width of VertualRect
        /// </summary>
        [Browsable(false)]
        [Description("Width of Tool")]
        [Category("Size")]
        [DefaultValue(0)]

        public float Width
        {
            get
            {
                // The tool's width is the camera frame width, or 640 when HardwareCamera is null;
                // writes are ignored.
                return HardwareCamera?.Information.FrameWidth ?? 640;
            }
            set
            {
            }
        }

        /// <summary>
        /// Height of VertualRect
        /// </summary>
        [Browsable(false)]
        [Description("Height of Tool")]
        [Category("Size")]
        [DefaultValue(0)]
        public float Height
        {
            get
            {
                // The tool's height is the camera frame height, or 480 when HardwareCamera is
                // null; writes are ignored.
                return HardwareCamera?.Information.FrameHeight ?? 480;
            }
            set
            {
            }
        }

        /// <summary>
        /// Angle of VertualRect
        /// </summary>
        [Browsable(false)]
        public override float Angle
        {
            get
            {
                // The angle comes from the base class, and the setter below discards writes.
                return base.Angle;
            }
            set
            {
            }
        }

        /// <summary>
        /// offset x of point
        /// </summary>
        [Browsable(false)]
        [Description("X offset applied to result")]
        [Category("Settings")]
        [DefaultValue(0)]
        public float OffsetX
        {
            get
            {
                // Result offsets are fixed at 0, since the tool measures nothing.
                return 0;
            }
            set
            {
            }
        }

        /// <summary>
        /// offset y of point
        /// </summary>
        [Browsable(false)]
        [Description("Y offset applied to result")]
        [Category("Settings")]
        [DefaultValue(0)]
        public float OffsetY
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        /// <summary>
        /// offset a of result
        /// </summary>
        [Browsable(false)]
        [Description("Angle offset applied to result")]
        [Category("Settings")]
        [DefaultValue(0)]
        public float OffsetAngle
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        /// <summary>
        /// Result of Visin tool
        /// </summary>
        [Browsable(false)]
        public ResultObject Result
        {

            // The tool produces no result object; reads give null and writes are dropped.
            get { return (null); }
            set { }
        }

        /// <summary>
        /// Show result type of tool
        /// </summary>
        [Browsable(false)]
        [Description("Show Result Graphics")]
        [Category("Settings")]
        [DefaultValue(0)]
        public VsResultType ShowResults
        {
            get
            {
                // No result graphics are drawn for this tool.
                return (VsResultType.NONE);
            }
            set
            {
            }
        }

        /// <summary>
        /// complete of tool
        /// </summary>
        private bool oIsComplete;
        /// <summary>
        /// complete of tool
        /// </summary>
        [Browsable(false)]
        [Description("Vision tool has been executed")]
        [Category("Status")]
        [DefaultValue(0)]
        public bool IsComplete
        {
            get
            {
                // Backing flag for IsComplete; ClearLinks resets it to false.
                return oIsComplete;
            }
            set
            {
                oIsComplete = value;
            }
        }

        /// <summary>
        /// The maximum number of results to search for.
        /// </summary>
        [Browsable(false)]
        [Description("Maximum number of requested results")]
        [Category("Results")]
        [DefaultValue(0)]
        public int MaxResults
        {
            get
            {
                // Fixed at 0 because the tool searches for nothing.
                return (0);
            }
            set
            {

            }
        }

        /// <summary>
        /// Inspect max of Tool
        /// </summary>
        [Browsable(false)]
        [Description("")]
        [Category("Inspect")]
        [DefaultValue(0)]
        public float InspectMax
        {
            get
            {
                // The inspection limits are fixed at 0.
                return 0;
            }
            set
            {
            }
        }

        /// <summary>
        /// Inspect min of Tool
        /// </summary>
        [Browsable(false)]
        [Description("")]
        [Category("Inspect")]
        [DefaultValue(0)]
        public float InspectMin
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        /// <summary>
        /// Retrun failure value when tool result is not found
        /// </summary>
        [Browsable(false)]
        public bool ResultOnNotFound
        {
            get
            {
                // Read-only and always false.
                return false;
            }
        }

        /// <summary>
        /// Clone tool
        /// </summary>
        /// <returns>cloned tool</returns>
        public IVisionTool Clone()
        {
            // Builds a fresh tool, gives it the same vision system, log service and camera number,
            // and runs InitTool. Only then does it copy values through the public properties,
            // whose setters consult the clone's camera. Every value passes through the same
            // conversions as user input: numbers are re-clamped, "Auto" returns to int.MinValue,
            // and colour gains and ActiveLayer survive only on a colour camera. oRingCounter and
            // oCurrentFile are not copied, so the clone saves from ring index 1 and plays back
            // from the first file.
            Acquire vT = new Acquire();

            vT.InitializeHandles(VisionSystem, LogService, CameraNumber);
            vT.InitTool();

            vT.Angle = Angle;
            vT.OffsetAngle = OffsetAngle;

            vT.BacklightCompensation = BacklightCompensation;
            vT.Brightness = Brightness;
            vT.CameraNumber = CameraNumber;
            vT.ColorEnable = ColorEnable;
            vT.Contrast = Contrast;
            vT.DsGainBlue = DsGainBlue;
            vT.DsGainGreen = DsGainGreen;
            vT.DsGainRed = DsGainRed;
            vT.Exposure = Exposure;
            vT.Focus = Focus;
            vT.Gain = Gain;
            vT.GainBlue = GainBlue;
            vT.GainBoost = GainBoost;
            vT.GainGreen = GainGreen;
            vT.GainRed = GainRed;
            vT.Gamma = Gamma;
            vT.Hue = Hue;
            vT.Name = Name;
            vT.Offset = Offset;
            vT.PixelClock = PixelClock;
            vT.Saturation = Saturation;
            vT.Sharpness = Sharpness;
            vT.WhiteBalance = WhiteBalance;
            vT.Zoom = Zoom;

            // These settings are not tied to the camera and copy over unchanged, apart from
            // JpegQuality's 0..100 clamp and ActiveLayer's colour check.
            vT.MonochromeDisplay = MonochromeDisplay;
            vT.JpegQuality = JpegQuality;
            vT.ActiveLayer = ActiveLayer;

            vT.AcquirePrefix = AcquirePrefix;
            vT.AcquirePath = AcquirePath;
            vT.AcquireMode = AcquireMode;
            vT.AcquireMaxSaveImages = AcquireMaxSaveImages;
            vT.AcquireExtension = AcquireExtension;

            return vT;
        }
        #endregion

        #region IVisionTool Members

        /// <summary>
        /// Execute the vision tool.
        /// ** MUST BE USED IN ACQUIRE TOOL ONLY **
        /// </summary>
        /// <param name="OperateMode">Operate or Set mode</param>
        /// <param name="RetMode">Return mode</param>
        /// <param name="isRemote">Remote operation</param>
        /// <returns>error code</returns>
        public int Doit(OperationMode OperateMode, ReturnMode RetMode, bool isRemote)
        {
            int rt = 0;

            // Each mode is a fixed sequence; the acquire or load step must return a non-negative
            // code before the layer update and the save run.
            switch(AcquireMode)
            {
                // Acquires with the current settings, copies the chosen colour layer, then saves.
                // The returned code is the save's, so a failed file write returns -1 even though
                // the frame was acquired.
                case AcquireModeEnum.ACQUIRE_AND_SAVE:
                    rt = DoItNormal();
                    if(rt >= 0)
                    {
                        UpdateActiveLayer();
                        rt = SaveImage();
                    }
                    break;

                case AcquireModeEnum.NORMAL_ACQUIRE:
                    rt = DoItNormal();
                    if(rt >= 0)
                    {
                        UpdateActiveLayer();
                    }
                    break;

                // Loads the next file from the folder instead of the camera. It returns -1 when no
                // file matches or the listing fails, and in that case the layer is not updated.
                case AcquireModeEnum.PLAY_FROM_DISK:
                    rt = LoadImageFromDisk();
                    if(rt >= 0)
                    {
                        UpdateActiveLayer();
                    }
                    break;

                // Writes whatever image the buffer already holds, without acquiring and without
                // touching the colour layer.
                case AcquireModeEnum.SAVE_ONLY:
                    rt = SaveImage();
                    break;

                case AcquireModeEnum.CLEAR_BUFFER:
                    rt = DoItClearBuffer();
                    break;
            }

            // Stays 0 when AcquireMode matches no case.
            return (rt);
        }

        /// <summary>
        /// Initializer for private vars
        /// </summary>
        /// <returns>error code</returns>
        public int InitTool()
        {
            // No private state needs setting up; Clone still calls this right after
            // InitializeHandles.
            return 0;
        }

        public void InitToolProperties()
        {
            // Reads the camera's current settings into this tool. Each becomes "Auto" or a number
            // and then passes back through its setter, so it is clamped like user input. The
            // hidden DsGain properties are not loaded here.
            CameraDevice camera = HardwareCamera;

            Offset = InitializePropertyValue(camera.Offset);
            Brightness = InitializePropertyValue(camera.Brightness);
            Contrast = InitializePropertyValue(camera.Contrast);
            Hue = InitializePropertyValue(camera.Hue);
            Saturation = InitializePropertyValue(camera.Saturation);
            Sharpness = InitializePropertyValue(camera.Sharpness);
            Gamma = InitializePropertyValue(camera.Gamma);
            ColorEnable = InitializePropertyValue(camera.ColorEnable);
            WhiteBalance = InitializePropertyValue(camera.WhiteBalance);
            BacklightCompensation = InitializePropertyValue(camera.BacklightCompensation);
            Gain = InitializePropertyValue(camera.Gain);
            GainBoost = InitializePropertyValue(camera.GainBoost);
            PixelClock = InitializePropertyValue(camera.PixelClock);
            Exposure = InitializePropertyValue(camera.Exposure);
            Focus = InitializePropertyValue(camera.Focus);
            Zoom = InitializePropertyValue(camera.Zoom);

            // Colour gains are read only from colour cameras. Because the GainRed, GainGreen and
            // GainBlue setters accept only 0..12, a camera value of 20 is stored as 0.
            if(camera.IsColor)
            {
                GainRed = InitializePropertyValue(camera.GainRed);
                GainBlue = InitializePropertyValue(camera.GainBlue);
                GainGreen = InitializePropertyValue(camera.GainGreen);
            }
        }

        /// <summary>
        /// Set default type of result at designer
        /// </summary>
        protected override void InitializeDefaultResultsDisplay()
        {
            // The tool draws no result graphics by default.
            DefaultDisplayResults = (int)ShowResultTypes.None;
        }

        /// <summary>
        /// Initialize AcquireTool handles
        /// </summary>
        /// <param name="visionSystem">Pointer to the Vision System</param>
        /// <param name="logService">Pointer to the log service</param>
        /// <param name="cameraNumber">Camera number</param>
        public override void InitializeHandles(ObmeRel.System.VisionSystem visionSystem, ILogService logService, int cameraNumber)
        {
            // Adds nothing to the base handle setup.
            base.InitializeHandles(visionSystem, logService, cameraNumber);
        }

        /// <summary>
        /// Save tool
        /// </summary>
        /// <param name="SavePath"></param>
        /// <returns></returns>
        public override int SaveTool(string SavePath)
        {
            VisionCameraImage cameraImage = CameraImage;

            try
            {
                // Writes the current image to the exact path given. It ignores AcquirePath, the
                // prefix and the extension setting, swallows any exception and always returns 0.
                cameraImage.SaveToFile(SavePath);
            }

            catch
            {
            }

            return 0;
        }
        #endregion

        /// <summary>
        /// Normal mode acquire
        /// </summary>
        /// <returns>error code</returns>
        private int DoItNormal()
        {
            //set parameters for exposure, etc

			CameraDevice camera = HardwareCamera;

            // Pushes every stored setting to the camera before grabbing. "Auto" switches the
            // property to automatic; a number turns automatic off where allowed and sets the
            // value.
            ApplyParameter(camera.Offset, Offset);
            ApplyParameter(camera.Brightness, Brightness);
            ApplyParameter(camera.Contrast, Contrast);
            ApplyParameter(camera.Hue, Hue);
            ApplyParameter(camera.Saturation, Saturation);
            ApplyParameter(camera.Sharpness, Sharpness);
            ApplyParameter(camera.Gamma, Gamma);
            ApplyParameter(camera.ColorEnable, ColorEnable);
            ApplyParameter(camera.WhiteBalance, WhiteBalance);
            ApplyParameter(camera.BacklightCompensation, BacklightCompensation);
            ApplyParameter(camera.Gain, Gain);
            ApplyParameter(camera.GainBoost, GainBoost);
            ApplyParameter(camera.PixelClock, PixelClock);
            ApplyParameter(camera.Exposure, Exposure);
            ApplyParameter(camera.Focus, Focus);
            ApplyParameter(camera.Zoom, Zoom);

            // The colour gains sent here come from the float-backed GainRed, GainBlue and
            // GainGreen properties, not from the hidden DsGain ones.
            if(camera.IsColor)
            {
                ApplyParameter(camera.GainRed, GainRed);
                ApplyParameter(camera.GainBlue, GainBlue);
                ApplyParameter(camera.GainGreen, GainGreen);
            }

            // The image is grabbed only after all settings are applied, so the frame reflects
            // them. The method returns 0 whatever happens.
            CameraImage.AcquireImage(false);
            return 0;
        }

        /// <summary>
        /// Clear the current image.
        /// *ONLY USED IN ACQUIRE TOOL*
        /// </summary>
        /// <returns>error code</returns>
        private int DoItClearBuffer()
        {
            // Empties the image buffer and always reports success.
            CameraImage.ClearImage();
            return 0;
        }

        /// <summary>
        /// Save an image to disk.
        /// *ONLY USED IN ACQUIRE TOOL*
        /// </summary>
        /// <returns>error code</returns>
        private int SaveImage()
        {
            // The folder scan supplies the index used when AcquireMaxSaveImages is negative;
            // otherwise the ring counter below replaces it.
            int Index = GetNextIndex();

            if(AcquireMaxSaveImages >= 0)
            {
                // Ring example with a maximum of 3: saves use indexes 1, 2 and 3, then the counter
                // reaches 4, which is above 3, so it resets to 1 and the oldest file is
                // overwritten. With a maximum of 0 it resets to 1 every time, and SaveImage(int)
                // adds no suffix anyway. The counter lives only in this instance, so a new tool
                // restarts at 1.
                if(oRingCounter > AcquireMaxSaveImages)
                {
                    oRingCounter = 1; //reset the counter
                }

                Index = oRingCounter;
                oRingCounter++;
            }
            // The counter has already advanced even if this save fails.
            int rt = SaveImage(Index);

            return rt;
        }

        /// <summary>
        /// Load an image from disk for acquire playback.
        /// *ONLY USED IN ACQUIRE TOOL*
        /// </summary>
        /// <returns>error code</returns>
        private int LoadImageFromDisk()
        {
            // Playback steps one file per call through the files in the folder that match the
            // prefix and extension. oCurrentFile holds the name last loaded.
            string currentFile = GetCurrentFile();
            string nextFile = GetNextFile(currentFile);
            // An empty name means nothing to load. Clearing the position makes the next call start
            // again from the first file.
            if(string.IsNullOrEmpty(nextFile))
            {
                oCurrentFile = nextFile;
                return -1;
            }

            string gPath;
            string prefix;
            string ext;
            // Only the folder is used here; the prefix and extension results are ignored, although
            // the folder is still created if missing.
            GetFileSaveDetails(false, out gPath, out prefix, out ext);

            string fileName = Path.Combine(gPath, nextFile);
            CameraImage.LoadFromFile(fileName);

            // Remembering the loaded name lets the next GetNextFile call return the file after it.
            oCurrentFile = nextFile;
            return 0;
        }

        /// <summary>
        /// Updates the active color layer based on the present mode.
        /// </summary>
        private void UpdateActiveLayer()
        {
            // Monochrome means the acquired buffer is used as it is.
            if(ActiveLayer == ActiveColor.Monochrome)
            {
                return;
            }

            VisionCameraImage cameraImage = CameraImage;
            // Only colour cameras have layers to extract; on other cameras nothing changes.
            if(HardwareCamera.IsColor) //if you have a color image, make a monochrome from the layer in the image and place it in the graylevel buffer
            {
                cameraImage.UpdateVis4Buffer();     // update the image buffer to be a Vis4 (Color) buffer.
                // The chosen plane replaces the monochrome buffer that later tools read. Any other
                // ActiveLayer value matches no case and copies nothing.
                switch(ActiveLayer)
                {
                    case ActiveColor.RedLayer:
                        cameraImage.CopyLayerToMonochrome(LayerType.Red);
                        break;

                    case ActiveColor.GreenLayer:
                        cameraImage.CopyLayerToMonochrome(LayerType.Green);
                        break;

                    case ActiveColor.BlueLayer:
                        cameraImage.CopyLayerToMonochrome(LayerType.Blue);
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the Image Path, Prefix, and Extension.
        /// </summary>
        /// <param name="gPath"></param>
        /// <param name="prefix"></param>
        /// <param name="ext"></param>
        private void GetFileSaveDetails(bool findPrefix, out string gPath, out string prefix, out string ext)
        {
            //Check the path, if there is none, put in the current dir
            if((oStrings[(int)oStr.oPath]).Length > 0)
            {
                // The stored path gets a trailing backslash if it lacks one: "D:\img" becomes
                // "D:\img\".
                gPath = oStrings[(int)oStr.oPath];
                if(gPath.Substring(gPath.Length - 1, 1) != "\\")
                {
                    gPath = gPath + "\\";
                }

                // A path for which InStr reports 0 for a double backslash, "//" and ":" is treated
                // as relative and joined to the project directory, so "shots" becomes the project
                // folder plus "shots\".
                if(((StringUtils.InStr(gPath, "\\\\") == 0) & (StringUtils.InStr(gPath, "//") == 0)) && (StringUtils.InStr(gPath, ":") == 0)) //if there is no path specified, set it to the default directory.
                {
                    gPath = Path.Combine(VisionSystem.GetProjectDirectory(null), gPath);
                }
            }
            else
            {
                // An empty path falls back to an "Images" folder under the project directory.
                gPath = Path.Combine(VisionSystem.GetProjectDirectory(null), "Images");
            }

            if(!Directory.Exists(gPath))
            {
                // Every call creates the folder if it is missing, including calls made for
                // playback or for scanning.
                Directory.CreateDirectory(gPath);
            }
            // The extension is built from the enum name, for example AcquireExt.JPG gives ".jpg".
            // GetCurrentFile compares it against lowercased names.
            ext = "." + AcquireExtension.ToString().ToLower();

            // A search pattern is wanted: the first "%T" becomes "*" and a trailing "*" is added.
            // "demoimage" gives "demoimage*", and "cam%T" gives "cam**".
            if(findPrefix == true)
            {
                prefix = oStrings[(int)oStr.oPrefix];
                int pos = prefix.IndexOf("%T");
                if(pos >= 0)
                {
                    prefix = prefix.Substring(0, pos) + "*" + prefix.Substring(pos + 2);
                }

                prefix = prefix + "*";
            }
            else
            {

                // A real file name is wanted: the first "%T" is replaced by the current time in
                // vsTimeStampFormat. The time is taken on each call, so successive saves get
                // different names.
                prefix = AcquirePrefix;
                int pos = prefix.IndexOf("%T");
                if(pos >= 0) // if %T is specified, we need to parse in a timestamp.
                {
                    prefix = prefix.Substring(0, pos) + DateTime.Now.ToString(vsTimeStampFormat) + prefix.Substring(pos + 2);
                }
            }
        }

        /// <summary>
        /// Gets the next image to save.
        /// </summary>
        /// <returns>image save index</returns>
        private int GetNextIndex()
        {
            int Index = 0;
            string gPath;
            string prefix;
            string ext;
            GetFileSaveDetails(true, out gPath, out prefix, out ext);
            // The pattern has no extension, so files of every extension that start with the prefix
            // count toward the highest index.
            string[] files = Directory.GetFiles(gPath, prefix);
            foreach(string file in files)
            {
                // The index is the second-to-last token after splitting on '_', '.' and '\0'.
                // "demoimage_00042.png" splits into demoimage, 00042 and png, giving 42.
                // Underscores inside a timestamp add tokens but leave the index in that position.
                string[] filebreakdown = GetFileFromPath(file).Split(new char[] { '_', '.', '\0' });
                // Names with fewer than three tokens, such as "demoimage.png", carry no index and
                // are skipped.
                if(filebreakdown.Length > 2)
                {
                    if(Index < NumberUtils.ConvertToInteger(filebreakdown[filebreakdown.Length - 2]))
                    {
                        Index = NumberUtils.ConvertToInteger(filebreakdown[filebreakdown.Length - 2]);
                    }
                }
            }
            // The result is one past the highest index found, so an empty folder gives 1 and a
            // folder holding index 42 gives 43.
            return (Index + 1);
        }

        /// <summary>
        /// Saves an image to disk.
        /// </summary>
        /// <param name="Index">index of the image to save</param>
        /// <returns>Error code</returns>
        private int SaveImage(int Index)
        {
            int rt = 0;

            try
            {
                string gPath;
                string prefix;
                string ext;
                // The prefix comes back with any "%T" already replaced by the current timestamp.
                GetFileSaveDetails(false, out gPath, out prefix, out ext);

                string imagefile;
                // With AcquireMaxSaveImages at 0 no index is appended, so each save overwrites the
                // same file unless the prefix contains "%T".
                if(AcquireMaxSaveImages != 0)
                {
                    string index = StringUtils.ToString(Index);
                    // Left-pads to five digits: index 7 takes Substring(1, 4) of "00000" to give
                    // "00007", and 42 gives "00042"; a five-digit index adds no zeros.
                    index = ("00000").Substring(1, 5 - index.Length) + index;
                    prefix = prefix + "_" + index;
                }

                imagefile = Path.Combine(gPath, prefix + ext);
                VisionCameraImage cameraImage = CameraImage;
                // The Vis4 buffer is refreshed, as UpdateActiveLayer also does, before the file is
                // written.
                cameraImage.UpdateVis4Buffer(); //update vis4's if we have them.
                cameraImage.SaveToFile(imagefile);
            }

            catch
            {
                // Any exception while naming, creating the folder or writing becomes -1 for Doit
                // to return.
                rt = -1;
            }


            return rt;
        }

        /// <summary>
        /// Strips the file from a string path
        /// </summary>
        /// <param name="Path">Image key</param>
        /// <returns>Filename of image</returns>
        private string GetFileFromPath(string Path)
        {
            // Splits on backslashes only and keeps the last part, so "D:\img\a.png" gives "a.png",
            // while a name without backslashes is returned whole.
            string[] mySplit = Path.Split(new char[] { '\\' });
            if(mySplit.Length > 0)
            {
                return mySplit[mySplit.Length - 1];
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Gets the current file loaded for playback
        /// </summary>
        /// <returns>File name of current image playback</returns>
        private string GetCurrentFile()
        {
            // A remembered file that no longer ends with the current extension is dropped. For
            // example, after switching from PNG to JPG, playback restarts at the first ".jpg"
            // file.
            if(!string.IsNullOrEmpty(oCurrentFile))
            {
                string ext;
                string prefix;
                string gPath;
                GetFileSaveDetails(false, out gPath, out prefix, out ext);
                if(!oCurrentFile.ToLower().EndsWith(ext))
                {
                    oCurrentFile = string.Empty;
                }
            }
            return oCurrentFile;
        }


        /// <summary>
        /// Get the next image to load for playback
        /// </summary>
        /// <param name="currentFile">File name of the current file</param>
        /// <returns>next file name</returns>
        private string GetNextFile(string currentFile)
        {
            try
            {
                string gPath;
                string prefix;
                string ext;
                GetFileSaveDetails(true, out gPath, out prefix, out ext);

                // The pattern joins the wildcard prefix and the extension, for example
                // "demoimage*.png", and the files come back in whatever order Directory.GetFiles
                // yields.
                string[] files = Directory.GetFiles(gPath, (prefix + ext));

                // An empty folder yields an empty name, which LoadImageFromDisk reports as an
                // error.
                if(files.Length == 0)
                {
                    return "";
                }

                // The remembered file is matched case-insensitively and the one after it is
                // returned; the last file matches but has no successor.
                for(int i = 0; i < files.Length; i++)
                {
                    if((GetFileFromPath(files[i]).ToLower() == (currentFile.ToLower())) && (i < (files.Length - 1)))
                    {
                        return GetFileFromPath(files[i + 1]);
                    }
                }
                // When the current file is empty, absent from the folder or last, playback wraps
                // to the first file. With a.png, b.png and c.png, the current file c.png leads
                // back to a.png.
                return GetFileFromPath(files[0]);
            }

            catch(Exception e)
            {
                // A listing failure is logged and yields an empty name, which LoadImageFromDisk
                // reports as -1.
                Log(e);
                return "";
            }
        }

        private int CheckCameraProperty(CameraProperty<int> property, string sValue)
        {
            // "auto", trimmed and in any case, is recorded as the int.MinValue marker only when
            // the property allows automatic mode. Otherwise it is parsed like a number.
            if(property.CanAuto)
            {
                if(string.Compare("auto", sValue?.Trim(), true) == 0)
                {
                    return int.MinValue;
                }
            }

            int value = NumberUtils.ConvertToInteger(sValue);
            if(!property.IsSupported)
            {
                // Unsupported properties always store 0, whatever text was given.
                return 0;
            }
            else
            {
                // The value is clamped into the camera's range; with Minimum 1 and Maximum 100,
                // "0" stores 1 and "250" stores 100.
                if(value < property.Minimum)
                {
                    value = property.Minimum;
                }

                if(value > property.Maximum)
                {
                    value = property.Maximum;
                }
                return value;
            }
        }

        private string GetCameraProperty(CameraProperty<int> property, int value)
        {
            // Unsupported properties show "N/A" whatever is stored.
            if(!property.IsSupported)
            {
                return "N/A";
            }

            // The int.MinValue marker written by CheckCameraProperty is shown back as "Auto" for
            // properties that allow it.
            if(property.CanAuto && value == int.MinValue)
            {
                return "Auto";
            }
            return StringUtils.ToString(value);
        }

        private string InitializePropertyValue(CameraProperty<int> property)
        {
            // The camera's current state is turned into the same text form the setters accept:
            // "Auto" when automatic is active, otherwise the current value.
            if(property.CanAuto && property.IsAuto)
            {
                return "Auto";
            }
            else
            {
                return StringUtils.ToString(property.Value);
            }
        }

        private void ApplyParameter(CameraProperty<int> parameter, string value)
        {
            // The comparison ignores case but not surrounding spaces, so the "Auto" produced by
            // GetCameraProperty switches the camera to automatic. IsAuto is set here without
            // checking CanAuto.
            if(string.Compare(value, "auto", true) == 0)
            {
                parameter.IsAuto = true;
            }
            else
            {
                // Automatic mode is turned off only where the camera allows it, before the numeric
                // value is written.
                if(parameter.CanAuto)
                {
                    parameter.IsAuto = false;
                }
                parameter.Value = NumberUtils.ConvertToInteger(value);
            }
        }

        #region "Enums"
        /// <summary>
        /// Integer Opetators for Acquire Tool
        /// </summary>
        public enum iOperate
        {
            /// <summary>
            /// Acquisition Mode flag - (0=Normal, 1=Save, 2=Image From File)
            /// </summary>
            oMode = 1,

            /// <summary>
            /// If a color camera active layer flag (0=None, 1=Red, 2=Green, 3=Blue)
            /// </summary>
            oLayer = 2,

            /// <summary>
            /// Enable external trigger flag
            /// </summary>
            oEnableTrigger = 3,

            /// <summary>
            /// External trigger  timeout
            /// </summary>
            oTriggerTimeout = 4,

            /// <summary>
            /// Enable Acquisition Buffering (0 - no buffering, 1 - buffering on)
            /// </summary>
            oBufferImage = 5,

            /// <summary>
            /// Max number of saved images
            /// </summary>
            oMaxSaveImages = 6,

            /// <summary>
            /// Set the fill gray level of the image buffer
            /// </summary>
            oFillGrayLevel = 7,

            /// <summary>
            /// Enables the flat field operation
            /// </summary>
            oFlatFieldEnabled = 8,

            /// <summary>
            /// Measure time to acquire and save individual image
            /// </summary>
            oSaveImageTime = 9,

            /// <summary>
            /// Video Property Operators
            /// </summary>
            
            oDsBrightness = 10,
            oDsContrast = 11,
            oDsHue = 12,
            oDsSaturation = 13,
            oDsSharpness = 14,
            oDsGamma = 15,
            oDsColorEnable = 16,
            oDsWhiteBalance = 17,
            oDsBacklight = 18,
            oDsGain = 19,
            oDsExposure = 20,
            oDsPixelClock = 21,

            /// <summary>
            /// Read AOI only flag
            /// </summary>
            oDsAOIAcquire = 25,

            /// <summary>
            /// Trigger type
            /// </summary>
            oTriggerType = 29,

            /// <summary>
            /// Acquire save image type
            /// </summary>
            oAcquireExtension = 30,

            /// <summary>
            /// Image offset value
            /// </summary>
            oUeyeOffset = 31,

            /// <summary>
            /// Image gain boost
            /// </summary>
            oUeyeGainBoost = 32,

            /// <summary>
            /// Image Red gain value
            /// </summary>
            oUeyeRedGain = 33,

            /// <summary>
            /// Image Green gain value
            /// </summary>
            oUeyeGreenGain = 34,

            /// <summary>
            /// Image Blue gain value
            /// </summary>
            oUeyeBlueGain = 35,

            /// <summary>
            /// Image Focus position
            /// </summary>
            oUeyeFocus = 36,

            /// <summary>
            /// Image Zoom position
            /// </summary>
            oUeyeZoom = 37,

            /// <summary>
            /// Save image quality setting.
            /// </summary>
            oJpgSaveQuality = 38
        }

        /// <summary>
        /// Float Operators for Acquire Tool
        /// </summary>
        public enum sOperate
        {
            /// <summary>
            /// no function
            /// </summary>
            none = 0,

            /// <summary>
            /// exposure parameter for vision system
            /// </summary>
            sExposureTime = 1,

            /// <summary>
            /// gain parameter for vision system
            /// </summary>
            sGain = 2,

            /// <summary>
            /// offset parameter for vision system
            /// </summary>
            sOffset = 3,

            /// <summary>
            /// Red Gain (fACTOR 0-12) -1=MONO (NOT COLOR)
            /// </summary>
            sRed = 4,

            /// <summary>
            /// Green Gain (fACTOR 0-12) -1=MONO (NOT COLOR)
            /// </summary>
            sGreen = 5,

            /// <summary>
            /// Blue Gain (fACTOR 0-12) -1=MONO (NOT COLOR)
            /// </summary>
            sBlue = 6,

            /// <summary>
            /// AOI XPos
            /// </summary>
            oDsAOIXPos = 17,

            /// <summary>
            /// AOI YPos
            /// </summary>
            oDsAOIYPos = 18,

            /// <summary>
            /// AOI Width
            /// </summary>
            oDsAOIWidth = 19,

            /// <summary>
            /// AOI Height
            /// </summary>
            oDsAOIHeight = 20
        }

        /// <summary>
        /// String operators for Acquire Tool
        /// </summary>
        public enum oStr
        {
            /// <summary>
            /// Path for file save/playback
            /// </summary>
            oPath = 1,

            /// <summary>
            /// Prefix for file save/playback
            /// </summary>
            oPrefix,

            /// <summary>
            /// Flat field file name
            /// </summary>
            oFlatFieldFileName
        }

        #endregion

        #region "Acquire_Vars__Defaults"
        /// <summary>
        /// Integer settings, indexed by iOperate values up to 38. Unset slots are 0, so until
        /// something is stored ActiveLayer reads Monochrome, AcquireMode reads NORMAL_ACQUIRE and
        /// the camera settings read 0.
        /// </summary>
        private int[] iOpr = new int[61];
        /// <summary>
        /// Float variables
        /// </summary>
        private float[] sOpr = new float[41];
        /// <summary>
        /// String variabls
        /// </summary>
        private string[] oStrings = new string[4];

        /// <summary>
        /// File data time stamp format
        /// </summary>
        private const string vsTimeStampFormat = "yyyyMMdd-HH_mm_ss-fff";
        /// <summary>
        /// The ring buffer counter for overwriting images (AcquireMaxSaveImages)
        /// </summary>
        private int oRingCounter = 1;
        /// <summary>
        /// Current file played (string)
        /// </summary>
        private string oCurrentFile = "";
        #endregion

    }
}

/*
 * Answers camera-related text commands for a vision system by routing each property name to a
 * small handler that reads or changes one camera. Get requests carry their arguments in and their
 * result out through the same `value` string. Set requests can trigger an image acquisition or
 * store a camera alias. Most camera handlers first resolve the camera through the base
 * `GetCamera`, and any error code it returns goes back unchanged. Aliases are not kept on the
 * camera but in the settings service, under a key built from the camera number, so the get and set
 * paths must build that key the same way.
 */
using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Util;
using System.Linq;
using Ralvenia.Common.Core.Settings;

namespace ObmeRel.System.Commands.System
{
    internal class CameraInfoSystemCommand : PropertyQueryCommandBase
    {
        /// <summary>
        /// Alias storage for the `cameraalias` get and set paths; this command keeps no other state
        /// of its own beyond the base class.
        /// </summary>
        private readonly ISettingsService settingsService;

        public CameraInfoSystemCommand(ILogService logService, ISettingsService settingsService, VisionSystem visionSystem)
            : base(logService, visionSystem)
        {
            this.settingsService = settingsService;
            // Names this command answers to. A name missing from the switch in `OnProcessGet` or
            // `OnProcessSet` falls to `SubstitutionFailed` for that direction; `cameraalias` is
            // the only name handled in both.
            CommandNames = new[]
            {
                "cameracount",
                "cameraname",
                "cameraalias",
                "cameratype",
                "cameraresolutions",
                "cameraresolution",
                "cameraacquire",
                "camerainfo",
                "cameraframeheight",
                "cameraframewidth",
                "getcalibrationmethods",
            };
        }

        public override string GetHelpDescription(string property)
        {
            // Starts from the base text so names without a case below keep whatever the base
            // returns.
            var description = base.GetHelpDescription(property);
            switch (property)
            {
                case "cameracount":
                    description = "Returns the number of cameras available: system.cameracount";
                    break;

                case "cameraname":
                    description = "Returns the name of the specified camera: system.cameraname {camera-number}";
                    break;

                case "cameraalias":
                    description = "Gets or sets the alias for the specified camera: system.cameraalias {camera-number]";
                    break;

                case "cameratype":
                    description = "Returns the camera type name for the specified camera: system.cameratype {camera-number}";
                    break;

                case "cameraresolutions":
                    description = "Returns the resolutions available for the specified camera: system.cameraresolutions {camera-number}";
                    break;

                case "cameraresolution":
                    description = "Returns the resolution for the specified camera: system.cameraresolution {camera-number}";
                    break;

                case "cameraacquire":
                    description = "Take a picture with the specified camera: system.cameraacquire {camera-number}";
                    break;

                case "camerainfo":
                    description = "Gets camera information for the specified camera: system.camerainfo {camera-number}";
                    break;

                case "cameraframeheight":
                    description = "Gets the camera frame height the specified camera: system.cameraframeheight {camera-number}";
                    break;

                case "cameraframewidth":
                    description = "Gets the camera width height the specified camera: system.cameraframewidth {camera-number}";
                    break;

                case "getcalibrationmethods":
                    description = "Returns the available robot-to-camera calibration type based on the vision system hardware configuration: system.getcalibrationmethods";
                    break;
            }

            return description;
        }

        /// <summary>
        /// `value` arrives holding the argument text and leaves holding the result; names with no
        /// get handler here, such as `cameraacquire`, return `SubstitutionFailed`.
        /// </summary>
        protected override ErrorCodes OnProcessGet(string property, ref string value)
        {
            var errorCode = ErrorCodes.SubstitutionFailed;

            switch (property)
            {
                case "cameracount":
                    errorCode = ProcessGetCameraCount(ref value);
                    break;

                case "cameraname":
                    errorCode = ProcessGetCameraName(ref value);
                    break;

                case "cameraalias":
                    errorCode = ProcessGetCameraAlias(ref value); 
                    break;

                case "cameratype":
                    errorCode = ProcessGetCameraType(ref value);
                    break;

                case "cameraresolutions":
                    errorCode = ProcessGetCameraResolutions(ref value);
                    break;

                case "cameraresolution":
                    errorCode = ProcessGetCameraResolution(ref value);
                    break;

                case "camerainfo":
                    errorCode = ProcessGetCameraInfo(ref value);
                    break;

                case "cameraframeheight":
                    errorCode = ProcessGetCameraHeight(ref value);
                    break;

                case "cameraframewidth":
                    errorCode = ProcessGetCameraWidth(ref value);
                    break;

                case "getcalibrationmethods":
                    errorCode = ProcessGetCalibrationMethods(ref value);
                    break;
            }

            return errorCode;
        }



        /// <summary>
        /// Only `cameraacquire` and `cameraalias` can be set; any other name, such as
        /// `cameracount`, returns `SubstitutionFailed`.
        /// </summary>
        protected override ErrorCodes OnProcessSet(string property, ref string value)
        {
            var errorCode = ErrorCodes.SubstitutionFailed;

            switch (property)
            {
                case "cameraacquire":
                    errorCode = ProcessCameraAcquire(value);
                    break;

                case "cameraalias":
                    errorCode = ProcessSetCameraAlias(value);
                    break;

            }

            return errorCode;
        }

        private ErrorCodes ProcessGetCameraCount(ref string value)
        {
            // No argument is read, so any text passed in is replaced by the count; with no cameras
            // the result is "0".
            value = StringUtils.ToString(VisionSystem.CameraManager.Cameras.Length);
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessGetCameraName(ref string value)
        {
            // `GetCamera` works on `value` by reference; when it fails, its code is returned at
            // once and this method writes no result.
            var errorcode = GetCamera(ref value, out var camera);
            if (errorcode != ErrorCodes.NoError)
            {
                return errorcode;
            }

            value = camera.Information.FriendlyName;
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessGetCameraAlias(ref string value)
        {
            // This overload also gives back the camera number, which is needed to build the
            // settings key.
            var errorcode = GetCamera(ref value, out var camera, out var cameraNumber);
            if (errorcode != ErrorCodes.NoError)   
            {
                return errorcode;
            }
            // For camera number 2 the key is "Camera2_Alias"; a camera with no stored alias yields
            // an empty string rather than an error.
            var key = "Camera" + StringUtils.ToString(cameraNumber) + "_Alias";           
            value = settingsService.GetSetting<string>(key, string.Empty);
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessGetCameraType(ref string value)
        {
            var errorcode = GetCamera(ref value, out var camera);
            if (errorcode != ErrorCodes.NoError)
            {
                return errorcode;
            }

            value = camera.Information.Provider.Name;
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessGetCameraResolutions(ref string value)
        {
            var errorcode = GetCamera(ref value, out var camera);
            if (errorcode != ErrorCodes.NoError)
            {
                return errorcode;
            }

            // Each resolution becomes "WxH" and they are joined by single spaces, so 640x480 and
            // 1280x960 give "640x480 1280x960"; an empty list gives an empty string.
            var list = camera.Information.AvailableResolutions.Select(r => $"{r.Width}x{r.Height}");
            value = string.Join(" ", list);
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessGetCameraResolution(ref string value)
        {
            var errorcode = GetCamera(ref value, out var camera);
            if (errorcode != ErrorCodes.NoError)
            {
                return errorcode;
            }

            // Reports `ResolutionIndex` as a plain number, not as a width-by-height pair like
            // `cameraresolutions`.
            value = StringUtils.ToString(camera.Information.ResolutionIndex);
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessGetCameraInfo(ref string value)
        {
            var errorcode = GetCamera(ref value, out var camera);
            if (errorcode != ErrorCodes.NoError)
            {
                return errorcode;
            }

            var sb = new global::System.Text.StringBuilder();

            // The semicolon separates the friendly name from the image information text that
            // follows it, e.g. "Cam1;" plus whatever `GetImageInformation` returns.
            sb.Append(camera.Information.FriendlyName + ";");
            sb.Append(camera.PrimaryImage.GetImageInformation());

            value = sb.ToString();
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessGetCameraHeight(ref string value)
        {
            var errorcode = GetCamera(ref value, out var camera);
            if (errorcode != ErrorCodes.NoError)
            {
                return errorcode;
            }

            value = StringUtils.ToString(camera.Information.FrameHeight);
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessGetCameraWidth(ref string value)
        {
            var errorcode = GetCamera(ref value, out var camera);
            if (errorcode != ErrorCodes.NoError)
            {
                return errorcode;
            }

            value = StringUtils.ToString(camera.Information.FrameWidth);
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessGetCalibrationMethods(ref string value)
        {
            // Returns the fixed value 8 without reading the argument or querying any camera.
            value = StringUtils.ToString(8);
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessCameraAcquire(string value)
        {
            // `value` is a by-value parameter here, so `GetCamera` works on this method's own
            // copy.
            var errorcode = GetCamera(ref value, out var camera);
            if (errorcode != ErrorCodes.NoError)
            {
                return errorcode;
            }

            camera.PrimaryImage.AcquireImage(true);
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessSetCameraAlias(string value)
        {
            // After this call `value` holds whatever text `GetCamera` leaves in it, and that text
            // is what gets stored as the alias.
            var errorcode = GetCamera(ref value, out var camera, out var cameraNumber);
            if (errorcode != ErrorCodes.NoError)
            {
                return errorcode;
            }
            var key = "Camera" + StringUtils.ToString(cameraNumber) + "_Alias";
            // Same key format as `ProcessGetCameraAlias`, so a later get of `cameraalias` for this
            // camera number returns the stored text.
            settingsService.UpdateSetting(key, value);
            return ErrorCodes.NoError;
        }
    }
}

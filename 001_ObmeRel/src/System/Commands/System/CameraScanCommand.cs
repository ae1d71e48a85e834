/*
 * Answers property queries about cameras found by a hardware scan and applies a new assignment of
 * camera numbers. Get requests are dispatched by property name to handlers that share the cached
 * scanInformation array. Only "count" forces a fresh scan; every other handler scans only when
 * nothing is cached yet. Handlers read a scan number from the start of the value text and write
 * their answer back into the same string. The "configure" set request reads a camera count
 * followed by that many triples and builds a map from camera number to scanned camera information.
 * It passes the map to the vision system only if every triple is valid.
 */
using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Util;
using ObmeRel.Camera;
using System.Collections.Generic;
using System.Linq;

namespace ObmeRel.System.Commands.System
{
    internal class CameraScanCommand : PropertyQueryCommandBase
    {
        /// <summary>
        /// Results of the most recent CameraManager.Scan, shared by all handlers; null until the
        /// first query, and entry i answers to scan number i+1 in get requests.
        /// </summary>
        private CameraInformation[] scanInformation;

        public CameraScanCommand(ILogService logService, VisionSystem visionSystem)
            : base(logService, visionSystem)
        {
            // Property names this command recognizes; "configure" is handled only as a set and the
            // rest only as gets.
            CommandNames = new string[] { "count", "name", "type", "resolutions", "resolution", "cameranumber", "configure" };
        }

        public override string GetHelpDescription(string property)
        {
            // Starts from the base description so properties not listed below keep the base class
            // text.
            string ds = base.GetHelpDescription(property);
            switch (property)
            {
                case "count": ds = "Returns the number of cameras detected in the scan: camerascan.count"; break;
                case "name": ds = "Returns the name of the specified camera: camerascan.name {camera-scan-number}"; break;
                case "type": ds = "Returns the camera type name for the specified camera: camerascan.cameratype {camera-scan-number}"; break;
                case "resolutions": ds = "Returns the resolutions available for the specified camera: camerascan.resolutions {camera-scan-number}"; break;
                case "resolution": ds = "Returns the resolution for the specified camera: camerascan.resolution {camera-scan-number}"; break;
                case "cameranumber": ds = "Returns the camera number associated with the specified camera: camerascan.cameranumber {camera-scan-number}"; break;
                case "configure": ds = "Updates the camera configuration: camerascan.configure {camera-count} {camera-1-number} {camera-1-scan-index} {camera-1-resolution-index} ..."; break;
                default: break;
            }

            return ds;
        }

        protected override ErrorCodes OnProcessGet(string property, ref string value)
        {
            // Stays UnrecognizedCommand for any property not matched below, including "configure"
            // sent as a get.
            ErrorCodes ec = ErrorCodes.UnrecognizedCommand;

            switch (property)
            {
                case "count": ec = ProcessGetCameraCount(ref value); break;
                case "name": ec = ProcessGetCameraName(ref value); break;
                case "type": ec = ProcessGetCameraType(ref value); break;
                case "resolutions": ec = ProcessGetCameraResolutions(ref value); break;
                case "resolution": ec = ProcessGetCameraResolution(ref value); break;
                case "cameranumber": ec = ProcessGetCameraNumber(ref value); break;
                default: break;
            }

            return ec;
        }

        protected override ErrorCodes OnProcessSet(string property, ref string value)
        {
            // Only "configure" is settable; any other property returns UnrecognizedCommand.
            ErrorCodes ec = ErrorCodes.UnrecognizedCommand;

            switch (property)
            {
                case "configure": ec = ProcessCameraConfigure(value); break;
                default: break;
            }

            return ec;
        }

        private ErrorCodes ProcessGetCameraCount(ref string value)
        {
            // Passing true rescans on every count request, which replaces the array that later
            // name, type and resolution queries index into.
            CheckScanResults(true);

            value = StringUtils.ToString(scanInformation.Length);
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessGetCameraName(ref string value)
        {
            CheckScanResults();

            // Consumes the scan number from value; a number that cannot be decoded or lies outside
            // 1..Length gives InvalidParameter.
            CameraInformation info = GetCameraInformation(ref value);
            if (info == null) { return ErrorCodes.InvalidParameter; }

            value = info.FriendlyName;
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessGetCameraType(ref string value)
        {
            CheckScanResults();

            CameraInformation info = GetCameraInformation(ref value);
            if (info == null) { return ErrorCodes.InvalidParameter; }

            value = info.Provider.Name;
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessGetCameraResolutions(ref string value)
        {
            CheckScanResults();

            CameraInformation info = GetCameraInformation(ref value);
            if (info == null) { return ErrorCodes.InvalidParameter; }

            // Formats each resolution as width x height joined by spaces, e.g. "640x480 1280x720";
            // an empty list yields an empty string.
            IEnumerable<string> temp = info.AvailableResolutions.Select(r => $"{r.Width}x{r.Height}");
            value = string.Join(" ", temp);

            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessGetCameraResolution(ref string value)
        {
            CheckScanResults();

            CameraInformation info = GetCameraInformation(ref value);
            if (info == null) { return ErrorCodes.InvalidParameter; }

            // Looks for a configured camera matching the scanned one by provider reference,
            // friendly name and device name; if one is found its live information supplies the
            // index, otherwise the scan entry's own index is reported.
            CameraDevice device = VisionSystem.CameraManager.Cameras.FirstOrDefault(c => (object)c.Information.Provider == (object)info.Provider && c.Information.FriendlyName == info.FriendlyName && c.Information.DeviceName == info.DeviceName);
            if(device != null) { info = device.Information; }
            value = StringUtils.ToString(info.ResolutionIndex);

            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessGetCameraNumber(ref string value)
        {
            CheckScanResults();

            CameraInformation info = GetCameraInformation(ref value);
            if (info == null) { return ErrorCodes.InvalidParameter; }

            CameraDevice device = VisionSystem.CameraManager.Cameras.FirstOrDefault(c => (object)c.Information.Provider == (object)info.Provider && c.Information.FriendlyName == info.FriendlyName && c.Information.DeviceName == info.DeviceName);
            // A scanned camera that is not currently configured reports -1 instead of an error.
            int cameraIndex = device == null ? -1 : VisionSystem.CameraManager.GetCameraNumber(device);
            value = StringUtils.ToString(cameraIndex);

            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessCameraConfigure(string value)
        {
            // Reuses cached results if present, so scan indices follow the order of the last scan;
            // they are 0-based here, unlike the 1-based numbers taken by get queries.
            CheckScanResults();

            ErrorCodes ec = DecodeCommandText(ref value, out int numberOfCameras);
            if (ec != ErrorCodes.NoError) { return ec; }

            Dictionary<int, CameraInformation> cameraNumberMap = new Dictionary<int, CameraInformation>();

            // Each pass consumes three numbers; e.g. count 2 with triples (1,0,1) and (2,1,0)
            // gives camera 1 scan index 0 at resolution 1, and camera 2 scan index 1 at resolution
            // 0.
            for (int i = 0; i < numberOfCameras; i++)
            {
                ec = DecodeCommandText(ref value, out int cameraNumber, out int scanIndex, out int resolutionIndex);
                if (ec != ErrorCodes.NoError) { return ec; }

                if ((scanIndex < 0) || (scanIndex >= scanInformation.Length)) { return ErrorCodes.InvalidConfiguration; }
                CameraInformation scanInfo = scanInformation[scanIndex];

                if ((resolutionIndex < 0) || (resolutionIndex >= scanInfo.AvailableResolutions.Length)) { return ErrorCodes.InvalidConfiguration; }
                // The resolution is written onto the cached scan entry at once, so it stays
                // changed even if a later triple makes the request fail.
                scanInfo.CurrentResolution = scanInfo.AvailableResolutions[resolutionIndex];

                // A camera number repeated within one request rejects the whole configuration.
                if (cameraNumberMap.ContainsKey(cameraNumber)) { return ErrorCodes.InvalidConfiguration; }
                cameraNumberMap.Add(cameraNumber, scanInfo);
            }

            // Reached only after every triple passed, so the vision system never receives a
            // partial map.
            VisionSystem.UpdateCameraConfiguration(cameraNumberMap);
            return ErrorCodes.NoError;
        }

        private CameraInformation GetCameraInformation(ref string value)
        {
            // Scan numbers are 1-based: with three cameras, 1 maps to scanInformation[0] and 3 to
            // [2], while 0 or 4 return null.
            if ((DecodeCommandText(ref value, out int cameraIndex) != ErrorCodes.NoError) || (cameraIndex < 1) || (cameraIndex > scanInformation.Length)) { return null; }

            CameraInformation info = scanInformation[cameraIndex - 1];
            return info;
        }

        private void CheckScanResults(bool alwaysScan = false)
        {
            // Scans only when forced or when nothing is cached, so repeated get requests reuse the
            // same array.
            if (alwaysScan || scanInformation == null) { scanInformation = VisionSystem.CameraManager.Scan(); }
        }
    }
}

/*
 * Handles the set forms of system.loadimage and system.saveimage, moving a camera's primary image
 * to or from a file. OnProcessSet routes each command name to its own handler. Each handler first
 * calls GetCamera, which takes value by reference, and then uses whatever remains in value as the
 * file path, so the camera number must come before the file name.
 */
using Ralvenia.Common.Communication.Protocols;
using Ralvenia.Common.Core.Logging;
using ObmeRel.Camera;
using Ralvenia.Common.Communication.Protocols.PVComm;


namespace ObmeRel.System.Commands.System
{
    internal class ImageSystemCommand : PropertyQueryCommandBase
    {
        public ImageSystemCommand(ILogService logService, VisionSystem visionSystem) : base(logService, visionSystem)
        {
            // These names are the only properties OnProcessSet matches; any other name leaves the
            // result at SystemCommandNotFound.
            CommandNames = new string[] { "loadimage", "saveimage" };
        }

        public override string GetHelpDescription(string property)
        {
            string description = base.GetHelpDescription(property);

            switch (property)
            {
                case "loadimage":
                    {
                        description = "Load the specified image file: system.loadimage {camera-number} {file-name}";
                        break;
                    }

                case "saveimage":
                    {
                        description = "Saves the image in the specified camera to a file: system.saveimage {camera-number} {file-name}";
                        break;
                    }
            }

            return description;
        }

        protected override ErrorCodes OnProcessSet(string property, ref string value)
        {
            ErrorCodes error = ErrorCodes.SystemCommandNotFound;

            switch (property)
            {
                case "loadimage":
                    {
                        error = ProcessLoadImage(value);
                        break;
                    }

                case "saveimage":
                    {
                        error = ProcessSaveImage(value);
                        break;
                    }
            }

            return error;
        }

        private ErrorCodes ProcessLoadImage(string value)
        {
            CameraDevice camera;
            // A failure from GetCamera is returned unchanged and no file is touched; on success,
            // GetCamera has rewritten value and it now holds the text used as the path.
            ErrorCodes error = GetCamera(ref value, out camera);
            if (error != ErrorCodes.Success)
            {
                return error;
            }

            string imageFilePath = value;
            camera.PrimaryImage.LoadFromFile(imageFilePath);

            return ErrorCodes.Success;
        }

        private ErrorCodes ProcessSaveImage(string value)
        {
            CameraDevice camera;
            ErrorCodes error = GetCamera(ref value, out camera);
            if (error != ErrorCodes.Success)
            {
                return error;
            }

            string imageFilePath = value;
            // The remaining text is passed on as the path, and Success is returned once SaveToFile
            // returns.
            camera.PrimaryImage.SaveToFile(imageFilePath);

            return ErrorCodes.Success;
        }
    }
}

using System;
using System.Diagnostics;

using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Communication.Protocols.PVRemote.Client;
using ObmeRel.Camera;
using Ralvenia.Common.Core.Serialization;
using Ralvenia.Common.Core.Errors;

namespace ObmeRel.System.Commands
{
    /// <summary>
    /// Base implementation for Property Query commands. Parses command strings and make either Get or Set calls.
    /// </summary>
    public abstract class PropertyQueryCommandBase : CommandBase
    {
        private readonly Stopwatch stopwatch;

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyQueryCommandBase"/> class.
        /// </summary>
        /// <param name="logService">The log service.</param>
        /// <param name="visionSystem">The vision system.</param>
        protected PropertyQueryCommandBase(ILogService logService, VisionSystem visionSystem) : base(logService, visionSystem)
        {
            this.stopwatch = new Stopwatch();
        }

        /// <summary>
        /// Processes the specified command.
        /// </summary>
        /// <param name="property">Actual property we are working on.</param>
        /// <param name="value">Value we want to SET or we GOT as response.</param>
        /// <param name="access">Type of command. SET or GET.</param>
        /// <returns>Error code for this operation.</returns>
        public ErrorCodes Process(string property, PropertyAccess access, ref string value)
        {
            ErrorCodes errorCode = ErrorCodes.Success;
            var oldVal = value;

            try
            {
                stopwatch.Restart();

                if (access == PropertyAccess.Get)
                {
                    errorCode = OnProcessGet(property, ref value);
                }
                else
                {
                    errorCode = OnProcessSet(property, ref value);
                }

                stopwatch.Stop();

                DebugLog(string.Format("PropertyQuery time: {0} ms", stopwatch.ElapsedMilliseconds));
            }
            catch (SerializationException ex)
            {
                LogCommandDetails(access, oldVal);

                Log(ex);
                errorCode = ex.ErrorCode;
            }
            catch (CommunicationException commEx)
            {
                LogCommandDetails(access, oldVal);

                Log(commEx);
                // Assumes the communication error code has the same numeric meaning in ErrorCodes.
                errorCode = (ErrorCodes)commEx.ErrorCode;
            }
            catch (Exception ex)
            {
                LogCommandDetails(access, oldVal);

                Log(ex);
                errorCode = ErrorCodes.InternalError;
            }

            return errorCode;
        }

        /// <summary>
        /// Called when the [process get].
        /// </summary>
        /// <param name="property">The property.</param>
        /// <param name="value">The value.</param>
        /// <returns>Outcome status of call.</returns>
        protected virtual ErrorCodes OnProcessGet(string property, ref string value)
        {
            return ErrorCodes.InternalError;
        }

        /// <summary>
        /// Called when the [process set].
        /// </summary>
        /// <param name="property">The property.</param>
        /// <param name="value">The value.</param>
        /// <returns>Outcome status of call.</returns>
        protected virtual ErrorCodes OnProcessSet(string property, ref string value)
        {
            return ErrorCodes.InternalError;
        }

        /// <summary>
        /// Return help text for property.
        /// </summary>
        /// <param name="property"></param>
        /// <returns></returns>
        public virtual string GetHelpDescription(string property)
        {
            return "not implemented";
        }

        /// <summary>
        /// Gets the camera.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="camera">The camera.</param>
        /// <returns>Outcome status of call.</returns>
        protected ErrorCodes GetCamera(ref string value, out CameraDevice camera)
        {
            int cameraNumber;
            return GetCamera(ref value, out camera, out cameraNumber);
        }

        /// <summary>
        /// Gets the camera.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="camera">The camera.</param>
        /// <param name="cameraNumber">The camera number.</param>
        /// <returns>Outcome status of call.</returns>
        protected ErrorCodes GetCamera(ref string value, out CameraDevice camera, out int cameraNumber)
        {
            cameraNumber = -1;
            camera = null;

            // Get the desired camera
            var decodeStatus = DecodeCommandText(ref value, out int cameraIndex);
            if (decodeStatus != ErrorCodes.Success)
            {
                return decodeStatus;
            }

            CameraDevice tmpCamera = null;

            Action getAction = () =>
            {
                tmpCamera = VisionSystem.CameraManager.GetCamera(cameraIndex);
            };

            VisionSystem.ExecutionManager.Invoke(getAction, Int32.MaxValue);

            // Success is returned even when the manager gives back a null camera, so callers must
            // check camera themselves.
            cameraNumber = cameraIndex;
            camera = tmpCamera;
            return ErrorCodes.Success;
        }

        /// <summary>
        /// Parses the parameter.
        /// </summary>
        /// <typeparam name="T">The value type</typeparam>
        /// <param name="setter">The setter.</param>
        /// <param name="value">The value.</param>
        /// <returns>Outcome status of call.</returns>
        protected ErrorCodes ParseParameter<T>(Action<T> setter, ref string value)
        {
            var status = DecodeCommandText(ref value, out T parameterValue);

            if (status != ErrorCodes.Success)
            {
                return status;
            }

            setter(parameterValue);

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Logs the type of the command details.
        /// </summary>
        /// <param name="accessType">Type of the access.</param>
        /// <param name="command">The command.</param>
        private void LogCommandDetails(PropertyAccess accessType, string command)
        {
            string summary = $"{accessType} {command}";

            Log(LogLevel.Info, summary);
        }
    }
}

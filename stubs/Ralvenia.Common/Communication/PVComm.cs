// Stand-in for the maker's PVComm protocol types (status codes and access modes), written for this program.
using System;

namespace Ralvenia.Common.Communication.Protocols.PVComm
{
    /// <summary>
    /// Status codes sent to clients by name and number: every success spelling is 0, every failure
    /// is negative.
    /// </summary>
    public enum ErrorCodes
    {
        Success = 0, NoError = 0, None = 0, VS_OK = 0, PASS = 0,
        ArgumentError = -1, AttributeNotRecognized = -2, CameraNotAssigned = -3, CommandParameterError = -4,
        ECProjectInvalidCameraConfiguration = -5, ECProjectVisionToolAlreadyExists = -6, ECProjectVisionToolInvalidCamera = -7,
        FAIL_TOOL_PARAMETERS_CONFLICT = -8, FiducialsNotFound = -9, GenericExecutionException = -10, INVALID_LOCATION = -11,
        InternalError = -12, Internal_CameraImageNotFound = -13, Internal_CommandParseError = -14, Internal_FileNotFound = -15,
        Internal_ObjectNotFound = -16, InvalidArgument = -17, InvalidConfiguration = -18, InvalidParameter = -19,
        InvalidProcessName = -20, InvalidToolName = -21, LicenseInvalid = -22, MissingProperty = -23, MissingVisionTool = -24,
        NOT_FOUND = -25, NoProjectLoaded = -26, OPERATION_FAILED = -27, ProjectAlreadyExists = -28,
        ProjectMustBeSavedBeforeNewProjectLoad = -29, ProjectNotFound = -30, ResultIndexOutOfBounds = -31,
        SubstitutionFailed = -32, SystemCommandNotFound = -33, ToolNameNotFound = -34, ToolNotFoundError = -35,
        UNKNOWN_COMMAND = -36, UnknownCommandOrProperty = -37, UnrecognizedCommand = -38, VISIONLIB_NO_LICENSE = -39,
        VisionToolResultIndexOutOfRange = -40, VpNotLicensed = -41, VpResultNotFound = -42, VsNotTrained = -43,
    }

    public enum PropertyAccess { GET = 0, Get = GET, PropertyRead = GET, SET = 1 }
}

namespace Ralvenia.Common.Communication.Protocols.PVRemote.Client
{
    using Ralvenia.Common.Communication.Protocols.PVComm;

    /// <summary>Carries a protocol status code out of the vision system to the command layer.</summary>
    public class CommunicationException : Exception
    {
        public CommunicationException(ErrorCodes errorCode)
            : base(errorCode.ToString())
        {
            ErrorCode = (int)errorCode;
        }

        public int ErrorCode { get; }
    }
}

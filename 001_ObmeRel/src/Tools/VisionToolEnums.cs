namespace ObmeRel.Tools
{
    /// <summary>
    /// Label shown for an inspection.
    /// </summary>
    public enum InspectLabelType
    {
        NONE = 0,
        PASS = 1,
        FAIL = 2,
        PASS_AND_FAIL = 3,
        VALUE_REAL = 4,
        VALUE_INTEGER = 5,
        LABEL = 6
    }

    /// <summary>
    /// Mode a vision tool operates in.
    /// </summary>
    public enum OperationMode
    {
        VsEditMode = 0,
        VsRunMode = 1,
        VsNoMode = -1,
        VsCalibMode = 2,
        VsLearnMode = 3,
        VsOrganizeMode = 4,
        VsResetMode = 5,
        VsSetMode = 6,
        VsSetupMode = 7,
        VsTeachMode = 8,
        VsTestMode = 9
    }

    /// <summary>
    /// Number of results returned by a vision tool.
    /// </summary>
    public enum ReturnMode
    {
        VsReturnOne = 0,
        VsReturnAll = 1
    }

    /// <summary>
    /// Shape of a vision tool.
    /// </summary>
    public enum Shape
    {
        None = 0,
        Rectangle = 1,
        Squire = 2,
        Circle = 3,
        Line = 4
    }

    /// <summary>
    /// Status of an inspection.
    /// </summary>
    public enum VsInspectStt
    {
        Pass = 0,
        Fail = -1
    }

    /// <summary>
    /// Type of result of a vision tool.
    /// </summary>
    public enum VsResultType
    {
        NONE = 0,
        POINT = 1,
        LINE = 2,
        FRAME = 4,
        ARC = 5,
        // Show-mask flags and tool states; kept apart from the values above.
        PASS = 8,
        MATCH_ERROR = 16,
        NO_SCORE = 32,
        BLOB = 64,
        REGION_RESULT_VALUE = 128,
        TRIANGLE_OUTLINED_GOLD = 256
    }

    /// <summary>
    /// Return code of a tool's internal steps.
    /// </summary>
    public static class ExitCode
    {
        public const int OK = 0;
    }

    /// <summary>
    /// Tests a result's ObjectErrorCode: (code &amp; ErrorDetection) == Found means found.
    /// </summary>
    public static class ResultCode
    {
        public const int Found = 0;
        public const int ErrorDetection = 0xFFFF;
    }

    /// <summary>
    /// What ArcFitter fits; equal to ObmeRel.ArcFitter.FindWhat.
    /// </summary>
    public enum ArcFitterFindWhat
    {
        FIND_RADIUS = (int)ObmeRel.ArcFitter.FindWhat.FIND_RADIUS,
        FIND_CENTER = (int)ObmeRel.ArcFitter.FindWhat.FIND_CENTER,
        FIND_CIRCLE = (int)ObmeRel.ArcFitter.FindWhat.FIND_CIRCLE
    }

    /// <summary>
    /// Edge polarity used by ArcFitter; equal to ObmeRel.ArcFitter.UseWhichEdges.
    /// </summary>
    public enum VsEdgeDetectDirectionType
    {
        POSITIVE_WITH_NEGATIVE = (int)ObmeRel.ArcFitter.UseWhichEdges.POSITIVE_WITH_NEGATIVE
    }

    /// <summary>
    /// Inspection status of a tool.
    /// </summary>
    public enum InspectResultValuesType
    {
        INSP_RES_PASS = 0
    }

    /// <summary>
    /// Bits of a tool's result display mask.
    /// </summary>
    public enum VsToolResultBitCommands
    {
        DisplayPosition = 0
    }

    /// <summary>
    /// Default result display of a tool.
    /// </summary>
    public enum ShowResultTypes
    {
        None = 0
    }
}

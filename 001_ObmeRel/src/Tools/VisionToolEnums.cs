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
        VALUE_INTEGER = 5
    }

    /// <summary>
    /// Mode a vision tool operates in.
    /// </summary>
    public enum OperationMode
    {
        VsEditMode = 0,
        VsRunMode = 1,
        VsNoMode = -1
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
        ARC = 5
    }
}

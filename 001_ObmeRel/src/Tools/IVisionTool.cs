using Ralvenia.Common.Communication.Protocols.PVComm;
using System;
using System.Collections;
using Ralvenia.Common.Core.Logging;
using ObmeRel.Camera;
using ObmeRel.System;
using ObmeRel.Tools.Wrappers;

namespace ObmeRel.Tools
{
    /// <summary>
    /// Contract that every vision tool implements. Tool instances are looked up by their exact
    /// runtime type when generating preview images.
    /// </summary>
    public interface IVisionTool : IDisposable
    {
        #region Properties

        /// <summary>
        /// The image access type requested 
        /// </summary>
        ImageBufferType ImageBufferAccessType { get; }

        /// <summary>
        /// The last execution time of the Vision Tool
        /// </summary>
        long LastExecutionTime { get; set; }

        /// <summary>
        /// The Name of the vision tool - must be unique
        /// </summary>
        String Name { get; set; }

        /// <summary>
        /// The X position of the vision tool - sometimes this parameter is not used
        /// </summary>
        float XPos { get; set; }

        /// <summary>
        /// The Y position of the vision tool - sometimes this parameter is not used
        /// </summary>
        float YPos { get; set; }

        /// <summary>
        /// The width of the Vision Tool
        /// </summary>
        float Width { get; set; }

        /// <summary>
        /// The height of the Vision Tool
        /// </summary>
        float Height { get; set; }

        /// <summary>
        /// The rotation in degrees (+/-180) of the vision tool - not always used
        /// </summary>
        float Angle { get; set; }

        /// <summary>
        /// The X offset if needed for a relative vision tool
        /// </summary>
        float OffsetX { get; set; }

        /// <summary>
        /// The Y offset if needed for a relative vision tool
        /// </summary>
        float OffsetY { get; set; }

        /// <summary>
        /// The offset angle if needed for a relative vision tool
        /// </summary>
        float OffsetAngle { get; set; }

        /// <summary>
        /// The number of the camera associated with this tool
        /// </summary>
        int CameraNumber { get; set; }

        /// <summary>
        /// The shape of the tool - used for ROI display
        /// </summary>
        Shape ToolShape { get; }

        /// <summary>
        /// The results of a tool execution in inspect mode
        /// </summary>
        ResultObject Result { get; set; }

        /// <summary>
        /// The type of result (if any) for the tool.
        /// </summary>
        VsResultType ResultType { get; }

        /// <summary>
        /// The type of results to show in inspect/display
        /// </summary>
        VsResultType ShowResults { get; set; }

        /// <summary>
        /// Sets the flag if the tool has finished or not.
        /// </summary>
        bool IsComplete { get; set; }

        /// <summary>
        /// Get or Set the MaxResults
        /// </summary>
        Int32 MaxResults { get; set; }

        /// <summary>
        /// The list of relative tools - used by the vs editor...not by dongle!
        /// </summary>
        ArrayList RelativeToolList { get; }

        /// <summary>
        /// Enables automatic setting of the tool when saved. 
        /// </summary>
        bool AutoSetTool { get; set; }

        /// <summary>
        /// Sets what the maximum we will want to output. 
        /// </summary>
        float InspectMax { get; set; }

        /// <summary>
        /// Sets what the minimum we will want to output. 
        /// </summary>
        float InspectMin { get; set; }

        /// <summary>
        /// If a tool can return a result on failing it will set this flag to true.
        /// True: tool returnResult decides if a result should be returned. False: default behavior where not passing keeps the 'previous' value.
        /// </summary>
        bool ResultOnNotFound { get; }

        #endregion

        /// <summary>
        /// Performs the VsTool function
        /// </summary>
        /// <param name="OperateMode">The mode of operation to use</param>
        /// <param name="RetMode">The type of return expected</param>
        /// <param name="isRemote"></param>
        /// <returns>The returned value from the execution</returns>
        Int32 Doit(OperationMode OperateMode, ReturnMode RetMode, Boolean isRemote) ;

				/// <summary>
				/// Clears the links of a particular tool
				/// </summary>
				/// <param name="Mode">Mode to clear - RUN or EDIT</param>
				/// <returns></returns>
				Int32 ClearLinks(OperationMode Mode);

        /// <summary>
        /// Clears the relative tools
        /// </summary>
        /// <param name="vsTool">Vision tool to remove</param>
        /// <returns></returns>
        Int32 ClearRelTool(IVisionTool vsTool);

        /// <summary>
        /// Initializes the tool
        /// </summary>
        /// <returns></returns>
        Int32 InitTool();

        /// <summary>
        /// Supplies the vision system, logger and camera number the tool will run against.
        /// </summary>
        void InitializeHandles(VisionSystem visionSystem, ILogService logService, int cameraNumber);

        /// <summary>
        /// Sets the tool's properties up to their initial values.
        /// </summary>
        void InitToolProperties();

        /// <summary>
        /// Saves the tool
        /// </summary>
        /// <param name="SavePath">Path to save the tool to</param>
        /// <returns></returns>
        Int32 SaveTool(String SavePath);

        /// <summary>
        /// Clones a tool
        /// </summary>
        /// <returns></returns>
        IVisionTool Clone();

        /// <summary>
        /// Queries the tool for the specified property
        /// </summary>
        /// <param name="Mode">The mode to do the query in</param>
        /// <param name="PropertyName">The property name to act on</param>
        /// <param name="Value">The property value if a set operation, the value if a get operation</param>
        /// <returns></returns>
        ErrorCodes PropertyQuery(PropertyAccess Mode, String PropertyName, ref String Value);

        /// <summary>
        /// Checks if the tool runs properly on the specified computer
        /// </summary>
        /// <returns></returns>
        ErrorCodes PreProcessExecutionCheck();
    }
}

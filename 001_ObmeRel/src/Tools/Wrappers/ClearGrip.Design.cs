/*
 * Declares the enumerations and flat parameter arrays behind the ClearGrip tool, plus a
 * constructor that sets Mat image access, a rectangular shape, FRAME result type and a display
 * scale of 1.0. The enumeration values are array positions: the properties in the other part of
 * the class read and write sSize, sIns, iIns and iOpr through them, so each enum member names one
 * slot rather than a meaningful number.
 */
using Ralvenia.Common.Core.Util;
using ObmeRel.Camera;
using ObmeRel.System;
using System;
namespace ObmeRel.Tools.Wrappers
{
    [Serializable]
    public partial class ClearGrip : VisionToolBase, IVisionTool, IDisposable, IRelativeVisionTool
    {
        #region Wrapper Public Enumerations

        public enum CGInspectType
        {
            NONE = 0,
	        EDGE_COUNT = 1
        }

        /// <summary>
        /// iEdgeCount and iArea index the two sData entries each result carries, the edge pixel
        /// count and the region pixel count.
        /// </summary>
        public enum ResultIndex
        {
	        iEdgeCount=0,
	        iArea=1,
	        iResultFlag=2
        }

        /// <summary>
        /// Values index sSize, which has 16 slots, so 10 is the highest position in use.
        /// </summary>
        public enum eAsize: int
        {
	        oWidth=2,
	        oHeight=3,
	        oXoffset=8,
	        oYoffset=9,
	        oAngleOffset=10
        }

        public enum iInspect: int
        {
	        oInsType=0,
	        oInsLabelType=1,
	        oInsStt=2
        }

        /// <summary>
        /// Values index iOpr, which has 11 slots.
        /// </summary>
        public enum iOperate: int
        {
	        oEdgeThresh=1,
	        oShowFootPrint=5,
	        oShowOptions=6,
	        oShowResults=7,
	        oMaxResults=8,
	        oResultOnNotFound=9,
        }

        public enum sInspect: int
        {
	        oInsMin=0,
	        oInsMax=1,
	        oInsActual=2
        }

        #endregion

        /// <summary>
        /// Once Doit finishes, it returns early while this is true; only ClearLinks or the
        /// IsComplete setter clears it.
        /// </summary>
        private bool oIsComplete = false;
        private ResultObject oResult = new ResultObject();

        //! Input Size Data (width,height,x,y,angle,x,y)
        private float[] sSize = new float[16];
        //! Inspection Data (min,max,actual)
        private float[] sIns = new float[11];
        //! Inspection Options
        private int[] iIns = new int[11];
        //! Operator Options
        private int[] iOpr = new int[11];

        //! Vision Tool to be used
        public IVisionTool relativeVisionTool=null;

        // Constructor
        public ClearGrip()
        {
            // Initialize Vision Tool Handles
            ImageBufferAccessType = ImageBufferType.Mat;
            ToolShape = Shape.Rectangle;
            ResultType = VsResultType.FRAME;
            ResultDisplayScale = 1.0;
        }
    }
}

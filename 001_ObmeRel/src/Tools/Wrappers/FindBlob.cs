/*
 * Wraps a connectivity blob finder as a vision tool that finds blobs or holes inside a rectangle
 * of a camera image and turns each find into a VisionResult. Settings live in four small arrays
 * (sIns, iIns, sOpr, iOpr), which the public properties index through the nested enumerations, and
 * SetToolProperties pushes them into the finder before each run. Doit rebuilds the finder and runs
 * it once, or once per result of a linked parent tool. setResults then collects and filters the
 * results, and Doit may sort and truncate them. InspectionTest checks one chosen measurement per
 * result against InspectMin and InspectMax, and IsComplete caches a finished run until ClearLinks
 * resets it.
 */
using System;
using System.CodeDom;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using ObmeRel;
using Ralvenia.Common.Core.Util;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Communication.Protocols.PVComm;
using ObmeRel.Camera;
using ObmeRel.Tools.Wrappers.Serialization;
using ObmeRel.Utils;
using ObmeRel.System;
#pragma warning disable 162
namespace ObmeRel.Tools.Wrappers
{
	/// <summary>
	/// When a parent tool is linked through oRelTool, Doit repeats the whole search once per parent
	/// result. Only Doit, ClearLinks, Result and IsComplete of the parent are used by this class.
	/// </summary>
	[Serializable]
	public class FindBlob : VisionToolBase, IVisionTool, IDisposable, IRelativeVisionTool
	{
        #region Private class-level declarations.

        /// <summary>
        /// Capacities passed to every new Connectivity as blob count, blob table size and run
        /// count. InitTool and InitToolProperties raise them to 5000, 10000 and 20000. iMaxRuns
        /// also sizes the border chain buffer in setResults at 2 × runs + 1 entries.
        /// </summary>
        private int iMaxBlobs = 300;
        private int iMaxBlobTableSize = 5000;
        private int iMaxRuns = 10000;
        /// <summary>
        /// Created by InitTool or InitToolProperties, then disposed and recreated at the start of
        /// every uncached Doit. Dispose releases whichever instance is current.
        /// </summary>
        private ObmeRel.Connectivity blobFinder;

        /// <summary>
        /// Set true at the end of Doit. While it is true, Doit returns oLastResult at once without
        /// touching the finder, and ClearLinks is what resets it.
        /// </summary>
        private bool oIsComplete;
        /// <summary>
        /// Holds the raw finder flags of the last run. The normal end of Doit returns only their
        /// low 16 bits, but the cached early return hands back this full value.
        /// </summary>
        private int oLastResult;
        /// <summary>
        /// Parent tool for chained searches; null means a single search at XPos, YPos.
        /// </summary>
        public IVisionTool oRelTool;

        private ResultObject oResult = new ResultObject();

        // Store results as a private variable and
        //  use a property to control results access.
        private float[] sIns = new float[21];
        /// <summary>
        /// Indexed by iInspect: inspect type, label type and the tool-wide status (0 pass, -1
        /// fail). sIns above is indexed by sInspect and holds InspectMin, InspectMax and the last
        /// actual value. This class reads and writes only the first three slots of each.
        /// </summary>
        private int[] iIns = new int[21];
        /// <summary>
        /// sOpr holds the two float radius filters at sOperate 0 and 1. iOpr holds every integer
        /// setting at its iOperate index (1 to 19), including a rounded copy of each radius filter
        /// at 15 and 16.
        /// </summary>
        private float[] sOpr = new float[21];
        private int[] iOpr = new int[21];

        private IVisionTool[] oVt = new IVisionTool[1];

        #endregion

        /// <summary>
        /// Sets only display and shape defaults; the settings arrays stay zero until
        /// InitToolProperties or the property setters fill them.
        /// </summary>
        public FindBlob()
        {
            ImageBufferAccessType = ImageBufferType.Vis4;
            ToolShape = Shape.Rectangle;
            ResultType = VsResultType.FRAME;
            ResultDisplayScale = 1d;
        }

        #region Declarations of enumerated types.

        /// <summary>
        /// Selects the measurement that InspectionTest checks. The value is stored as an int in
        /// iIns and matched by the integer cases there, and NONE (0) turns the check off and makes
        /// InspectPassed report N/A.
        /// </summary>
        public enum ToolInspectType
        {
            NONE = 0,
            NUM_BLOB_FOUND,
            MAX_RADIUS,
            MIN_RADIUS,
            MAX_RADIUS_ANGLE,
            MIN_RADIUS_ANGLE,
            MAJOR_AXIS_ANGLE,
            MINOR_AXIS_ANGLE,
            BLOB_AREA,
            MAJOR_LENGTH,
            MINOR_LENGTH,
            PERIM_LENGTH
        }

        /// <summary>
        /// Chooses the Theta of each result: CENTER gives 0, MAX and MIN_RADIUS give the largest
        /// and smallest radius angle, MAJOR and MINOR_AXIS give the offset angles. PERIMETER
        /// switches setResults to border sampling. Because the mode is stored as an int,
        /// InitToolProperties' value 1 means RESULT_BLOB_MAX_RADIUS.
        /// </summary>
        public enum ResultModeType
        {
            RESULT_BLOB_CENTER,
            RESULT_BLOB_MAX_RADIUS,
            RESULT_BLOB_MIN_RADIUS,
            RESULT_BLOB_MAJOR_AXIS,
            RESULT_BLOB_MINOR_AXIS,
            RESULT_BLOB_PERIMETER
        }

        /// <summary>
        /// Ordering applied by Doit after setResults. The area orders read sData[iBlobArea], and
        /// CENTER_MOST uses distance to XPos, YPos. LEFT and RIGHT put the smallest or largest Xpos
        /// first, and BOTTOM and TOP the smallest or largest Ypos first.
        /// </summary>
        public enum ResultSortType
        {
            SORT_NONE,
            SORT_MAX_AREA,
            SORT_MIN_AREA,
            SORT_CENTER_MOST,
            SORT_LEFT_MOST,
            SORT_RIGHT_MOST,
            SORT_TOP_MOST,
            SORT_BOTTOM_MOST
        }

        /// <summary>
        /// setResults reports blobs for BLOBS_ONLY and BLOBS_AND_HOLES, and holes for HOLES_ONLY
        /// and BLOBS_AND_HOLES. The stored default 0 is BLOBS_ONLY.
        /// </summary>
        public enum ReturnType
        {
            BLOBS_ONLY,
            BLOBS_AND_HOLES,
            HOLES_ONLY
        }

        /// <summary>
        /// The numeric value goes straight into the finder's sBackground through SetToolProperties,
        /// so DARK_OBJECT passes 255 and LIGHT_OBJECT passes 0.
        /// </summary>
        public enum ObjectType
        {
            DARK_OBJECT = 255,
            LIGHT_OBJECT = 0
        }

        #endregion

        #region integer index enumerations

        public enum sOperate
        {
            oMaxRadLength = 0,		// These enumerations define the indices
            oMinRadLength = 1		//   for the float specifiers 'sInspect'
        }							//   and 'sOperate' below.

        /// <summary>
        /// No member maps to 0, so iOpr[0] is never addressed by a property. Indices 15 and 16 hold
        /// rounded integer copies of the float radius filters.
        /// </summary>
        public enum iOperate
        {
            oMinArea = 1,			// These enumerations define the indices
            oMaxArea = 2,			//   for the integer specifiers 'iInspect'
            oMinHoleArea = 3,		//   and 'iOperate' below.
            oBlobReturnType = 4,
            oResultMode = 5,
            oShowOptions = 6,
            oShowResults = 7,
            oMaxResults = 8,
            oBlackToWhite = 9,
            oBackground = 10,
            oSampleRate = 11,
            oWhiteToBlack = 12,
            oObjectColor = 13,
            oMaxHoleArea = 14,
            oMaxRadLength = 15,
            oMinRadLength = 16,
            oIgnoreClip = 17,
            oSortMode = 18,
            oResultOnNotFound = 19

        }


        public enum sInspect
        {
            oInsMin = 0,		// These enumerations define the indices
            oInsMax = 1,		//   for the float specifiers 'sInspect'
            oInsActual = 2		//   and 'sOperate' below.
        }


        public enum iInspect
        {
            oInsType = 0,	// These enumerations define the indices
            oInsLabelType = 1,	//   for the integer specifiers 'iInspect'
            oInsStt = 2		//   and 'iOperate' below.
        }

        /// <summary>
        /// Positions within each result's sData array of 13 floats. Blob and hole results fill 3 to
        /// 12, and perimeter samples also fill 0 (blob number counting from 1) and 2 (blob count).
        /// Doit's area sorts read index 3.
        /// </summary>
        public enum ResultIndex
        {
            iObjectIdx = 0,
            iArea, //area of object
            iMaxNumBlobs,
            iBlobArea,
            iMinRadiusAngle,
            iMinRadiusLength,
            iMaxRadiusAngle,
            iMaxRadiusLength,
            iMajorAxisAngle,
            iMajorAxisLength,
            iMinorAxisAngle,
            iMinorAxisLength,
            iBlobPerimLength
        }

        #endregion

        #region [Inspection Check Boxes Definitions]


        [Browsable(false)]
        [Description("Vision tool has been executed")]
        [Category("Status")]
        [DefaultValue(0)]
        public bool IsComplete
        {
            get
            {
                return oIsComplete;
            }

            set
            {
                oIsComplete = value;
            }
        }

        /// <summary>
        /// Result.Results is an ArrayList of VisionResult objects. Each uncached run clears it or
        /// replaces it with a sorted copy, and InitTool and InitializeHandles give it a fresh empty
        /// list.
        /// </summary>
        [Browsable(false)]
        public ResultObject Result
        {
            get { return oResult; }
            set { oResult = value; }
        }

        [Description("Width of Tool")]
        [Category("2. Region Of Interest")]
        [DefaultValue(0)]
        public float Width
        {
            get;set;
        }
        [Description("Height of Tool")]
        [Category("2. Region Of Interest")]
        [DefaultValue(0)]
        public float Height
        {
            get;
            set;
        }

        /// <summary>
        /// Lower bound for every inspect type. The test uses &lt;, so a value equal to InspectMin
        /// passes.
        /// </summary>
        [Description("Inspect Min Value")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        public float InspectMin
        {
            get
            {
                return sIns[(int)sInspect.oInsMin];
            }

            set
            {
                sIns[(int)sInspect.oInsMin] = value;
            }
        }

        /// <summary>
        /// Upper bound, set to 100 by InitToolProperties. The test uses &gt;, so a value equal to
        /// InspectMax passes.
        /// </summary>
        [Description("Inspect Max Value")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        public float InspectMax
        {
            get
            {
                return sIns[(int)sInspect.oInsMax];
            }

            set
            {
                sIns[(int)sInspect.oInsMax] = value;
            }
        }

        /// <summary>
        /// Besides choosing the order, any value other than SORT_NONE makes shape mode collect up
        /// to 9999 results. MaxResults truncation then happens only after sorting in Doit.
        /// </summary>
        [Description("Result Sort")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public ResultSortType ResultSort
        {
            get
            {
                return (ResultSortType)iOpr[(int)iOperate.oSortMode];
            }

            set
            {
                iOpr[(int)iOperate.oSortMode] = (int)value;
            }
        }

        [Description("Result Mode")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public ResultModeType ResultMode
        {
            get
            {
                return (ResultModeType)iOpr[(int)iOperate.oResultMode];
            }

            set
            {
                iOpr[(int)iOperate.oResultMode] = (int)value;

                // Writing the mode also rewrites ShowResults: POINT for perimeter sampling and
                // FRAME otherwise. Set ShowResults after ResultMode to keep a different value.
                if (value == ResultModeType.RESULT_BLOB_PERIMETER)
                {
                    ShowResults = VsResultType.POINT;
                }
                else
                {
                    ShowResults = VsResultType.FRAME;
                }
            }
        }

        [Description("Show Result Graphics")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public VsResultType ShowResults
        {
            get
            {
                return (VsResultType) iOpr[(int) iOperate.oShowResults];
            }

            set
            {
                iOpr[(int) iOperate.oShowResults] = (int) value;
            }
        }

        [Browsable(true)]
        [Description("The color to use when rendering the result markers")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public ResultColor ResultDisplayColor
        {
            get;set;
        }

        [Browsable(true)]
        [Description("The scale for the size of the result")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public double ResultDisplayScale
        {
            get;set;
        }

        [Browsable(true)]
        [Description("X offset applied to result")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public float OffsetX
        {
            get; set;
        }

        [Browsable(true)]
        [Description("Y offset applied to result")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public float OffsetY
        {
            get;set;
        }

        [Browsable(true)]
        [Description("Angle offset applied to result")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public float OffsetAngle
        {
            get;set;
        }

        /// <summary>
        /// A negative value (InitToolProperties uses -1) means no limit: setResults then uses 9999
        /// and Doit's sort uses 99999. With 0, setResults returns before searching, yet a sort
        /// still keeps one entry if the list holds any, such as a not-found placeholder.
        /// </summary>
        [Browsable(true)]
        [Description("Maximum number of requested results")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public int MaxResults
        {
            get
            {
                return iOpr[(int)iOperate.oMaxResults];
            }

            set
            {
                iOpr[(int)iOperate.oMaxResults] = value;
            }
        }
        /// <summary>
        /// Read-only here. Doit writes iOpr[19] from VisionConstants.vsResultOnNotFound at the
        /// start of every uncached run, replacing whatever the slot held.
        /// </summary>
        [Browsable(true)]
        [Description("Output result if not found")]
        [Category("5. Results Settings")]
        [DefaultValue(0)]
        public bool ResultOnNotFound
        {
            get
            {
                return NumberUtils.ConvertToBoolean(iOpr[(int)iOperate.oResultOnNotFound]);
            }
        }
        


        #endregion


        #region [ CALLBACK PROPERTIES ]
        /// <summary>
        /// Returns a new list on every call, empty or holding only the parent tool.
        /// </summary>
        [Browsable(false)]

        public ArrayList RelativeToolList
        {
            get
            {
                var list = new ArrayList();
                if (oRelTool != null)
                {
                    list.Add(oRelTool);

                }
                
                return list;
            }
        }

        #endregion

        #region [ Operate Check Box Property Declarations ] 

        /// <summary>
        /// Runs the search and returns the low 16 bits of the finder flags. The order is: cache
        /// check, finder rebuild, settings push, then the chained or the single search, the
        /// not-found placeholder, and finally sorting with truncation.
        /// </summary>
        public int Doit(OperationMode oMode,  ReturnMode rMode, bool isRemote)
		{
			CamImage Img = CameraImage.ImageHandle;

			if (IsComplete)
			{
				return oLastResult;
			}

			// Refreshed on every uncached run, so ResultOnNotFound follows the global constant.
			iOpr[(int)iOperate.oResultOnNotFound] = NumberUtils.ConvertToInteger(VisionConstants.vsResultOnNotFound);
			

			var worldCenter = new PointF();

			// NEW VISION SET-UP BEFORE YOU DO ANYTHING

			try
			{
				// Disposes the previous finder and builds a new one on the current camera image
				// with the tool rectangle. An exception here is only logged, and the later steps
				// then use whatever blobFinder holds.
				blobFinder.Dispose();

				// APPLY TOOL RECTANGLE
				ObmeRel.vbVsToolRect toolRect = new ObmeRel.vbVsToolRect();
				toolRect.dCenter = new double[2];
				toolRect.dCenter[0] = XPos;
				toolRect.dCenter[1] = YPos;
				toolRect.dHeight = Height;
				toolRect.dWidth = Width;

				blobFinder = new ObmeRel.Connectivity(Img.oCamImage, toolRect, 1, iMaxBlobs, iMaxBlobTableSize, iMaxRuns);
			}
			catch (Exception ex)
			{
                Log(ex);
			}

			try
			{
                // Must come after the rebuild so the thresholds and area limits reach the new
                // finder rather than the disposed one.
                Log("PV.Connectivity.Doit: Setting Tool Properties", true);

				// SET PROPERTIES
				SetToolProperties();
            }
			catch (Exception ex)
			{
                Log(ex);
			}


			// -------------------------
			// Check for Relative Tool
			// -------------------------
			if (oRelTool != null)
			{
				// Only a direct link to itself is caught. This return leaves IsComplete false and
				// the previous results untouched.
				if (oRelTool == this)
				{
					Log("Circular Link Detected", false);
					return 0;
				}

				// In set mode the parent is asked for one result and otherwise for all; this tool
				// then searches once per parent result.
				if (oMode == OperationMode.VsSetMode)
				{
					oRelTool.Doit(oMode, ReturnMode.VsReturnOne,isRemote);
				}
				else
				{
					oRelTool.Doit(oMode, ReturnMode.VsReturnAll,isRemote);
				}

				if (oRelTool.Result.ResultCount > 0)
				{
					// FIRST, clear results
                    Result.Results.Clear();

                    // Results are cleared once before the loop, so finds for all parent results
                    // accumulate in one list. resultIndex keeps counting across them: two parent
                    // results giving 3 and 2 blobs yield ObjectIndex 0 to 4.
                    int resultIndex = 0;
                    // i runs from 1 to ResultCount inclusive, the numbering ResultSelect takes
                    // here.
                    for (int i = 1; i <= oRelTool.Result.ResultCount; i++)
                    {
                        oRelTool.Result.ResultSelect = i;

                        double theta = oRelTool.Result.ResultSelected.Theta;
                        double angle = Angle;
                        int errorCode = oRelTool.Result.ResultSelected.ObjectErrorCode;

                        
                        // The tool's own XPos, YPos are passed with the parent to
                        // vsGetWorldPosition, and the returned point becomes this pass's rectangle
                        // centre. Width and Height stay as set.
                        worldCenter = CoordinateUtils.vsGetWorldPosition(oRelTool,XPos, YPos);

                        blobFinder.tToolRect.dCenter[0] = worldCenter.X;
                        blobFinder.tToolRect.dCenter[1] = worldCenter.Y;
                        blobFinder.tToolRect.dWidth = Width;
                        blobFinder.tToolRect.dHeight = Height;

                        

                        // Perform Find Connectivity Fit using the tool rectangle
                        try
                        {
                            blobFinder.DoIt();
                        }
                        catch (Exception ex)
                        {
                            Log(ex);
                        }

                        // Taken from iResultFlags after DoIt, whereas the single path stores
                        // DoIt's return value.
                        oLastResult = (int)blobFinder.iResultFlags;

                        // Check Results
                        if (oLastResult == 0 | (oLastResult & 0xffff) == 0)
                        {
                            // The sIns actual value and the iIns status are passed as they stand
                            // from earlier inspections. A nonzero status is copied onto every
                            // result this call creates.
                            setResults(rMode, (ResultModeType)iOpr[(int)iOperate.oResultMode], blobFinder.iResultFlags, sIns[(int)sInspect.oInsActual], iIns[(int)iInspect.oInsStt], ref resultIndex);
                               
                        }
                        else
                        {
                            // With an inspection type configured, a failed search still adds a
                            // result. It sits at the unmapped tool position XPos, YPos and carries
                            // the full finder flags as its error code.
                            if (iIns[(int)iInspect.oInsType] != 0)
                            {
                                VisionResult tu = new VisionResult();

                                tu.Xpos = XPos;
                                tu.Ypos = YPos;
                                tu.Theta = Angle;

                                if (oRelTool != null)
                                {
                                    tu.ObjectID = oRelTool.Result.ResultSelected.ObjectID;
                                    tu.ObjectIndex = oRelTool.Result.ResultSelected.ObjectIndex;
                                }

                                tu.sData = new float[13];									// for result return

                                tu.InspectStatus = NumberUtils.ConvertToInteger(true);
                                tu.ObjectErrorCode = (int)blobFinder.iResultFlags;    // add result code to Result

                                Result.Results.Add(tu);
                            }
                            else
                            {
                                // Without inspection, a placeholder is added only when
                                // ResultOnNotFound is set, and it carries the fixed code -4024
                                // instead of the flags.
                                if (ResultOnNotFound)
                                {
                                    VisionResult vt = new VisionResult();

                                    vt.Xpos = XPos;
                                    vt.Ypos = YPos;
                                    vt.Theta = Angle;

                                    if (oRelTool != null)
                                    {
                                        vt.ObjectID = oRelTool.Result.ResultSelected.ObjectID;
                                        vt.ObjectIndex = oRelTool.Result.ResultSelected.ObjectIndex;
                                    }

                                    vt.sData = new float[13];									// for result return
                                    vt.ObjectErrorCode = -4024;
                                    vt.InspectStatus = NumberUtils.ConvertToInteger(true);
                                    Result.Results.Add(vt);
                                }
                            }
                        }
                    }
                }
				else
				{
					// No results from parent tool; since we chained the results, it seems accurate
					//  to clear the results as well.
					Result.Results.Clear();
				}
			}
			else
			{
				// ---------------------------------
				// No Relative Tool is Chained
				// ---------------------------------

                Log("PV.Connectivity.Doit: Setting tToolRect", true);


                // Single search: the rectangle is centred on the tool's own XPos, YPos with no
                // mapping.
                blobFinder.tToolRect.dCenter[0] = XPos;
				blobFinder.tToolRect.dCenter[1] = YPos;
				blobFinder.tToolRect.dWidth = Width;
				blobFinder.tToolRect.dHeight = Height;

                // Perform Find Connectivity Fit using the tool rectangle
                try
                {
                    Log("PV.Connectivity.Doit: blobFinder.Doit", true);

                    // If DoIt throws, oLastResult keeps its value from the previous run, and
                    // setResults still walks whatever the finder holds.
                    oLastResult = blobFinder.DoIt();
                }
                catch (Exception ex)
                {
                    Log(ex);
                }

                // Clear prior results
                Result.Results.Clear();

                // ObjectIndex numbering starts at 0 on each uncached run without a parent.
                int i = 0;

                setResults(rMode, (ResultModeType)iOpr[(int)iOperate.oResultMode], (ObmeRel.Connectivity.ResultFlags)oLastResult, sIns[(int)sInspect.oInsActual], iIns[(int)iInspect.oInsStt], ref i);
			}

            // When nothing was reported at all, one result is added at the tool position with
            // error code 0x40. It carries an empty sData array.
            if(ResultOnNotFound && Result.Results.Count==0)
            {
                VisionResult tu = new VisionResult();

                tu.Xpos = XPos;
                tu.Ypos = YPos;
                tu.Theta = Angle;
                tu.sData = new float[13];
                tu.InspectStatus = NumberUtils.ConvertToInteger(true);
                tu.ObjectErrorCode = 0x40;
                Result.Results.Add(tu);
            }
            // Truncation limit for the sort cases, where a negative MaxResults means 99999.
            // SORT_NONE skips truncation here, leaving any limit to setResults.
            int max = iOpr[(int)iOperate.oMaxResults];
			if (max < 0)
			{
                max = 99999;
            }
			int count = 0;

			switch (ResultSort)
			{
				
				// Each case is a selection sort. Every pass scans the remaining list, moves the
				// best entry to results, renumbers ObjectIndex from 0 and stops after max entries.
				// Leftovers are dropped when Result.Results is replaced, and ties keep the
				// earliest entry because comparisons are strict. Example: areas 5, 9, 3 with max 2
				// give 9 (index 0) and 5 (index 1), and 3 is dropped. Cost grows with the square
				// of the count.
				case ResultSortType.SORT_MAX_AREA:
					{
						ArrayList results = new ArrayList();
						VisionResult resultToAdd = null;
						var obcount = 0;
						while (Result.Results.Count > 0)
						{
							// Starts below any non-negative area, so each pass picks an entry.
							// Placeholders have all-zero sData and sort as area 0.
							var bestArea = -1f;
							foreach (VisionResult tt in Result.Results)
							{
								if (tt.sData[3] > bestArea)
								{
									resultToAdd = tt;
									bestArea = resultToAdd.sData[3];
								}
							}

							resultToAdd.ObjectIndex = obcount;
							results.Add(resultToAdd);
							obcount++;
							Result.Results.Remove(resultToAdd);

							count++;
							if (count >=max)
							{
								break;
							}
						}

						// ArrayList.Clone is shallow, so the same VisionResult objects, now in
						// sorted order, replace the old list.
						Result.Results = (ArrayList) results.Clone();
					}
					break;

				case ResultSortType.SORT_MIN_AREA:
					{
						var results = new ArrayList();
						VisionResult resultToAdd = null;
						var obcount = 0;
						while (Result.Results.Count > 0)
						{
							// Starts far above any realistic area so that each pass picks the
							// smallest remaining one.
							var bestArea = 9e+34f;
							foreach (VisionResult tt in Result.Results)
							{
								if (tt.sData[3] < bestArea )
								{
									resultToAdd = tt;
									bestArea = resultToAdd.sData[3];
								}
							}

							resultToAdd.ObjectIndex = obcount;
							results.Add(resultToAdd);
							obcount++;
							Result.Results.Remove(resultToAdd);

							count++;
							if (count >= max)
							{
								break;
							}
						}
						Result.Results = (ArrayList)results.Clone();
					}
					break;
				case ResultSortType.SORT_CENTER_MOST:
					{
						var results = new ArrayList();
						VisionResult resultToAdd = null;
						var obcount = 0;
						while (Result.Results.Count > 0)
						{
							// Distance is measured to the tool's own XPos, YPos, even in the
							// chained path where the search centre moved per parent result.
							// Example: with the tool at (0,0), results at (3,4) and (1,1) come out
							// as (1,1) first (≈1.41 against 5).
							var bestDist = 9e+34f;
							foreach (VisionResult tt in Result.Results)
							{
								if (Distance(tt.Xpos, tt.Ypos, XPos, YPos) < bestDist)
								{
									resultToAdd = tt;
									bestDist = (float)Distance(tt.Xpos, tt.Ypos, XPos, YPos);
								}
							}

							resultToAdd.ObjectIndex = obcount;
							results.Add(resultToAdd);
							obcount++;
							Result.Results.Remove(resultToAdd);

							count++;
							if (count >= max)
							{
								break;
							}
						}
						Result.Results = (ArrayList)results.Clone();
					}
					break;
				case ResultSortType.SORT_BOTTOM_MOST:
					{
						var results = new ArrayList();
						VisionResult resultToAdd = null;
						var obcount = 0;
						while (Result.Results.Count > 0)
						{
							// Smallest Ypos first: Ypos values 7, 2, 5 come out as 2, 5, 7.
							float bestY = 1e+38f;
							foreach (VisionResult tt in Result.Results)
							{
								if (tt.Ypos < bestY)
								{
									resultToAdd = tt;
									bestY = (float)resultToAdd.Ypos;
								}
							}

							resultToAdd.ObjectIndex = obcount;
							results.Add(resultToAdd);
							obcount++;
							Result.Results.Remove(resultToAdd);

							count++;
							if (count >= max)
							{
								break;
							}
						}
						Result.Results = (ArrayList)results.Clone();
					}
					break;

				case ResultSortType.SORT_LEFT_MOST:
					{
						var results = new ArrayList();
						VisionResult resultToAdd = null;
						var obcount = 0;
						while (Result.Results.Count > 0)
						{
							// Smallest Xpos first.
							float bestX = 1e+38f;
							foreach (VisionResult tt in Result.Results)
							{
								if (tt.Xpos < bestX)
								{
									resultToAdd = tt;
									bestX = (float)resultToAdd.Xpos;
								}
							}

							resultToAdd.ObjectIndex = obcount;
							results.Add(resultToAdd);
							obcount++;
							Result.Results.Remove(resultToAdd);

							count++;
							if (count >= max)
							{
								break;
							}
						}
						Result.Results = (ArrayList)results.Clone();
					}
					break;
				case ResultSortType.SORT_RIGHT_MOST:
					{
						var results = new ArrayList();
						VisionResult resultToAdd = null;
						var obcount = 0;
						while (Result.Results.Count > 0)
						{
							// Largest Xpos first; the float.MinValue start guarantees a pick for
							// any finite Xpos.
							float bestX = float.MinValue;
							foreach (VisionResult tt in Result.Results)
							{
								if (tt.Xpos > bestX)
								{
									resultToAdd = tt;
									bestX = (float)resultToAdd.Xpos;
								}
							}

							resultToAdd.ObjectIndex = obcount;
							results.Add(resultToAdd);
							obcount++;
							Result.Results.Remove(resultToAdd);

							count++;
							if (count >= max)
							{
								break;
							}
						}
						Result.Results = (ArrayList)results.Clone();
					}
					break;

				case ResultSortType.SORT_TOP_MOST:
					{
						var results = new ArrayList();
						VisionResult resultToAdd = null;
						var obcount = 0;
						while (Result.Results.Count > 0)
						{
							// Largest Ypos first, the reverse of SORT_BOTTOM_MOST.
							float bestY = float.MinValue;
							foreach (VisionResult tt in Result.Results)
							{
								if (tt.Ypos > bestY)
								{
									resultToAdd = tt;
									bestY = (float)resultToAdd.Ypos;
								}
							}

							resultToAdd.ObjectIndex = obcount;
							results.Add(resultToAdd);
							obcount++;
							Result.Results.Remove(resultToAdd);

							count++;
							if (count >= max)
							{
								break;
							}
						}
						Result.Results = (ArrayList)results.Clone();
					}
					break;

				// Leaves the list and its ObjectIndex numbering as setResults made them.
				case ResultSortType.SORT_NONE:
					
					break;
			}


			// Set even when setup or the search threw and was logged. Later calls then return the
			// cached value until ClearLinks runs.
			IsComplete = true;
			// Only the low 16 bits are returned, matching the success test above: flags 0x10040
			// return 0x40.
			return oLastResult & 0xFFFF;
		}

		/// <summary>
		/// Euclidean distance: (0,0) to (3,4) gives 5.
		/// </summary>
		public double Distance(double X1, double Y1, double X2, double Y2)
		{
			return Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));
		}

		/// <summary>
		/// Marks this tool for a rerun. In edit mode only the parent's IsComplete is reset, one
		/// level up. In run mode results and oLastResult are cleared and the call recurses through
		/// the parent's own ClearLinks. Other modes touch only this tool.
		/// </summary>
		public int ClearLinks(OperationMode Mode)
		{
			IsComplete = false;

			if (oRelTool != null)
			{
				if (Mode == OperationMode.VsEditMode)
				{
					oRelTool.IsComplete = false;
				}
				else if (Mode == OperationMode.VsRunMode)
				{
					Result.Results.Clear();					// no execution could have occurred

					oLastResult = 0;

					oRelTool.ClearLinks(Mode);
				}
			}

			return 0;
		}

		/// <summary>
		/// Unlinks only when the given tool is the current parent; returns 0 either way.
		/// </summary>
		public int ClearRelTool(IVisionTool vsTool)
		{
			if (vsTool == oRelTool)
				oRelTool = null;
			return 0;
		}

        

		/// <summary>
		/// Walks the finder's entries after DoIt and appends results to Result.Results without
		/// clearing it. Shape modes add one result per accepted blob or hole, and perimeter mode
		/// adds one per sampled border point. Index is passed by ref so numbering continues across
		/// calls.
		/// </summary>
		private void setResults(ReturnMode rMode, ResultModeType resultMode, ObmeRel.Connectivity.ResultFlags toolFlags, float inspectActual, int inspectResult, ref int Index)
		{

			bool noParts = false;

			// calculate area factor
			var CameraData = new ObmeRel.CamImage.CamImageInfo(CameraImage.ImageHandle.oCamImage);
			CameraData.Inq();
			var squareFactor = (float)(CameraData.dXPixelSize * CameraData.dYPixelSize);

            
			// set up borders structure
			var Borders = new ObmeRel.Connectivity.ChainDirections[(this.iMaxRuns * 2) + 1];

            var BorderStart = new double[2];

			try
			{
				// Set max results, irregardless of sort method
				int resultCounter = 0;
				// Shared by the blob and hole branches; each branch sets it from resultMode before
				// using it.
				float blobAngle = 0;

				try
				{
					// The five shape modes share one path, and RESULT_BLOB_PERIMETER takes the
					// branch below.
					if (((resultMode == ResultModeType.RESULT_BLOB_CENTER |
						resultMode == ResultModeType.RESULT_BLOB_MAX_RADIUS) |
						resultMode == ResultModeType.RESULT_BLOB_MIN_RADIUS) |
						resultMode == ResultModeType.RESULT_BLOB_MAJOR_AXIS |
						resultMode == ResultModeType.RESULT_BLOB_MINOR_AXIS)
					{

						// user is looking for shape
						if (iOpr[(int)iOperate.oMaxResults] < 0 | ResultSort != ResultSortType.SORT_NONE)
						{
							// ALL BLOBS/HOLES FOUND would get too many results without sorting
							resultCounter = 9999;

						}
						else
						{
							resultCounter = iOpr[(int)iOperate.oMaxResults];
						}

						// No results requested
						if (resultCounter == 0)
						{
							// Returning here also skips the noParts placeholder, so MaxResults 0
							// makes this method add nothing.
							return;
						}

                        // A zero return from the RELATION_SELF query starts the walk. Each pass
                        // handles the finder's current entry, and the loop advances with
                        // RELATION_NEXT while that returns 0. A nonzero first return goes to the
                        // noParts branch.
                        if (blobFinder.FindConnectivityBlob(ObmeRel.Connectivity.Relation.RELATION_SELF) == 0)
						{
							var stopSearch = false;
							do
							{
								// First filter always out outstanding bad boys
								var discardIt = false;

								// Inside this do-while, continue jumps straight to the
								// RELATION_NEXT condition. A filtered blob is therefore skipped
								// together with the hole pass that would follow it.
								if (BlobFindMode == ReturnType.BLOBS_AND_HOLES | BlobFindMode == ReturnType.BLOBS_ONLY)
								{

									// Each radius filter is active only when
									// NumberUtils.ConvertToBoolean is true for its length.
									if (NumberUtils.ConvertToBoolean(MaxRadiusLength) &&
										blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_MAXIMUM_RADIUS) > (double)MaxRadiusLength)
									{
										continue;
									}

									if (NumberUtils.ConvertToBoolean(MinRadiusLength) &&
										blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_MINIMUM_RADIUS) < (double)MinRadiusLength)
									{
										continue;
									}

									// With IgnoreClipped set, a blob whose FEATURE_BORDER value is
									// nonzero is skipped.
									if (IgnoreClipped &&
										blobFinder.GetConnectivityLongFeature(ObmeRel.Connectivity.Feature.FEATURE_BORDER) != 0)
									{
										continue;
									}


									VisionResult tvsResult = new VisionResult();

									switch (resultMode)
									{
										case ResultModeType.RESULT_BLOB_MAJOR_AXIS:

											blobAngle = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_LARGEST_RADIUS_OFFSET_ANGLE);
											break;

										case ResultModeType.RESULT_BLOB_MAX_RADIUS:

											blobAngle = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_LARGEST_RADIUS_ANGLE);
											break;

										case ResultModeType.RESULT_BLOB_MIN_RADIUS:
											blobAngle = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_SMALLEST_RADIUS_ANGLE);

											break;

										case ResultModeType.RESULT_BLOB_CENTER:

											// what else?
											blobAngle = 0;
											break;

										case ResultModeType.RESULT_BLOB_MINOR_AXIS:

											// palletization
											blobAngle = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_SMALLEST_RADIUS_OFFSET_ANGLE);

											break;
									}

									// ObjectID takes the parent's ObjectIndex, and the ObjectIndex
									// set here is replaced on the next line by the running Index.
									if (oRelTool != null)
									{
										if (oRelTool.Result != null)
										{
											tvsResult.ObjectID = oRelTool.Result.ObjectIndex;
											tvsResult.ObjectIndex = oRelTool.Result.ObjectIndex;
										}
									}
									tvsResult.ObjectIndex = Index;
									// Offsets apply only when any of them is nonzero. The blob
									// centre and angle go to vsGetWorldPosition with OffsetX and
									// OffsetY to get the shifted point, and OffsetAngle is added
									// to Theta.
									if ((OffsetX != 0 || OffsetY != 0 || OffsetAngle != 0))
									{
										// We should apply an offset
										PointF p = CoordinateUtils.vsGetWorldPosition(
											new VisionResult
											{
												Xpos = blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_CENTER_X),
												Ypos = blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_CENTER_Y),
												Theta = blobAngle
											},
											OffsetX,
											OffsetY);

										tvsResult.Xpos = p.X;
										tvsResult.Ypos = p.Y;
										tvsResult.Theta = blobAngle + OffsetAngle;
									}
									else
									{
										tvsResult.Xpos = blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_CENTER_X);
										tvsResult.Ypos = blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_CENTER_Y);
										tvsResult.Theta = blobAngle;
									}

									// 13 slots, one per ResultIndex entry. The literal indices
									// below equal those positions: 3 area, 4 to 7 radius angles
									// and lengths, 8 to 11 axis angles and lengths, 12 the border
									// chain value.
									tvsResult.sData = new float[13];		// for result return
									tvsResult.iData = new int[1];	

									// A nonzero status from earlier inspection is copied in; zero
									// leaves the result's default.
									if (inspectResult != 0)
									{
										tvsResult.InspectStatus = inspectResult;
									}

									// Copy data for return on multiple results
									tvsResult.sData[8] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_LARGEST_RADIUS_OFFSET_ANGLE);
									tvsResult.sData[9] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_LARGEST_RADIUS_OFFSET);
									tvsResult.sData[10] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_SMALLEST_RADIUS_OFFSET_ANGLE);
									tvsResult.sData[11] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_SMALLEST_RADIUS_OFFSET);
									tvsResult.sData[6] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_LARGEST_RADIUS_ANGLE);
									tvsResult.sData[7] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_MAXIMUM_RADIUS);
									tvsResult.sData[4] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_SMALLEST_RADIUS_ANGLE);
									tvsResult.sData[5] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_MINIMUM_RADIUS);
									tvsResult.sData[3] = (float)(blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_SUPERIMPOSITION) / squareFactor);
									// The stored value is whatever GetConnectivityBorderChain
									// returns while it fills Borders and BorderStart for this
									// entry.
									tvsResult.sData[12] = blobFinder.GetConnectivityBorderChain(ref Borders, ref BorderStart);
									

									// Added before InspectionTest runs. VisionResult is a
									// reference type (Doit assigns it null), so status and actual
									// values set afterwards still show in the list.
									Result.Results.Add(tvsResult);

									iIns[(int)iInspect.oInsStt] = 0;	// always set inspection flag on last one
									InspectionTest(ref tvsResult);			// may set inspection flag!
									// InspectActual is the string form of sIns actual, so it is
									// parsed back here and overrides any actual value
									// InspectionTest wrote on the result.
									tvsResult.InspectActual = NumberUtils.ConvertToSingle(InspectActual);

									// Holds the full flags value, not only the low 16 bits.
									tvsResult.ObjectErrorCode = (int)blobFinder.iResultFlags;

									// In ReturnOne mode, the first entry whose flags are 0 ends
									// the whole walk, and Index is not advanced for it.
									if (tvsResult.ObjectErrorCode == 0 &
										rMode == ReturnMode.VsReturnOne)
									{
										// return one good result only
										break;
									}

									Index = Index + 1;
									resultCounter = resultCounter - 1;

									// Example: with MaxResults 2 and no sort, resultCounter goes 2
									// → 1 → 0, and the walk stops after the second accepted entry.
									if (resultCounter <= 0)
									{
										// we've found the max results wanted
										break;
									}
								}

								// Runs for each blob that passed the filters, and for every entry
								// in HOLES_ONLY mode.
								if ((BlobFindMode == ReturnType.HOLES_ONLY | BlobFindMode == ReturnType.BLOBS_AND_HOLES))
								{
                                    // Filter on Hole
                                    if ((blobFinder.FindConnectivityBlob((ObmeRel.Connectivity.Relation)(-3)) == 0))
									{
										do
										{
											// Unlike the blob branch, every filter here is
											// evaluated and one flag decides. Each hole is tested
											// against MaxHoleArea, the radius limits and clipping.
											discardIt = false;

											// Compared with the same pixel-area-divided value
											// stored in sData. MinHoleArea is not checked here; it
											// goes to the finder instead.
											if ((blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_SUPERIMPOSITION) / squareFactor) > MaxHoleArea)
											{
												discardIt = true;
											}

											if (NumberUtils.ConvertToBoolean(MaxRadiusLength) && blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_MAXIMUM_RADIUS) > MaxRadiusLength)
											{
												discardIt = true;
											}

											if (NumberUtils.ConvertToBoolean(MinRadiusLength) && blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_MINIMUM_RADIUS) < MinRadiusLength)
											{
												discardIt = true;
											}

											if (IgnoreClipped && blobFinder.GetConnectivityLongFeature(ObmeRel.Connectivity.Feature.FEATURE_BORDER) != 0)
											{
												discardIt = true;
											}

											if(!discardIt)
											{
												VisionResult tvsResult = new VisionResult();


												switch (resultMode)
												{
													case ResultModeType.RESULT_BLOB_MAJOR_AXIS:
														blobAngle = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_LARGEST_RADIUS_OFFSET_ANGLE);

														break;

													case ResultModeType.RESULT_BLOB_MAX_RADIUS:
														blobAngle = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_LARGEST_RADIUS_ANGLE);

														break;

													case ResultModeType.RESULT_BLOB_MIN_RADIUS:
														blobAngle = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_SMALLEST_RADIUS_ANGLE);

														break;
													case ResultModeType.RESULT_BLOB_CENTER:
														blobAngle = 0;	// what else?
														break;

													case ResultModeType.RESULT_BLOB_MINOR_AXIS:
														blobAngle = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_SMALLEST_RADIUS_OFFSET_ANGLE);
														break;
												}

												if (oRelTool != null)
												{
													if (oRelTool.Result != null)
													{
														tvsResult.ObjectID = oRelTool.Result.ObjectIndex;
														tvsResult.ObjectIndex = oRelTool.Result.ObjectIndex;
													}
												}
												tvsResult.ObjectIndex = Index;
												if ((OffsetX != 0 || OffsetY != 0 || OffsetAngle != 0))
												{
													// We should apply an offset
                                                    PointF p = CoordinateUtils.vsGetWorldPosition(
                                                        new VisionResult
                                                        {
                                                            Xpos = blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_CENTER_X),
                                                            Ypos = blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_CENTER_Y),
                                                            Theta = blobAngle
                                                        },
                                                        OffsetX,
                                                        OffsetY);
													tvsResult.Xpos = p.X;
													tvsResult.Ypos = p.Y;
													tvsResult.Theta = blobAngle + OffsetAngle;
												}
												else
												{
													tvsResult.Xpos = blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_CENTER_X);
													tvsResult.Ypos = blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_CENTER_Y);
													tvsResult.Theta = blobAngle;
												}

												tvsResult.sData = new float[13];		// for result return
												tvsResult.iData = new int[1];	

												if (inspectResult != 0)
												{
													tvsResult.InspectStatus = inspectResult;
												}

												// Copy data for return on multiple results
												tvsResult.sData[(int)ResultIndex.iMajorAxisAngle] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_LARGEST_RADIUS_OFFSET_ANGLE);
												tvsResult.sData[(int)ResultIndex.iMajorAxisLength] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_LARGEST_RADIUS_OFFSET);
												tvsResult.sData[(int)ResultIndex.iMinorAxisAngle] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_SMALLEST_RADIUS_OFFSET_ANGLE);
												tvsResult.sData[(int)ResultIndex.iMinorAxisLength] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_SMALLEST_RADIUS_OFFSET);
												tvsResult.sData[(int)ResultIndex.iMaxRadiusAngle] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_LARGEST_RADIUS_ANGLE);
												tvsResult.sData[(int)ResultIndex.iMaxRadiusLength] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_MAXIMUM_RADIUS);
												tvsResult.sData[(int)ResultIndex.iMinRadiusAngle] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_SMALLEST_RADIUS_ANGLE);
												tvsResult.sData[(int)ResultIndex.iMinRadiusLength] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_MINIMUM_RADIUS);
												tvsResult.sData[(int)ResultIndex.iBlobArea] = (float)(blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_SUPERIMPOSITION) / squareFactor);
												tvsResult.sData[(int)ResultIndex.iBlobPerimLength] = blobFinder.GetConnectivityBorderChain(ref Borders, ref BorderStart);

												Result.Results.Add(tvsResult);

												iIns[(int)iInspect.oInsStt] = 0;	// always set inspection flag on last one
												InspectionTest(ref tvsResult);			// may set inspection flag!
												tvsResult.InspectActual = NumberUtils.ConvertToSingle(InspectActual);

												tvsResult.ObjectErrorCode = (int)blobFinder.iResultFlags;

												if (tvsResult.ObjectErrorCode == 0 &
													rMode == ReturnMode.VsReturnOne)
												{
													// stopSearch carries the stop out of the inner loop,
													// and the check after it then breaks the outer loop
													// as well.
													stopSearch = true;
													break;
												}

												Index = Index + 1;
												resultCounter = resultCounter - 1;

												if (resultCounter <= 0)
												{
													// we've found the max results wanted
													stopSearch = true;
													break;
												}
											}
										}
										while (blobFinder.FindConnectivityBlob(ObmeRel.Connectivity.Relation.RELATION_NEXT) == 0);

										if (stopSearch)
										{
											break;
										}

										// now retrieve them blobs
										blobFinder.FindConnectivityBlob((ObmeRel.Connectivity.Relation)(-4));
									}
								}
							}
							while (blobFinder.FindConnectivityBlob(ObmeRel.Connectivity.Relation.RELATION_NEXT) == 0);

						} // end of if(blobFinder.FindConnectivityBlob(ObmeRel.Connectivity.Relation.RELATION_SELF) == 0)
						else
						{
							// Nothing was found at all. noParts enables the inspection placeholder
							// further down, and with ResultOnNotFound a separate placeholder with
							// code 0x40 is added here, so both can appear.
							noParts = true;

							if (ResultOnNotFound)
							{
								VisionResult tu = new VisionResult();
								tu.Xpos = XPos;
								tu.Ypos = YPos;
								tu.Theta = Angle;
								tu.sData = new float[13];
								tu.InspectStatus = NumberUtils.ConvertToInteger(true);
								tu.ObjectErrorCode = 0x40;
								Result.Results.Add(tu);
							}
						}
						
					}	// end of if conditionals
					else if (resultMode==ResultModeType.RESULT_BLOB_PERIMETER)
					{

						// user is looking for perimeter
						if (iOpr[(int)iOperate.oMaxResults] < 0)
						{
							// ALL BLOBS/HOLES FOUND would get too many results without sorting
							resultCounter = 9999;
						}
						else
						{
							// In perimeter mode the limit counts blobs traced, not points, and
							// ResultSort does not lift it.
							resultCounter = iOpr[(int)iOperate.oMaxResults];
						}
						// No results requested
						if (resultCounter == 0)
						{
							return;
						}

						// Count the number of border enclosures
						var sampleCount = 0;
						// sampleCount is the position within the sampling cycle and is not reset
						// between blobs. blobCount counts traced blobs and numbers them in
						// ObjectID and sData[0].
						var blobCount = 0;

						// parse X and Y and runs
						double[,] xyIndex = new double[5, 3];
						double[] borderStart = new double[2];
						double[] convertedResult = new double[2];

						// UP
						xyIndex[1, 0] = 1;
						xyIndex[1, 1] = 0;

						// RIGHT
						xyIndex[2, 0] = 0;
						xyIndex[2, 1] = 1;

						// DOWN
						xyIndex[3, 0] = (double)(-1);
						xyIndex[3, 1] = 0;

						// LEFT
						xyIndex[4, 0] = 0;
						xyIndex[4, 1] = (double)(-1);

                        if (blobFinder.FindConnectivityBlob(ObmeRel.Connectivity.Relation.RELATION_SELF) == 0)
						{
							var sampleNumber = 0;
							do
							{
								// The chain length bounds the step loop. The point moves one step
								// before each sampling check, so the start point itself is never
								// sampled.
								var chainLength = blobFinder.GetConnectivityBorderChain(ref Borders, ref BorderStart);
								borderStart[0] = (double)BorderStart[0];
								borderStart[1] = (double)BorderStart[1];

								var samplePass = false;
								for (int j = 0; j < chainLength; j++)
								{
                                    borderStart[0] = borderStart[0] + xyIndex[(int)Borders[j], 0];
									borderStart[1] = borderStart[1] + xyIndex[(int)Borders[j], 1];

									// A sample is taken whenever sampleCount is 0. The counter
									// then counts up and wraps to 0 once it exceeds SampleRate, so
									// a sample falls every SampleRate + 1 steps: steps 0, 21, 42
									// for the default 20.
									if (sampleCount == 0)
									{
										// we sample one out of every n borders read
										VisionResult tt = new VisionResult();

										if (oRelTool != null)
										{
											// our parent imager should control index
											//  AND id number
											//  we'll always need to check it first
											if (oRelTool.Result != null)
											{
												tt.ObjectID = oRelTool.Result.ObjectID;
												tt.ObjectIndex = oRelTool.Result.ObjectIndex;
											}
										}
										else
										{
											// Without a parent, ObjectIndex numbers this call's
											// samples from 0, and ObjectID is the blob number from
											// 0.
											tt.ObjectIndex = sampleNumber;
											tt.ObjectID = blobCount;
										}

										sampleNumber = sampleNumber + 1;
										// Index advances per sample and again per blob below, so
										// it runs ahead of the sample count.
										Index = Index + 1;

										// The traced point is converted by PixelToMM before it
										// becomes the result position. Theta is filled in only
										// after tracing ends.
										CameraImage.ImageHandle.PixelToMM(borderStart, ref convertedResult);
										tt.Xpos = convertedResult[0];
										tt.Ypos = convertedResult[1];
										tt.sData = new float[13];		// for result return
										tt.iData = new int[1];

										tt.InspectActual = NumberUtils.ConvertToSingle(InspectActual);
										tt.ObjectErrorCode = (int)blobFinder.iResultFlags;


										// Copy data for return on multiple results
										tt.sData[(int)ResultIndex.iMajorAxisAngle] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_LARGEST_RADIUS_OFFSET_ANGLE);
										tt.sData[(int)ResultIndex.iMajorAxisLength] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_LARGEST_RADIUS_OFFSET);
										tt.sData[(int)ResultIndex.iMinorAxisAngle] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_SMALLEST_RADIUS_OFFSET_ANGLE);
										tt.sData[(int)ResultIndex.iMinorAxisLength] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_SMALLEST_RADIUS_OFFSET);
										tt.sData[(int)ResultIndex.iMaxRadiusAngle] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_LARGEST_RADIUS_ANGLE);
										tt.sData[(int)ResultIndex.iMaxRadiusLength] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_MAXIMUM_RADIUS);
										tt.sData[(int)ResultIndex.iMinRadiusAngle] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_SMALLEST_RADIUS_ANGLE);
										tt.sData[(int)ResultIndex.iMinRadiusLength] = (float)blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_MINIMUM_RADIUS);
										tt.sData[(int)ResultIndex.iBlobArea] = (float)(blobFinder.GetConnectivityDoubleFeature(ObmeRel.Connectivity.Feature.FEATURE_SUPERIMPOSITION) / squareFactor);

										// sData[0] counts blobs from 1, while ObjectID counts them
										// from 0.
										tt.sData[(int)ResultIndex.iObjectIdx] = (float)(blobCount + 1);	// blob number
										tt.sData[(int)ResultIndex.iBlobPerimLength] = blobFinder.GetConnectivityBorderChain(ref Borders, ref BorderStart);

										iIns[(int)iInspect.oInsStt] = 0;	// always set inspection flag on last one
										InspectionTest(ref tt);			// may set inspection flag!

										// Unlike shape mode, the sample is added after
										// InspectionTest, and its InspectActual was already set
										// above.
										Result.Results.Add(tt);

										// In ReturnOne mode, the first sample with flags 0 ends
										// both the step loop and, through samplePass, the blob
										// loop. Theta and the blob count are still filled in
										// below.
										if (tt.ObjectErrorCode == 0 &
											rMode == ReturnMode.VsReturnOne)
										{
											// return one blob border only
											samplePass = true;
											break;
										}
									}

									// set up for next sample, borders is a good results counter
									sampleCount = sampleCount + 1;
									if (sampleCount > SampleRate)
									{
										sampleCount = 0;
									}
								}

								if (samplePass)
								{
									break;
								}

								// keep track of blobs
								blobCount++;				// blob count
								Index = Index + 1;

								// count results reaching threshold
								if (blobCount >= resultCounter)
								{
									break;
								}
							}
                            while (blobFinder.FindConnectivityBlob(ObmeRel.Connectivity.Relation.RELATION_NEXT) == (0));

							// Update all results with the number of sample borders
							//  and theta line
							var resultsMax = Result.Results.Count - 1;

							// Each result's Theta becomes the direction in degrees to the next
							// result in the list, and the last one points back to the first.
							// Example: (0,0) followed by (1,1) gives 45, and a single result
							// points to itself, giving 0. The pass covers the whole list,
							// including earlier entries, and also writes the blob count into
							// sData[2].
							int k;

							for (k = 0; k <= resultsMax; k++)
							{
								// we can do this more elegantly, but it works
								float Xnext, Ynext, Xthis, Ythis;
								VisionResult result2;

								if (k < Result.Results.Count - 1)
								{
									result2 = (VisionResult)Result.Results[(int)(k + 1)];

									Xnext = (float)result2.Xpos;
									Ynext = (float)result2.Ypos;

									result2 = (VisionResult)Result.Results[(int)k];

									Xthis = (float)result2.Xpos;
									Ythis = (float)result2.Ypos;
								}
								else
								{
									result2 = (VisionResult)Result.Results[0];

									Xnext = (float)result2.Xpos;
									Ynext = (float)result2.Ypos;

									result2 = (VisionResult)Result.Results[(int)k];

									Xthis = (float)result2.Xpos;
									Ythis = (float)result2.Ypos;
								}

								result2.Theta = Math.Atan2((double)(Ynext - Ythis), (double)(Xnext - Xthis)) * (180.0 / Math.PI);
								result2.sData[(int)ResultIndex.iMaxNumBlobs] = (float)blobCount;
							}
						}
					} // end of else perimeter

				}
				catch (Exception e)
				{
                    Log(e);
				}

				// Also reached when an exception ended the walk, since the inner catch only logs.
				// The placeholder carries the finder flags and Theta 0.
				if (noParts && inspectResult!=0)
				{
					VisionResult tu = new VisionResult();

					tu.Xpos = XPos;
					tu.Ypos = YPos;
					tu.Theta = 0;
					tu.sData = new float[13];
					tu.InspectStatus = inspectResult;
					tu.ObjectErrorCode = (int)blobFinder.iResultFlags;

					if (oRelTool != null)
					{
						tu.ObjectID = oRelTool.Result.ObjectID;
						tu.ObjectIndex = oRelTool.Result.ObjectIndex;
					}

					Result.Results.Add(tu);
				}
			} // end of try for finding connection
			catch (Exception e)
			{
                Log(e);
			}
		}



        /// <summary>
        /// Computes a threshold over the tool rectangle at the unmapped XPos, YPos and stores the
        /// first returned value in Threshold. A negative DoIt result leaves Threshold unchanged.
        /// </summary>
        public void AutoThreshImage()
		{
			var autoThreshold = new ObmeRel.CamImage.AutoThreshold();
			
			// APPLY TOOL RECTANGLE
			ObmeRel.vbVsToolRect toolRect = new ObmeRel.vbVsToolRect();
			toolRect.dCenter = new double[2];

			toolRect.dCenter[0] = XPos;
			toolRect.dCenter[1] = YPos;
			toolRect.dWidth = Width;
			toolRect.dHeight = Height;

			autoThreshold.oCamImage = CameraImage.ImageHandle.oCamImage;
			autoThreshold.tToolRect = toolRect;

			int result = autoThreshold.DoIt();
			if (result >= 0)
			{
				Threshold = autoThreshold.iThresholds[0];
			}
		}

		
		/// <summary>
		/// Measures the chosen quantity for one result and stores it in sIns actual, and for most
		/// types in the result's InspectActual. Out-of-range values set InspectStatus -1. It reads
		/// blobFinder.iResultFlags and iNumTotalBlobs, so it must run while the finder still holds
		/// the current search.
		/// </summary>
		private void InspectionTest(ref VisionResult InspectionResult)
		{
			

			try
			{
				sIns[(int)sInspect.oInsActual] = 0;

				// Any nonzero flags replace the measurement with their low 16 bits, e.g. 0x10040
				// gives 64. The test then ends without a range check or status change.
				if (blobFinder.iResultFlags != 0)
				{
					// Status Code
					sIns[(int)sInspect.oInsActual] = (int)blobFinder.iResultFlags & 0xffff;
					InspectionResult.InspectActual = sIns[(int)sInspect.oInsActual];
					return;
				}


				switch (iIns[(int)iInspect.oInsType])
				{
					case (int)ToolInspectType.NUM_BLOB_FOUND:

						// Uses the finder's total blob count, so every result of one search gets
						// the same figure. This case and BLOB_AREA do not write the result's
						// InspectActual.
						float tmpArea = (float)blobFinder.iNumTotalBlobs;

						sIns[(int)sInspect.oInsActual] = tmpArea;

						if ((tmpArea < InspectMin | tmpArea > InspectMax))
						{
							InspectionResult.InspectStatus = -1;
						}
						break;

					case (int)ToolInspectType.MAX_RADIUS:

						float tmpLength = InspectionResult.sData[(int)ResultIndex.iMaxRadiusLength];

						sIns[(int)sInspect.oInsActual] = tmpLength;
						InspectionResult.InspectActual = tmpLength;

						if ((tmpLength < InspectMin | tmpLength > InspectMax))
						{
							InspectionResult.InspectStatus = -1;
						}
						break;

					case (int)ToolInspectType.MIN_RADIUS:

						tmpLength = InspectionResult.sData[(int)ResultIndex.iMinRadiusLength];

						sIns[(int)sInspect.oInsActual] = tmpLength;
						InspectionResult.InspectActual = tmpLength;

						if ((tmpLength < InspectMin | tmpLength > InspectMax))
						{
							InspectionResult.InspectStatus = -1;
						}
						break;

					case (int)ToolInspectType.MAX_RADIUS_ANGLE:

						float tmpAngle = InspectionResult.sData[(int)ResultIndex.iMaxRadiusAngle];

						sIns[(int)sInspect.oInsActual] = tmpAngle;
						InspectionResult.InspectActual = tmpAngle;

						if ((tmpAngle < InspectMin | tmpAngle > InspectMax))
						{
							InspectionResult.InspectStatus = -1;
						}
						break;

					case (int)ToolInspectType.MIN_RADIUS_ANGLE:

						tmpAngle = InspectionResult.sData[(int)ResultIndex.iMinRadiusAngle];

						sIns[(int)sInspect.oInsActual] = tmpAngle;
						InspectionResult.InspectActual = tmpAngle;

						if ((tmpAngle < InspectMin | tmpAngle > InspectMax))
						{
							InspectionResult.InspectStatus = -1;
						}
						break;

					case (int)ToolInspectType.MAJOR_AXIS_ANGLE:

						tmpAngle = InspectionResult.sData[(int)ResultIndex.iMajorAxisAngle];

						sIns[(int)sInspect.oInsActual] = tmpAngle;
						InspectionResult.InspectActual = tmpAngle;

						if ((tmpAngle < InspectMin | tmpAngle > InspectMax))
						{
							InspectionResult.InspectStatus = -1;
						}
						break;

					case (int)ToolInspectType.MINOR_AXIS_ANGLE:

						tmpAngle = InspectionResult.sData[(int)ResultIndex.iMinorAxisAngle];

						sIns[(int)sInspect.oInsActual] = tmpAngle;
						InspectionResult.InspectActual = tmpAngle;

						if ((tmpAngle < InspectMin | tmpAngle > InspectMax))
						{
							InspectionResult.InspectStatus = -1;
						}
						break;

					case (int)ToolInspectType.BLOB_AREA:


						tmpArea = InspectionResult.sData[(int)ResultIndex.iBlobArea];

						sIns[(int)sInspect.oInsActual] = tmpArea;

						if ((tmpArea < InspectMin | tmpArea > InspectMax))
						{
							InspectionResult.InspectStatus = -1;
						}
						break;


					case (int)ToolInspectType.MAJOR_LENGTH:

						tmpLength = InspectionResult.sData[(int)ResultIndex.iMajorAxisLength];

						sIns[(int)sInspect.oInsActual] = tmpLength;
						InspectionResult.InspectActual = tmpLength;

						if ((tmpLength < InspectMin | tmpLength > InspectMax))
						{
							InspectionResult.InspectStatus = -1;
						}
						break;

					case (int)ToolInspectType.MINOR_LENGTH:

						tmpLength = InspectionResult.sData[(int)ResultIndex.iMinorAxisLength];

						sIns[(int)sInspect.oInsActual] = tmpLength;
						InspectionResult.InspectActual = tmpLength;

						if ((tmpLength < InspectMin | tmpLength > InspectMax))
						{
							InspectionResult.InspectStatus = -1;
						}
						break;

					case (int)ToolInspectType.PERIM_LENGTH:

						tmpLength = InspectionResult.sData[(int)ResultIndex.iBlobPerimLength];

						sIns[(int)sInspect.oInsActual] = tmpLength;
						InspectionResult.InspectActual = tmpLength;

						if ((tmpLength < InspectMin | tmpLength > InspectMax))
						{
							InspectionResult.InspectStatus = -1;
						}
						break;
				}

				// The tool-wide status turns to -1 when the measured value is out of range.
				// setResults resets it to 0 before each result, so InspectPassed reflects only the
				// last result tested. With type NONE no case matches, the actual stays 0 and the
				// status is untouched.
				if (iIns[(int)iInspect.oInsType] != 0 &&
					(sIns[(int)sInspect.oInsActual] < InspectMin | sIns[(int)sInspect.oInsActual] > InspectMax))
				{
					iIns[(int)iInspect.oInsStt] = -1;
				}
			}
			catch (Exception e)
			{
                Log(e);
			}
		}

        

        /// <summary>
        /// Copies thresholds, object colour and area limits from iOpr into the current finder, so
        /// it must run after each new Connectivity is created. sBackground receives ObjectColor
        /// (255 or 0), not Background, and MaxHoleArea is not passed.
        /// </summary>
        private void SetToolProperties()
		{
            blobFinder.yGrayscaleInput = NumberUtils.ConvertToInteger(true);

            blobFinder.yThreshold = 1;

            blobFinder.lBlackToWhite = Threshold;
			blobFinder.lWhiteToBlack = WhiteToBlack;

			blobFinder.sBackground = (short)ObjectColor;

			blobFinder.lMaxArea = MaxArea;

			blobFinder.lMinArea = MinArea;

			blobFinder.lMinHoleArea = MinHoleArea;
		}

        /// <summary>
        /// Gives Result a fresh empty list after the base handles are set, so the first Doit can
        /// add to it.
        /// </summary>
        public override void InitializeHandles(VisionSystem visionSystem, ILogService logService, int cameraNumber)
        {
            base.InitializeHandles(visionSystem, logService, cameraNumber);
            Result.Results = new ArrayList();
        }

        /// <summary>
        /// Raises the capacities and keeps iOpr and sOpr at 21 entries. It then fills empty float
        /// radius slots from their integer copies and creates a finder over the current rectangle.
        /// Defaults are not set here; InitToolProperties does that. Returns 0.
        /// </summary>
        public int InitTool()
		{
			CamImage Img = CameraImage.ImageHandle;

			Result.Results = new ArrayList();

			ObmeRel.vbVsToolRect toolRect = new ObmeRel.vbVsToolRect();

			toolRect.dCenter = new double[2];
			toolRect.dCenter[0] = XPos;
			toolRect.dCenter[1] = YPos;
			toolRect.dHeight = Height;
			toolRect.dWidth = Width;

			// setup default sizes
			iMaxBlobs = 5000;
			iMaxBlobTableSize = 10000;
			iMaxRuns = 20000;

			// Array.Resize to 21 keeps existing values, and 21 covers every iOperate index up to
			// 19.
			Array.Resize(ref iOpr, 10 * 2+1);

			// fix up for old settings from versions 1.0.18 and earlier
			if (sOpr[(int)sOperate.oMinRadLength] == 0 &
				iOpr[(int)iOperate.oMinRadLength] != 0)
			{
				// A float slot of 0 with a nonzero integer copy is filled from the integer.
				// Example: iOpr[16] = 5 with sOpr[1] = 0 makes MinRadiusLength 5.
				sOpr[(int)sOperate.oMinRadLength] = (float)iOpr[(int)iOperate.oMinRadLength];
			}

			if (sOpr[(int)sOperate.oMaxRadLength] == 0 &
				iOpr[(int)iOperate.oMaxRadLength] != 0)
			{
				sOpr[(int)sOperate.oMaxRadLength] = (float)iOpr[(int)iOperate.oMaxRadLength];
			}

			blobFinder = new ObmeRel.Connectivity(Img.oCamImage, toolRect, 1, iMaxBlobs, iMaxBlobTableSize, iMaxRuns);


            Array.Resize(ref this.iOpr, 10 * 2 + 1);
            Array.Resize(ref sOpr, 10 * 2 + 1);

			// Written after the copy above, so 20000 lands only in the integer slot.
			// MaxRadiusLength and the filters read sOpr and are not changed by it.
			iOpr[(int)iOperate.oMaxRadLength] = 20000;

			return 0;
		}

		/// <summary>
		/// Sets first-use defaults directly in the arrays, bypassing the setters. ResultMode
		/// becomes 1 (MAX_RADIUS) without the ShowResults change, and ShowResults becomes BLOB.
		/// Dark objects are chosen without the WhiteToBlack and Background changes the ObjectColor
		/// setter would make. Results are unlimited and the sample rate is 20.
		/// </summary>
		public void InitToolProperties()
		{
			CamImage Img = CameraImage.ImageHandle;

            ResultDisplayColor = ResultColor.Gold;
            ResultDisplayScale = VisionToolUtils.InitializeResultScale(HardwareCamera);

            iOpr[(int)iOperate.oShowResults] = (int)VsResultType.BLOB;

			iOpr[(int)iOperate.oMinArea] = 100;
			// The largest area defaults to the whole frame, e.g. 640 × 480 = 307200.
			iOpr[(int)iOperate.oMaxArea] = HardwareCamera.Information.FrameWidth * HardwareCamera.Information.FrameHeight;

			iOpr[(int)iOperate.oMinHoleArea] = 100;
			iOpr[(int)iOperate.oMaxHoleArea] = 500;

			iOpr[(int)iOperate.oBlackToWhite] = 128;
			iOpr[(int)iOperate.oObjectColor] = (int)ObjectType.DARK_OBJECT;
			iOpr[(int)iOperate.oMaxResults] = -1;
			iOpr[(int)iOperate.oResultMode] = 1;
			iOpr[(int)iOperate.oSampleRate] = 20;

			// setup defauls of inspection
			iIns[(int)iInspect.oInsLabelType] = 0;
			iIns[(int)iInspect.oInsType] = 0; // None

           

            InspectMax = 100;


            // NEW VISION SET-UP BEFORE YOU DO ANYTHING

            ObmeRel.vbVsToolRect toolRect = new ObmeRel.vbVsToolRect();
            toolRect.dCenter = new double[2];

            // The finder starts on the full frame: the pixel rectangle 0,0 to width-1, height-1 is
            // converted to a world tool rectangle. InitializeRectangularRoi is then called for the
            // tool itself.
            ObmeRel.vbVsImRect CameraRect = new ObmeRel.vbVsImRect();
            CameraRect.iX = 0;
            CameraRect.iY = 0;
            CameraRect.iHeight = HardwareCamera.Information.FrameHeight -1;
            CameraRect.iWidth = HardwareCamera.Information.FrameWidth -1;

            Img.ConvertRect(ObmeRel.CamImage.ConvType.VS_PIXEL_TO_WORLD, ref toolRect, ref CameraRect);

            // Set-up blob-frame size across tool frame
            iMaxBlobs = 5000;
            iMaxBlobTableSize = 10000;
            iMaxRuns = 20000;

            blobFinder = new ObmeRel.Connectivity(Img.oCamImage, toolRect, 1, iMaxBlobs, iMaxBlobTableSize, iMaxRuns);
            blobFinder.yGrayscaleInput = NumberUtils.ConvertToInteger(true);

            VisionToolUtils.InitializeRectangularRoi(this, HardwareCamera);
        }

        /// <summary>
        /// Selects blob area and perimeter as displayed result values by adding the bit values of
        /// their ResultIndex positions.
        /// </summary>
        protected override void InitializeToolResultsDisplay()
        {
            ToolDisplayResults = (VisionToolUtils.ToBitValue(ResultIndex.iBlobArea) +
                                  VisionToolUtils.ToBitValue(ResultIndex.iBlobPerimLength));
        }

        
        /// <summary>
        /// Releases only the finder, whatever the disposing flag; a null finder is skipped.
        /// </summary>
        protected override void Dispose(bool disposing)
		{
		    blobFinder?.Dispose();
        }



        /// <summary>
        /// Builds a separate tool: new handles, a fresh finder and arrays from InitTool, then
        /// settings copied through the properties. Setter side effects follow this order.
        /// ObjectColor, set after Background and WhiteToBlack, resets those two, while ShowResults,
        /// set after ResultMode, keeps its copied value. Results and IsComplete are not copied.
        /// </summary>
        public IVisionTool Clone()
		{
			FindBlob clone = new FindBlob();

			clone.InitializeHandles(this.VisionSystem, this.LogService, this.CameraNumber );

			clone.InitTool();

			clone.Background = Background;
			clone.BlobFindMode = (ReturnType)BlobFindMode;
			clone.IgnoreClipped = IgnoreClipped;
			clone.ResultMode = (ResultModeType)ResultMode;
			clone.MaxRadiusLength = MaxRadiusLength;
			clone.MaxResults = MaxResults;
			clone.MinRadiusLength = MinRadiusLength;
			clone.ResultSort = (ResultSortType)ResultSort;
			clone.WhiteToBlack = WhiteToBlack;
			clone.Name = Name;
			clone.Angle = Angle;
			clone.CameraNumber = CameraNumber;
			clone.ObjectColor = (ObjectType)ObjectColor;
			clone.Threshold = Threshold;
			clone.MinArea = MinArea;
			clone.MaxArea = MaxArea;
			clone.MinHoleArea = MinHoleArea;
			clone.MaxHoleArea = MaxHoleArea;
			clone.Height = Height;
			clone.InspectLabel = (InspectLabelType)InspectLabel;
			clone.InspectType = (ToolInspectType)InspectType;
			clone.InspectMax = InspectMax;
			clone.InspectMin = InspectMin;
			clone.OffsetAngle = OffsetAngle;
			clone.OffsetX = OffsetX;
			clone.OffsetY = OffsetY;
			// Relinks by name through GetRelativeTool rather than copying oRelTool.
			clone.RelativeToolName = RelativeToolName;
			clone.ShowResults = ShowResults;
			clone.ToolShape = ToolShape;
			clone.Width = Width;
			clone.XPos = XPos;
			clone.YPos = YPos;
			clone.SampleRate = SampleRate;
            clone.ResultDisplayColor = ResultDisplayColor;
            clone.ResultDisplayScale = ResultDisplayScale;

			return clone;

		}

        /// <summary>
        /// Handles the name "autothresh" here and passes every other name, including null (treated
        /// as empty), to the base. A read returns "0", and a write of any value triggers
        /// AutoThresh, running an auto threshold and then Doit.
        /// </summary>
        public override ErrorCodes PropertyQuery(PropertyAccess Mode, string PropertyName, ref string Value)
        {
            ErrorCodes status = ErrorCodes.VS_OK;

            switch (PropertyName ?? "")
            {
                
                case "autothresh":
                {
                    // READ Only
                    if (Mode == PropertyAccess.PropertyRead)
                    {
                        Value = StringUtils.ToString(0);
                    }
                    else
                    {
                        AutoThresh = 1;
                    }
                }

                    break;
                default:
                    status = base.PropertyQuery(Mode, PropertyName, ref Value);
                    break;

            }
            return status;

        }
        #endregion



        #region [ NEW Vision Interface ]

        /// <summary>
        /// The getter asks the base for the parent's name. The setter clears the link first, so an
        /// unknown name leaves the tool unlinked. When a tool is found, XPos, YPos and Angle are
        /// read before linking and written back after, keeping the same numbers across the change.
        /// </summary>
        [Category("3. Operation")]
        [DefaultValue("")]
        [Description("Select a tool name from the defined vision tools.")]
        public string RelativeToolName
        {
            get
            {
                return GetRelativeToolName(oRelTool);
            }
            set
            {
                oRelTool = null;

                IVisionTool tempTool = GetRelativeTool(value);
                if (tempTool != null)
                {
                    var XPosHold = this.XPos;
                    var YPosHold = this.YPos;
                    var AngHold = this.Angle;
                    oRelTool = tempTool;
                    this.XPos = (float)XPosHold;
                    this.YPos = (float)YPosHold;
                    this.Angle = (float)AngHold;

                }

                
            }
        }

        /// <summary>
        /// Passed to the finder as lMaxArea by SetToolProperties; InitToolProperties sets it to the
        /// frame area.
        /// </summary>
        [Description("Max Area")]
        [Category("3. Operation")]
        [DefaultValue(100000)]
        public int MaxArea
        {
            get
            {
                return iOpr[(int)iOperate.oMaxArea];
            }

            set
            {
                iOpr[(int)iOperate.oMaxArea] = value;
            }
        }

        /// <summary>
        /// Passed to the finder as lMinArea; InitToolProperties sets 100.
        /// </summary>
        [Description("Min Area")]
        [Category("3. Operation")]
        [DefaultValue(10)]
        public int MinArea
        {
            get
            {
                return iOpr[(int)iOperate.oMinArea];
            }

            set
            {
                iOpr[(int)iOperate.oMinArea] = value;
            }
        }

        /// <summary>
        /// Stored at oBlackToWhite and passed to the finder's lBlackToWhite. AutoThreshImage
        /// overwrites it.
        /// </summary>
        [Description("Image Threshold")]
        [Category("3. Operation")]
        [DefaultValue(30)]
        public int Threshold
        {
            get
            {
                return iOpr[(int)iOperate.oBlackToWhite];
            }

            set
            {
                iOpr[(int)iOperate.oBlackToWhite] = value;
            }
        }

        [Browsable(false)]
        [Description("White to Black Threshold")]
        [Category("3. Operation")]
        [DefaultValue(30)]
        public int WhiteToBlack
        {
            get
            {
                return iOpr[(int)iOperate.oWhiteToBlack];
            }

            set
            {
                iOpr[(int)iOperate.oWhiteToBlack] = value;
            }
        }

        /// <summary>
        /// Setting it also forces WhiteToBlack to 255 and Background to 255 for dark or 0 for light
        /// objects, overwriting earlier values of both.
        /// </summary>
        [Description("Object Color (Dark or Light)")]
        [Category("3. Operation")]
        [DefaultValue(false)]
        public ObjectType ObjectColor
        {
            get
            {
                return (ObjectType)iOpr[(int)iOperate.oObjectColor];
            }

            set
            {
                iOpr[(int)iOperate.oObjectColor] = (int)value;

                // Automatically Change W to B Threshold
                WhiteToBlack = 255;

                // Automatically Change Background
                if (value == ObjectType.DARK_OBJECT)
                {
                    Background = 255;
                }
                else
                {
                    Background = 0;
                }
            }
        }

        [Browsable(false)]
        [Description("Background Brightness")]
        [Category("3. Operation")]
        [DefaultValue(false)]
        public int Background
        {
            get
            {
                return iOpr[(int)iOperate.oBackground];
            }

            set
            {
                iOpr[(int)iOperate.oBackground] = value;
            }
        }

        [Browsable(true)]
        [Description("Tool Return Mode")]
        [Category("3. Operation")]
        [DefaultValue(0)]
        public ReturnType BlobFindMode
        {
            get
            {
                return (ReturnType)iOpr[(int)iOperate.oBlobReturnType];
            }

            set
            {
                iOpr[(int)iOperate.oBlobReturnType] = (int)value;
            }
        }



        /// <summary>
        /// A write of any value runs AutoThreshImage, then Doit in edit mode returning one result.
        /// While IsComplete is true, that Doit returns its cached value without searching. Reads
        /// return 0.
        /// </summary>
        [SerializationVisibility(false)]
        [Description("Auto Thresh (set to none zero to trigger")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(10)]
        public  int AutoThresh
        {
            get
            {
                return 0;
            }

            set
            {
                AutoThreshImage();
                Doit(OperationMode.VsEditMode, ReturnMode.VsReturnOne, false);
            }
        }

        /// <summary>
        /// Passed to the finder as lMinHoleArea; no check on it is made in setResults.
        /// </summary>
        [Description("Min Hole Area")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(10)]
        public int MinHoleArea
        {
            get
            {
                return iOpr[(int)iOperate.oMinHoleArea];
            }

            set
            {
                iOpr[(int)iOperate.oMinHoleArea] = value;
            }
        }

        /// <summary>
        /// Checked only in the hole branch of setResults, against the area divided by pixel area.
        /// </summary>
        [Description("Max Hole Area")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(10)]
        public int MaxHoleArea
        {
            get
            {
                return iOpr[(int)iOperate.oMaxHoleArea];
            }

            set
            {
                iOpr[(int)iOperate.oMaxHoleArea] = value;
            }
        }

        /// <summary>
        /// The float slot drives filtering. The setter also stores a rounded integer copy, e.g.
        /// 12.6 becomes 13 in iOpr[15].
        /// </summary>
        [Description("Max Radius Length (0 = disabled)")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(0)]
        public float MaxRadiusLength
        {
            get
            {
                return sOpr[(int)sOperate.oMaxRadLength];
            }

            set
            {
                sOpr[(int)sOperate.oMaxRadLength] = value;
                iOpr[(int)iOperate.oMaxRadLength] = (int)Math.Round(value);
            }
        }

        [Description("Min  Radius Length (0=disabled)")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(0)]
        public float MinRadiusLength
        {
            get
            {
                return sOpr[(int)sOperate.oMinRadLength];
            }

            set
            {
                sOpr[(int)sOperate.oMinRadLength] = value;
                iOpr[(int)iOperate.oMinRadLength] = (int)Math.Round(value);
            }
        }
 
        /// <summary>
        /// When true, shape mode drops blobs and holes whose FEATURE_BORDER value is nonzero.
        /// </summary>
        [Description("Ignore Clipped Blobs")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(0)]
        public bool IgnoreClipped
        {
            get
            {
                return NumberUtils.ConvertToBoolean(iOpr[(int)iOperate.oIgnoreClip]);
            }

            set
            {
                iOpr[(int)iOperate.oIgnoreClip] = NumberUtils.ConvertToInteger(value);
            }
        }
   
        /// <summary>
        /// Perimeter mode takes one border point every SampleRate + 1 steps, so 0 samples every
        /// step.
        /// </summary>
        [Description("Perimeter Sample Rate")]
        [Category("3A. Advanced Operation")]
        [DefaultValue(1)]
        public int SampleRate
        {
            get
            {
                return iOpr[(int)iOperate.oSampleRate];
            }

            set
            {
                iOpr[(int)iOperate.oSampleRate] = value;
            }
        }


        #endregion

        #region [Inspection Check Boxes Definitions]

        [Description("Inspect Type")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        public ToolInspectType InspectType
        {
            get
            {
                return (ToolInspectType)iIns[(int)iInspect.oInsType];
            }

            set
            {
                iIns[(int)iInspect.oInsType] = (int)value;
            }
        }

        [Description("Inspect Label Type")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        public InspectLabelType InspectLabel
        {
            get
            {
                return (InspectLabelType)iIns[(int)iInspect.oInsLabelType];
            }

            set
            {
                iIns[(int)iInspect.oInsLabelType] = (int)value;
            }
        }

        /// <summary>
        /// N/A when no inspect type is set, otherwise Pass or Fail from the tool-wide status left
        /// by the last result tested.
        /// </summary>
        [Description("Inspect Status")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        public string InspectPassed
        {
            get
            {
                if (iIns[(int)iInspect.oInsType] == 0)
                {
                    return "N/A";
                }
                if (iIns[(int)iInspect.oInsStt] == 0)
                {
                    return "Pass";
                }
                return "Fail";
            }
        }

        /// <summary>
        /// String form of the last measured value. setResults parses it back into each result's
        /// InspectActual.
        /// </summary>
        [Description("Inspect Actual Result")]
        [Category("4. Inspection Settings")]
        [DefaultValue(0)]
        public string InspectActual
        {
            get
            {
                return StringUtils.ToString(sIns[(int)sInspect.oInsActual]);
            }
        }

        #endregion

    }
}

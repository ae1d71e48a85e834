/*
 * Wraps a camera-side light controller as a vision tool that produces no image results.
 * InitializeHandles builds the controller from the camera image handle, and InitToolProperties
 * reads its current brightness, bank and delay into the clamped properties. Doit writes those
 * values back and triggers the controller once per cycle until ClearLinks clears IsComplete. When
 * the controller reports no support, Doit only logs and InitToolProperties sets the properties to
 * 0.
 */
using Emgu.Util;
using ObmeRel;
using System;
using System.ComponentModel;

namespace ObmeRel.Tools.Wrappers
{
    [RangeProvider(typeof(LightControlRangeProvider))]
    public class LightControl : VisionToolBase, IVisionTool, IDisposable
    {
        /// <summary>
        /// Controller created in InitializeHandles; Doit, InitToolProperties and Dispose all use
        /// it, so InitializeHandles must run first.
        /// </summary>
        private ObmeRel.LightControl lightControl;
        private int brightness;
        private int bank;
        private int delay;

        #region IVisionTool
        [Browsable(false)]
        public bool IsComplete { get; set; }

        private ResultObject oResult = new ResultObject();

        [Browsable(false)]
        public ResultObject Result
        {
            get
            {
                return oResult;
            }
            set
            {
                oResult = value;
            }
        }

        /// <summary>
        /// Fixed at zero and assignments are discarded; Height, InspectMin, InspectMax, OffsetX,
        /// OffsetY, OffsetAngle and MaxResults below behave the same way.
        /// </summary>
        [Browsable(false)]
        public float Width
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        [Browsable(false)]
        public float Height
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        [Browsable(false)]
        public float InspectMin
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        [Browsable(false)]
        public float InspectMax
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        /// <summary>
        /// No relative tools; each read returns a new empty list.
        /// </summary>
        [Browsable(false)]
        public global::System.Collections.ArrayList RelativeToolList
        {
            get
            {
                return new global::System.Collections.ArrayList();
            }
        }

        [Browsable(false)]
        public VsResultType ShowResults
        {
            get
            {
                return VsResultType.NONE;
            }
            set
            {
            }
        }

        [Browsable(false)]
        public float OffsetX
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        [Browsable(false)]
        public float OffsetY
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        [Browsable(false)]
        public float OffsetAngle
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        [Browsable(false)]
        public int MaxResults
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        [Browsable(false)]
        public bool ResultOnNotFound
        {
            get
            {
                return false;
            }
        }

        [Browsable(false)]
        public override float XPos
        {
            get;
            set;
        }

        [Browsable(false)]
        public override float YPos
        {
            get;
            set;
        }

        [Browsable(false)]
        public override float Angle
        {
            get;
            set;
        }

        [Browsable(false)]
        public override VsResultType ResultType
        {
            get;
            protected set;
        }

        public int Brightness
        {
            get
            {
                return brightness;
            }
            set
            {
                // Clamped to 0..100; for example, 150 becomes 100 and -5 becomes 0.
                var val = Math.Max(0, value);
                val = Math.Min(val, 100);
                brightness = val;
            }
        }

        public int Delay
        {
            get
            {
                return delay;
            }
            set
            {
                // Negative delays become 0, and no upper limit is applied.
                int val = Math.Max(0, value);
                delay = val;
            }
        }

        public int Bank
        {
            get
            {
                return bank;
            }
            set
            {
                // Negative banks become 0, and no upper limit is applied here.
                int val = Math.Max(0, value);
                bank = val;
            }
        }

        public LightControl()
        {
            this.ImageBufferAccessType = Camera.ImageBufferType.None;
            this.ToolShape = Shape.None;
            this.ResultType = VsResultType.NONE;
            Result.Results = new global::System.Collections.ArrayList();
        }

        /// <summary>
        /// Sends the settings and triggers the controller at most once per cycle. IsComplete is set
        /// even when the controller is unsupported, so the support message is not logged again
        /// until ClearLinks.
        /// </summary>
        public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
        {
            if (IsComplete)
            {
                return 0;
            }
            if (lightControl.IsSupported())
            {
                Log("Light Control is supported", false);
                // All three values are written before DoIt, so that call uses the current
                // settings.
                lightControl.ledBrightness = Brightness;
                lightControl.ledDelayMs = Delay;
                lightControl.bankSelect = Bank;
                lightControl.DoIt();
            }
            else
            {
                Log("Light Control is not supported", false);
            }
            IsComplete = true;
            return 0;
        }
        #endregion

        #region Unsupported Handles

        public int ClearLinks(OperationMode Mode)
        {
            IsComplete = false;
            return 0;
        }

        public int ClearRelTool(IVisionTool vsTool)
        {
            return 0;
        }

        public override void InitializeHandles(ObmeRel.System.VisionSystem visionSystem, Ralvenia.Common.Core.Logging.ILogService logService, int cameraNumber)
        {
            base.InitializeHandles(visionSystem, logService, cameraNumber);
            Result.Results = new global::System.Collections.ArrayList();

            var pvCamImage = CameraImage.ImageHandle;
            lightControl = new ObmeRel.LightControl(pvCamImage.oCamImage);
        }

        public int InitTool()
        {
            return 0;
        }

        public void InitToolProperties()
        {
            // Reads back the controller's current values. Assigning through the properties applies
            // the same clamps, so a brightness above 100 reported by the controller is stored as
            // 100.
            if (lightControl.IsSupported())
            {
                Brightness = lightControl.ledBrightness;
                Bank = lightControl.bankSelect;
                Delay = lightControl.ledDelayMs;
            }
            else
            {
                Brightness = 0;
                Bank = 0;
                Delay = 0;
            };
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the controller; the null check covers a tool whose handles were never
            // initialized.
            lightControl?.Dispose();
        }

        /// <summary>
        /// Creates a separate controller through InitializeHandles and copies only the name and the
        /// three light settings.
        /// </summary>
        public IVisionTool Clone()
        {
            LightControl vsTool = new LightControl();
            vsTool.InitializeHandles(this.VisionSystem, this.LogService, this.CameraNumber);
            vsTool.InitTool();
            vsTool.Name = this.Name;
            vsTool.Brightness = this.Brightness;
            vsTool.Bank = this.Bank;
            vsTool.Delay = this.Delay;
            return vsTool;
        }
        #endregion
    }
}

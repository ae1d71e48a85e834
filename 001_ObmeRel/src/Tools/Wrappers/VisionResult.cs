/*
 * One measurement record shared by the vision tools. It holds an image position and angle, robot
 * pose fields, identifiers tying it to its source location, float and int data arrays, an
 * inspection status and an error code. Setting ObjectErrorCode keeps ObjectErrorCodeString in
 * step: empty for 0, otherwise StringUtils' text for the code.
 */
namespace ObmeRel.Tools.Wrappers
{
    using global::System;
    using Ralvenia.Common.Core.Util;

    [Serializable]
    public class VisionResult
    {
        /// <summary>
        /// NonSerialized, so it is zero after binary deserialization.
        /// </summary>
        [NonSerialized]
        public int KeyNumber;

        private int objectErrorCode;

        public double Xpos;
        public double Ypos;
        public double Theta;

        public double RobXPos;
        public double RobYPos;
        public double RobZPos;

        /// <summary>
        /// The pitch starts at 180, while the other robot pose fields start at 0.
        /// </summary>
        public double RobPitchPos = 180.0;
        public double RobYawPos;
        public double RobRollPos;

        public int ObjectID;

        public int ObjectIndex;

        public float[] sData;
        public int[] iData;
        public float InspectActual;
        public int InspectStatus;
        public double vsToolX;
        public double vsToolY;
        public double vsToolWidth;
        public double vsToolHeight;
        public double vsToolAngle;
        public string vsStringData;

        /// <summary>
        /// ObjectErrorCodeString is refreshed only through this setter. A new instance whose code
        /// was never set has a null string, not an empty one.
        /// </summary>
        public int ObjectErrorCode
        {
            get
            {
                return this.objectErrorCode;
            }
            set
            {
                this.objectErrorCode = value;
                if (this.objectErrorCode != 0)
                {
                    this.ObjectErrorCodeString = StringUtils.ToString(this.objectErrorCode);
                }
                else
                {
                    this.ObjectErrorCodeString = string.Empty;
                }
            }
        }

        public string ObjectErrorCodeString { get; set; }
    }
}

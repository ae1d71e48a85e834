/*
 * Holds the VisionResult list one tool produced, together with a selected index, and exposes the
 * selected result's fields as properties. Both fields are NonSerialized, so after binary
 * deserialization the list is null and the index is zero until a tool assigns a new list.
 * ResultCount is the only member that tolerates a null list.
 */
namespace ObmeRel.Tools.Wrappers
{
    using global::System;
    using global::System.Collections;

    [Serializable]
    public class ResultObject
    {
        /// <summary>
        /// Zero-based index into oResults. ResultSelect exposes it as one-based.
        /// </summary>
        [NonSerialized]
        private int oResultSelected;

        [NonSerialized]
        private ArrayList oResults = new ArrayList();

        /// <summary>
        /// This and every per-result accessor below index oResults directly. With an empty list
        /// they throw ArgumentOutOfRangeException, so check ResultCount first.
        /// </summary>
        public VisionResult ResultSelected
        {
            get
            {
                return (VisionResult)this.oResults[this.oResultSelected];
            }
        }

        public int ResultCount
        {
            get
            {
                if (this.Results == null)
                {
                    return 0;
                }

                return this.Results.Count;
            }
        }

        /// <summary>
        /// One-based selection. Out-of-range values are silently ignored: with 3 results, setting 3
        /// selects index 2, while setting 0 or 4 leaves the selection unchanged.
        /// </summary>
        public int ResultSelect
        {
            get
            {
                return this.oResultSelected + 1;
            }
            set
            {
                if (value <= this.Results.Count & value > 0)
                {
                    this.oResultSelected = value - 1;
                }
            }
        }

        /// <summary>
        /// The setter resets the selection to the first entry, so an old index cannot point past
        /// the end of a shorter new list.
        /// </summary>
        public ArrayList Results
        {
            get
            {
                return this.oResults;
            }

            set
            {
                this.oResults = value;
                this.oResultSelected = 0;
            }
        }

        /// <summary>
        /// The position and angle accessors cast from double to float, so precision is reduced.
        /// </summary>
        public float ResultXPos
        {
            get
            {
                return (float)((VisionResult)this.oResults[this.oResultSelected]).Xpos;
            }
        }

        public float ResultYPos
        {
            get
            {
                return (float)((VisionResult)this.oResults[this.oResultSelected]).Ypos;
            }
        }

        public float ResultAngle
        {
            get
            {
                return (float)((VisionResult)this.oResults[this.oResultSelected]).Theta;
            }
        }

        public int ObjectID
        {
            get
            {
                return ((VisionResult)this.oResults[this.oResultSelected]).ObjectID;
            }
        }

        public int ObjectIndex
        {
            get
            {
                return ((VisionResult)this.oResults[this.oResultSelected]).ObjectIndex;
            }
        }

        /// <summary>
        /// The setters modify the selected VisionResult in place, so the change is visible through
        /// every reference to that result.
        /// </summary>
        public int ResultInspectStatus
        {
            get
            {
                return ((VisionResult)this.oResults[this.oResultSelected]).InspectStatus;
            }

            set
            {
                ((VisionResult)this.oResults[this.oResultSelected]).InspectStatus = value;
            }
        }

        public int ResultErrorCode
        {
            get
            {
                return ((VisionResult)this.oResults[this.oResultSelected]).ObjectErrorCode;
            }

            set
            {
                ((VisionResult)this.oResults[this.oResultSelected]).ObjectErrorCode = value;
            }
        }

        /// <summary>
        /// Returns the array reference itself, not a copy. PointFinder stores seven zeros here, and
        /// SensorWindow stores one pixel count.
        /// </summary>
        public float[] ResultsData
        {
            get
            {
                return ((VisionResult)this.oResults[this.oResultSelected]).sData;
            }
        }

        public int[] ResultiData
        {
            get
            {
                return ((VisionResult)this.oResults[this.oResultSelected]).iData;
            }
        }
    }
}

/*
 * Finds edges along a run of pixel samples by reducing each value to above or below the threshold
 * and recording the sample position wherever that state flips. Initialize seeds the state from the
 * first sample, and the base class collects the points.
 */
namespace ObmeRel.Tools.Wrappers
{
    using Ralvenia.Common.Core.Util;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Text;

    internal class BinaryEdgePixelProcessor : EdgePixelProcessorBase
    {
        private readonly Int32 threshold;

        private Boolean lastPixelStatus;

        public BinaryEdgePixelProcessor(EdgeFinder.DesiredGradients desiredGradients, Int32 threshold)
            : base(desiredGradients)
        {
            this.threshold = threshold;
        }

        /// <summary>
        /// Call this before the first Process; otherwise the state starts false and a first sample
        /// above the threshold counts as a rising edge.
        /// </summary>
        public override void Initialize(Int32 pixelValue, Double x, Double y)
        {
            this.lastPixelStatus = GetPixelStatus(pixelValue);
        }

        public override void Process(Int32 pixelValue, Double x, Double y)
        {
            Boolean pixelStatus = GetPixelStatus(pixelValue);

            // The new status also gives the direction: true means the value rose above the
            // threshold.
            if (pixelStatus != this.lastPixelStatus && CanAdd(pixelStatus))
            {
                GplTransform gplTransform = new GplTransform(x, y, 0);

                this.points.Add(gplTransform);
            }

            this.lastPixelStatus = pixelStatus;
        }

        private bool GetPixelStatus(Int32 pixelValue)
        {
            Boolean pixelStatus = pixelValue > this.threshold;

            return pixelStatus;
        }
    }
}

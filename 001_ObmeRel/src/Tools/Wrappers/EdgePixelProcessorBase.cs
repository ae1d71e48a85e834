/*
 * Holds state shared by the edge pixel processors. A subclass feeds samples through Initialize and
 * then Process, asks CanAdd whether an edge's direction is wanted, and appends each accepted edge
 * to points, which callers read through Points and Count.
 */
namespace ObmeRel.Tools.Wrappers
{
    using Ralvenia.Common.Core.Util;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Text;

    internal abstract class EdgePixelProcessorBase
    {
        protected readonly List<GplTransform> points;
        protected readonly EdgeFinder.DesiredGradients desiredGradients;

        public abstract void Initialize(Int32 pixelValue, double x, double y);

        /// <summary>
        /// Each read returns a new array, so edges found later never appear in an array already
        /// handed out.
        /// </summary>
        public GplTransform[] Points
        {
            get
            {
                return this.points.ToArray();
            }
        }

        public int Count
        {
            get
            {
                return this.points.Count;
            }
        }

        public abstract void Process(Int32 pixelValue, double x, double y);

        public EdgePixelProcessorBase(EdgeFinder.DesiredGradients desiredGradients)
        {
            this.desiredGradients = desiredGradients;
            this.points = new List<GplTransform>();
        }

        /// <summary>
        /// isRising is the status after a transition, so true means the value went from at or below
        /// the threshold to above it. A DesiredGradients value other than the three cases leaves
        /// add false.
        /// </summary>
        protected bool CanAdd(Boolean isRising)
        {
            Boolean add = false;

            switch (this.desiredGradients)
            {
                case EdgeFinder.DesiredGradients.EDGE_ALLGRADS:

                    add = true;
                    break;

                case EdgeFinder.DesiredGradients.EDGE_POSGRADS:

                    add = isRising;
                    break;

                case EdgeFinder.DesiredGradients.EDGE_NEGGRADS:

                    add = !isRising;
                    break;
            }

            return add;
        }
    }
}

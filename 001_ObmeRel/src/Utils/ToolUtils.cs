namespace ObmeRel.Utils
{
    using global::System;

    /// <summary>Provides the utilities for processing vision tool.</summary>
    internal static class ToolUtils
    {
        // ------------------------------------------------------------------------------
        // Public Static Methods
        // ------------------------------------------------------------------------------

        /// <summary>Computes the percentage accuracy.</summary>
        /// <param name="Original">The original.</param>
        /// <param name="Current">The current.</param>
        /// <returns>A float.</returns>
        public static float ComputePercentageAccuracy(float Original, float Current)
        {
            // here we compute the amount the measured value is off, on away percentage
            float accu = 100.0F - (Math.Abs(Original - Current) / Original) * 100.0F;
            // Clamps to zero so a deviation above 100% of the original never gives a negative
            // accuracy, e.g. original 10, current 25 gives -50, then 0. An original of zero
            // divides by zero.
            if (accu < 0) accu = 0;

            return accu;
        }

    }
}

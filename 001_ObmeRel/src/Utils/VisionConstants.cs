namespace ObmeRel.Utils
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Text;

    /// <summary>Provides a container for vision constant value.</summary>
    public class VisionConstants
    {
        /// <summary>The maximum camera count.</summary>
        public const Int32 vsMaxCamera = 24;

        /// <summary>controls whether the vision service returns results if not found.</summary>
        public static Boolean vsResultOnNotFound = false;
    }
}

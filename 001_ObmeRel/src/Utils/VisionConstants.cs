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

        /// <summary>Status of a passing tool step or inspection.</summary>
        public const Int32 vsSuccess = 0;

        /// <summary>Status of a failing inspection.</summary>
        public const Int32 vsFailure = -1;

        /// <summary>ObjectErrorCode of a result that stands for an object not found.</summary>
        public const Int32 vsNotFound = -4024;

        /// <summary>Switch state of a tool option.</summary>
        public enum ENABLE
        {
            D_OFF = 0
        }
    }
}

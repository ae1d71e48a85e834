/*
 * Declares robot calibration options as bit flags that can be combined.
 */
using System;

namespace ObmeRel.System
{
    /// <summary>
    /// Each value is a distinct power of two, so OR-ed combinations stay separable.
    /// </summary>
    [Flags]
    public enum RobotCalibrationMethods
    {
        ArmMounted = 1,
        FixedMounted = 2,
        Refinement = 4,
        Stereoscopic = 8,
    }
}

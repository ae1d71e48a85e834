// Replacement for the VIS 4 imaging library (namespace ObmeRel), written for this program: a plain stand-in for the camera light controller, a device this service cannot reach.
using System;

namespace ObmeRel
{
    /// <summary>
    /// Stand-in for the LED/strobe controller of a camera interface: no such device exists here,
    /// so it reports itself unsupported and sends nothing.
    /// </summary>
    public class LightControl : IDisposable
    {
        public int ledBrightness;
        public int ledDelayMs;
        public int bankSelect;

        public LightControl(long oCamImage)
        {
        }

        public bool IsSupported() => false;

        /// <summary>Would send the settings to the device; returns -1, there being none.</summary>
        public int DoIt() => -1;

        public void Dispose()
        {
        }
    }
}

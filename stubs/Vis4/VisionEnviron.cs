// Replacement for the VIS 4 imaging library (namespace ObmeRel), written for this program: the library environment.
using System;

namespace ObmeRel
{
    /// <summary>
    /// The environment images are created in. Only the simulator acquisition exists: frames come
    /// from the camera providers, never from hardware of this library.
    /// </summary>
    public class VisionEnviron : IDisposable
    {
        public enum AcquireHardware
        {
            cACQ_SIMULATOR,
        }

        /// <summary>Creates the environment; the simulator reads no configuration.</summary>
        public VisionEnviron(AcquireHardware hardware, string configuration)
        {
            oVisionEnv = HandleTable.Add(this);
        }

        public long oVisionEnv { get; }

        /// <summary>Prepares the library; there is nothing to set up, the handle table being static.</summary>
        public static void minitialize()
        {
        }

        public void Dispose() => HandleTable.Remove(oVisionEnv);

        /// <summary>Facts about an environment, read by Inq.</summary>
        public class EnvironInfo
        {
            private readonly long environment;

            public EnvironInfo(long oVisionEnv)
            {
                environment = oVisionEnv;
            }

            /// <summary>Checks that the environment exists; it has nothing more to report.</summary>
            public void Inq()
            {
                if (HandleTable.Get<VisionEnviron>(environment) == null)
                    throw new ArgumentException("Unknown environment handle " + environment);
            }
        }
    }
}

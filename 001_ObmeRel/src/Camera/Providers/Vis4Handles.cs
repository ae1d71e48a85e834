using System;
using ObmeRel;

namespace ObmeRel.Camera.Providers
{
	/// <summary>
	/// Encapsulates a set of VIS 4 controls.
	/// </summary>
	public class Vis4Handles : IDisposable
	{
		private bool isDisposed;
		private bool initialized;

		private VisionEnviron visionEnvironment;
		private VisionEnviron.EnvironInfo visionInformation;

		/// <summary>
		/// Gets the VIS 4 vision environment control.
		/// </summary>
		public VisionEnviron VisionEnvironment
		{
			get
			{
				Initialize();
				return visionEnvironment;
			}
		}

		/// <summary>
		/// Gets the environment information object.
		/// </summary>
		internal VisionEnviron.EnvironInfo VisionInformation
		{
			get
			{
				Initialize();
				return visionInformation;
			}
		}

		/// <summary>
		/// Constructor for this instance.
		/// </summary>
		public Vis4Handles()
		{
		}

		private void Initialize()
		{
			// The flag is set before configuring, so a ConfigureStatic that throws will not be
			// retried on later access.
			if (!initialized)
			{
				initialized = true;
				ConfigureStatic();
			}
		}

		private void ConfigureStatic()
		{
			// The environment is always created in simulator acquisition mode, regardless of which
			// provider uses these handles.
			visionEnvironment = new VisionEnviron(VisionEnviron.AcquireHardware.cACQ_SIMULATOR, string.Empty);
			visionInformation = new VisionEnviron.EnvironInfo(VisionEnvironment.oVisionEnv);
			visionInformation.Inq();
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing && !isDisposed)
			{
				isDisposed = true;
				// Going through the property calls Initialize, so disposing an unused instance
				// creates the environment only to dispose it.
				VisionEnvironment.Dispose();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}

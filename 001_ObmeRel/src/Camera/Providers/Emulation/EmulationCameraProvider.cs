/*
 * A provider that invents a fixed number of cameras sharing one resolution; Scan describes them,
 * and ConfigureCamera turns each description into an EmulationCameraDevice.
 */
using System.Collections.Generic;
using System.Linq;

namespace ObmeRel.Camera.Providers.Emulation
{
	public class EmulationCameraProvider : CameraProviderBase
	{
		private readonly Vis4Handles vis4Handles;
		private readonly ObmeRel.System.VisionSystem visionSystem;
		/// <summary>
		/// cameraCount, frameWidth and frameHeight are fixed at construction, so every Scan returns
		/// the same set.
		/// </summary>
		private readonly int cameraCount;
		private readonly int frameWidth;
		private readonly int frameHeight;

		public EmulationCameraProvider(Vis4Handles vis4Handles, ObmeRel.System.VisionSystem visionSystem, int cameraCount, int frameWidth, int frameHeight)
		{
			Name = "Emulation";
			this.vis4Handles = vis4Handles;
			this.visionSystem = visionSystem;
			this.cameraCount = cameraCount;
			this.frameWidth = frameWidth;
			this.frameHeight = frameHeight;
		}

		public override CameraDevice ConfigureCamera(int cameraNumber, CameraInformation cameraInformation)
		{
			return new EmulationCameraDevice(this.vis4Handles, this.visionSystem, cameraInformation);
		}

		public override void DestroyCamera(CameraDevice cameraDevice)
		{
			cameraDevice.Dispose();
		}

		public override CameraInformation[] Scan()
		{
			var result = new List<CameraInformation>();

			// A cameraCount of zero or less yields an empty array; with 2 the loop builds two
			// entries numbered from i + 1, so 1 and 2, each with the same display and resource
			// name.
			for (int i = 0; i < cameraCount; ++i)
			{
				var displayName = "Emulation Camera " + Ralvenia.Common.Core.Util.StringUtils.ToString(i + 1);
				var resourceName = displayName;
				var cameraInformation = new CameraInformation(this, displayName, resourceName);
				var resolution = new CameraResolution(frameWidth, frameHeight);

				cameraInformation.Add(resolution);
				// The single resolution is also made current, so each entry starts at frameWidth
				// by frameHeight.
				cameraInformation.CurrentResolution = resolution;

				result.Add(cameraInformation);
			}

			return result.ToArray();
		}

		protected override void Dispose(bool disposing)
		{
			vis4Handles.Dispose();
		}
	}
}

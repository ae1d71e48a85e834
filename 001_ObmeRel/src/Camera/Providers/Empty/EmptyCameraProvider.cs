/*
 * A provider that reports no cameras: Scan returns an empty array, and ConfigureCamera builds an
 * EmptyCameraDevice from whatever CameraInformation it is given, ignoring cameraNumber.
 */
namespace ObmeRel.Camera.Providers.Empty
{
	public class EmptyCameraProvider : CameraProviderBase
	{
		private readonly Vis4Handles vis4Handles;
		private readonly ObmeRel.System.VisionSystem visionSystem;

		public EmptyCameraProvider(Vis4Handles vis4Handles, ObmeRel.System.VisionSystem visionSystem)
		{
			Name = "Empty";
			this.vis4Handles = vis4Handles;
			this.visionSystem = visionSystem;
		}

		public override CameraDevice ConfigureCamera(int cameraNumber, CameraInformation cameraInformation)
		{
			return new EmptyCameraDevice(this.vis4Handles, this.visionSystem, cameraInformation);
		}

		public override void DestroyCamera(CameraDevice cameraDevice)
		{
			cameraDevice.Dispose();
		}

		public override CameraInformation[] Scan()
		{
			return new CameraInformation[0];
		}

		protected override void Dispose(bool disposing)
		{
			// Disposes the Vis4Handles passed to the constructor; a repeated Dispose on that
			// object does nothing because it tracks isDisposed.
			vis4Handles.Dispose();
		}
	}
}

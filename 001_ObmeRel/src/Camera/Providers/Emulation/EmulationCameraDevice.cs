/*
 * A colour camera device that cannot acquire, so AcquireImage returns at once and threshold passes
 * keep the loaded image; it builds its first image in the constructor.
 */
namespace ObmeRel.Camera.Providers.Emulation
{
	public class EmulationCameraDevice : CameraDevice
	{
		private readonly Vis4Handles vis4Handles;
		private readonly ObmeRel.System.VisionSystem visionSystem;

		public EmulationCameraDevice(Vis4Handles vis4Handles,
			ObmeRel.System.VisionSystem visionSystem,
			CameraInformation cameraInformation) :
			base(visionSystem, cameraInformation)
		{
			this.vis4Handles = vis4Handles;
			this.visionSystem = visionSystem;

			// IsColor makes ClearImage fill the combined, red, green and blue planes instead of a
			// single plane.
			IsColor = true;
			CanAcquire = false;

			CreateCameraImage();
		}

		public override VisionCameraImage CreateCameraImage()
		{
			var sharedImageBuffer = PrimaryImage?.ImageHandle.oCamImage ?? 0;
			var image = new EmulationCameraImage(visionSystem, this, vis4Handles, sharedImageBuffer);

			AddImage(image);

			return image;
		}
	}
}

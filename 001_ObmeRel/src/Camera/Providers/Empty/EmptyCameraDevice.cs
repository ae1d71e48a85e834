/*
 * A camera device with acquisition turned off that holds a placeholder image; the constructor
 * creates that image through CreateCameraImage, which registers it with AddImage.
 */
namespace ObmeRel.Camera.Providers.Empty
{
	public class EmptyCameraDevice : CameraDevice
	{
		private readonly Vis4Handles vis4Handles;
		private readonly ObmeRel.System.VisionSystem visionSystem;

		public EmptyCameraDevice(Vis4Handles vis4Handles,
			ObmeRel.System.VisionSystem visionSystem,
			CameraInformation cameraInformation) :
			base(visionSystem, cameraInformation)
		{
			this.vis4Handles = vis4Handles;
			this.visionSystem = visionSystem;

			CanAcquire = false;

			CreateCameraImage();
		}

		public override VisionCameraImage CreateCameraImage()
		{
			// Later images reuse the oCamImage handle of PrimaryImage as their buffer; 0 is passed
			// while PrimaryImage is null.
			var sharedImageBuffer = PrimaryImage?.ImageHandle.oCamImage ?? 0;
			var image = new EmptyCameraImage(visionSystem, this, vis4Handles, sharedImageBuffer);

			AddImage(image);

			return image;
		}
	}
}

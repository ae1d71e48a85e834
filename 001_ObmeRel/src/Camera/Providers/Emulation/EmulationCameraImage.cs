/*
 * An image for an emulated camera whose Vis4 buffers and Mat are sized from the camera's frame
 * dimensions.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using ObmeRel;

namespace ObmeRel.Camera.Providers.Emulation
{
	public class EmulationCameraImage : VisionCameraImage
	{
		internal EmulationCameraImage(ObmeRel.System.VisionSystem visionSystem, CameraDevice camera, Vis4Handles vis4Handles, long sharedImageBuffer) :
			base(visionSystem)
		{
			Camera = camera;

			ImageHandle = new CamImage(vis4Handles.VisionEnvironment.oVisionEnv,
				sharedImageBuffer,
				0,
				camera.Information.FrameWidth, camera.Information.FrameHeight,
				CamImage.ImageBufType.cROW_ALIGN_FOUR,
				CamImage.ImagePixelSize.cCOLOR_8_RGB_32,
				-1);

			// The threshold buffer is built on the same sharedImageBuffer handle as ImageHandle.
			ThresholdBufferImage = new CamImage(vis4Handles.VisionEnvironment.oVisionEnv,
				sharedImageBuffer,
				0,
				camera.Information.FrameWidth, camera.Information.FrameHeight,
				CamImage.ImageBufType.cROW_ALIGN_FOUR,
				CamImage.ImagePixelSize.cCOLOR_8_RGB_32,
				-1);

			// Mat takes rows before columns, so a 1280 by 1024 frame gives 1024 rows of 1280
			// single-channel 8-bit columns.
			ImageHandleMat = new Mat(camera.Information.FrameHeight, camera.Information.FrameWidth,
				DepthType.Cv8U, 1);
		}
	}
}

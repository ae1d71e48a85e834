using Emgu.CV;
using Emgu.CV.CvEnum;
using ObmeRel;
using Ralvenia.Common.Core.Util;

namespace ObmeRel.Camera.Providers.Empty
{
	class EmptyCameraImage : VisionCameraImage
	{
		// The dimensions of this image are arbitrary and should be irrelevant since no image provider methods will attempt anything with it anyways.
		internal EmptyCameraImage(ObmeRel.System.VisionSystem visionSystem, CameraDevice camera, Vis4Handles vis4Handles, long sharedImageBuffer) :
			base(visionSystem)
		{
			Camera = camera;

			// The image is fixed at 640x480 regardless of the camera information, unlike the
			// emulation image.
			ImageHandle = new CamImage(vis4Handles.VisionEnvironment.oVisionEnv,
				sharedImageBuffer,
				0,
				640, 480,
				CamImage.ImageBufType.cROW_ALIGN_FOUR,
				CamImage.ImagePixelSize.cCOLOR_8_RGB_32,
				NumberUtils.ConvertToInteger(true));

			ThresholdBufferImage = new CamImage(vis4Handles.VisionEnvironment.oVisionEnv,
				sharedImageBuffer,
				0,
				640, 480,
				CamImage.ImageBufType.cROW_ALIGN_FOUR,
				CamImage.ImagePixelSize.cCOLOR_8_RGB_32,
				NumberUtils.ConvertToInteger(true));

			// Mat takes rows first, so this is 640 rows by 480 columns, the transpose of the Vis4
			// 640x480 buffer.
			ImageHandleMat = new Mat(640, 480, DepthType.Cv8U, 1);
		}
	}
}

using System;
namespace ObmeRel.Camera
{
    /// <summary>
    /// Interface for camera providers.
    /// </summary>
    public interface ICameraProvider : IDisposable
    {
        /// <summary>
        /// Gets the camera name
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Enumerates available cameras
        /// </summary>
        /// <returns>Available cameras</returns>
        CameraInformation[] Scan();

        /// <summary>
        /// Configures a user camera
        /// </summary>
        /// <param name="cameraNumber">Camera number</param>
        /// <param name="cameraInformation">Camera being instantiated</param>
        /// <returns>Ready camera</returns>
        CameraDevice ConfigureCamera(int cameraNumber, CameraInformation cameraInformation);

        /// <summary>
        /// Destroys a camera
        /// </summary>
        /// <param name="cameraDevice">Camera being destroyed</param>
        void DestroyCamera(CameraDevice cameraDevice);
    }
}

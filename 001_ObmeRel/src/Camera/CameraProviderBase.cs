/*
 * Provides a base for camera providers that leaves scanning, opening and closing cameras to
 * subclasses and keeps the standard dispose pattern. Subclasses set Name and may override
 * Dispose(bool) to release their own resources.
 */
using System;
using Ralvenia.Common.Core.Logging;

namespace ObmeRel.Camera
{
    public abstract class CameraProviderBase : ICameraProvider, IDisposable
    {
        public string Name { get; protected set; }

        public abstract CameraInformation[] Scan();

        public abstract CameraDevice ConfigureCamera(int cameraNumber, CameraInformation cameraInformation);

        public abstract void DestroyCamera(CameraDevice cameraDevice);

        /// <summary>
        /// Empty by default, so providers with nothing to release need no override.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

/*
 * Loads camera provider plug-ins from a Providers folder under a given directory and registers
 * them with the vision system. The constructor checks that the folder exists. Initialize loads
 * each matching DLL below it, creates every CameraProviderBase type with the shared Vis4Handles
 * and VisionSystem, and adds it to the CameraManager. Errors are logged per file and per type, so
 * the scan continues past them.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;
using Ralvenia.Common.Core.Logging;
using ObmeRel.System;

namespace ObmeRel.Camera.Providers
{
    public class CameraProviderDiscoverer
    {
        private const string ProviderDirectory = "Providers";
        private readonly ILogService logService;
        private readonly ILogSource logSource;
        private readonly Vis4Handles vis4Handles;
        private readonly VisionSystem visionSystem;
        private readonly string providerDirectory;

        public CameraProviderDiscoverer(ILogService logService,
            Vis4Handles vis4Handles,
            VisionSystem visionSystem,
            string directory)
        {
            this.logService = logService;
            this.vis4Handles = vis4Handles;
            this.visionSystem = visionSystem;
            // For directory C:\app this gives C:\app\Providers, which both the check below and
            // Initialize use.
            this.providerDirectory = Path.Combine(directory, ProviderDirectory);
            this.logSource = this.logService.GetLogSource(nameof(CameraProviderDiscoverer));

            if (!Directory.Exists(this.providerDirectory))
            {
                throw new InvalidOperationException("Directory must exist");
            }
        }

        /// <summary>
        /// Searches for all assemblies inside the current running app directory for a tool provider.
        /// </summary>
        public void Initialize()
        {
            var providerFiles = Directory.GetFiles(this.providerDirectory, "*.dll", SearchOption.AllDirectories);

            foreach (var file in providerFiles)
            {
                try
                {
                    // Lowercasing makes the filter case-insensitive: MyCameraProvider.dll passes,
                    // and Helpers.dll is skipped before it is loaded.
                    var fileName = Path.GetFileName(file).ToLower();

                    if (!fileName.Contains("provider")) continue;

                    var typeInfoList = Assembly.LoadFrom(file).DefinedTypes.Where(t => typeof(CameraProviderBase).IsAssignableFrom(t));
                    
                    foreach (var typeInfo in typeInfoList)
                    {
                        try
                        {
                            // Only types with a constructor taking (Vis4Handles, VisionSystem) can
                            // be built here; abstract matches, including CameraProviderBase
                            // itself, throw and are logged by the inner catch.
                            var providerInstance = (CameraProviderBase)Activator.CreateInstance(typeInfo, new object[] { vis4Handles, visionSystem });
                            this.visionSystem.CameraManager.AddProvider(providerInstance);
                        }
                        catch (Exception ex)
                        {
                            logSource.Log(ex, "");
                        }
                    }
                }
                catch (Exception ex)
                {
                    logSource.Log(ex, "");
                }
            }
        }
    }
}

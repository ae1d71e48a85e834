/*
 * Hosts the vision engine as a Windows service. On start it builds one log service, the licensing
 * chain, a network log server, the vision system with its camera providers and then the discovery
 * server. Stop and shutdown tear these down in a fixed order. Messages from the log service and
 * the service itself go through one filter that writes only Error-level entries to the Windows
 * event log.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using Ralvenia.Common.Communication.Protocols.Logging.Network.Server;
using Ralvenia.Common.Communication.Protocols.PVDiscovery;
using Ralvenia.Common.Communication.Protocols.PVDiscovery.Server;
using Ralvenia.Common.Core.License;
using Ralvenia.Common.Core.License.Encoding;
using Ralvenia.Common.Core.License.Network;
using Ralvenia.Common.Core.License.Storage;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Util;
using ObmeRel.Camera.Providers;
using ObmeRel.Camera.Providers.Empty;
using ObmeRel.Camera.Providers.Emulation;


namespace ObmeRel.Engine.Service
{
    using ObmeRel.System;


    class VisionExecutionService : ServiceBase
    {
        public const string Default_ServiceName = "ObmeRel Engine";
        public const string RootDirectory = @"C:\Vision Server\";

        VisionSystem visionSystem;
        PVDiscoveryServer discoveryServer;
        NetworkLogServer networkLogServer;

        EventLog eventLog;

        public VisionExecutionService()
        {
            this.ServiceName = Default_ServiceName;
            // This sets the ServiceBase event log to the Application log. The separate eventLog
            // field, with its own source, carries the messages this class writes.
            this.EventLog.Log = "Application";

            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.CanStop = true;

            InitializeEventLog();
        }

        private void InitializeEventLog()
        {
            eventLog = new EventLog();
            eventLog.Source = @"ObmeRelEngine";
        }

        protected override void OnStart(string[] args)
        {
            var logService = new LogService();
            logService.MessageLogged += LogService_MessageLogged;
            logService.DebugMessageLogged += LogService_DebugMessageLogged;

            // The whole process, not just the service thread, runs at High priority from here on.
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;
            // StartPvServer must run first: StartDiscoveryServer reads visionSystem, which is null
            // until StartPvServer assigns it.
            this.StartPvServer(logService);
            this.StartDiscoveryServer(logService);

            // This entry is Information level, so the filter in WriteToEventLog drops it, as it
            // does every status message below.
            WriteToEventLog("Service Starting");
            base.OnStart(args);
        }

        protected override void OnStop()
        {
            StopVisionServer();

            base.OnStop();
        }

        protected override void OnShutdown()
        {
            StopVisionServer();

            base.OnShutdown();
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnContinue()
        {
            base.OnContinue();
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            return base.OnPowerEvent(powerStatus);
        }

        private void StartPvServer(ILogService logService)
        {
            var storageService = new LicenseStorageServiceWindows();
            var networkSource = new LicensingNetworkSource(logService);
            var encodingService = new LicenseEncodingService(logService, storageService, networkSource);
            var licenseService = new LicenseService(logService, storageService, encodingService, networkSource);

            // Creates the network log server on port 20001 with the shared log service.
            // StopVisionServer stops it.
            networkLogServer = new NetworkLogServer(logService, 20001);

            this.visionSystem = new VisionSystem(logService, licenseService, RootDirectory, 0);

            var handles = new Vis4Handles();
            visionSystem.CameraManager.MissingCameraProvider = new EmptyCameraProvider(handles, visionSystem);
            // One emulated 640x480 camera, so the engine has a working camera without hardware.
            visionSystem.CameraManager.AddProvider(new EmulationCameraProvider(handles, visionSystem, 1, 640, 480));
            var assemblyDir = FileUtils.GetAssemblyDirectory(Assembly.GetExecutingAssembly());
            // Looks for camera providers in the directory holding this executable. It runs after
            // the emulated provider is added and before visionSystem.Initialize.
            var providerDiscovery = new CameraProviderDiscoverer(logService, handles, visionSystem, assemblyDir);
            providerDiscovery.Initialize();

            visionSystem.Initialize();
        }

        private void StartDiscoveryServer(ILogService logService)
        {
            // The discovery payload carries the version of the assembly that defines VisionSystem,
            // not this service's own version.
            var provider = new DiscoveryServerPayloadProvider(visionSystem.GetType().Assembly.GetName().Version);
            discoveryServer = new PVDiscoveryServer(logService, provider);
        }

        /// <summary>
        /// Null-conditional calls let this run even if OnStart never got to create a component.
        /// Only discoveryServer is cleared afterwards.
        /// </summary>
        private void StopVisionServer()
        {

            WriteToEventLog("Stopping Discovery Service");
            discoveryServer?.Dispose();
            discoveryServer = null;

            WriteToEventLog("Stopping Network Log Service");
            networkLogServer?.Stop();

            WriteToEventLog("Stopping Vision System");
            visionSystem?.Dispose();

            WriteToEventLog("Service Stopped");
        }

        /// <summary>
        /// Debug messages take the same path, so they reach the event log only when their level is
        /// Error.
        /// </summary>
        private void LogService_DebugMessageLogged(object sender, LogEventArgs e)
        {
            WriteToEventLog(e);
        }

        private void LogService_MessageLogged(object sender, LogEventArgs e)
        {
            WriteToEventLog(e);
        }

        private void WriteToEventLog(string message)
        {
            var e = new LogEventArgs(LogLevel.Information, @"Service", message);
            WriteToEventLog(e);
        }

        private void WriteToEventLog(LogEventArgs e)
        {
            // Only Error-level entries pass. A Warning or Information message returns here
            // unwritten, so GetLogType is in practice reached only with Error.
            if (e.Level != LogLevel.Error)
                return;

            var logType = GetLogType(e.Level);
            var message = "[" + e.Category + "] " + e.Message;

            // Every exception from writing the entry is swallowed, for example when the source
            // cannot be used, so logging never throws back into the engine or the service
            // callbacks.
            try
            {
                eventLog.WriteEntry(message, logType);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Maps Warning and Error to matching entry types. Every other level becomes Information.
        /// </summary>
        private EventLogEntryType GetLogType(LogLevel logLevel)
        {
            var logType = EventLogEntryType.Information;
            switch (logLevel)
            {
                case LogLevel.Warning:
                    logType = EventLogEntryType.Warning;
                    break;

                case LogLevel.Error:
                    logType = EventLogEntryType.Error;
                    break;

                default:
                    break;
            }

            return logType;
        }
    }
}

/*
 * Runs vision work one action at a time on a single worker thread that the constructor starts, so
 * tool runs, camera buffer updates and result translation never overlap. Callers queue work
 * through Invoke. Invoke adds a wrapped action to a locked list, signals the worker, and polls
 * until the worker removes it or the timeout passes. It then rethrows any captured failure as an
 * ApplicationException. The Execute overloads build such actions: they check cameras, clear links,
 * run the tools, keep camera buffers in the formats that referenced tools read, map results to
 * robot coordinates and raise the callbacks, all on the worker thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ObmeRel.Camera;
using ObmeRel.Camera.Extraction;
using ObmeRel.Processes;
using ObmeRel.System.Commands.Calibration;
using ObmeRel.Tools;
using ObmeRel.Tools.Wrappers;
using ObmeRel.Utils;

namespace ObmeRel.System
{
    public class VisionExecutionManager
    {
        private readonly VisionSystem visionSystem;
        private readonly VisionLicenseManager licenseManager;
        private readonly object lockObject;
        private readonly Thread thread;
        /// <summary>
        /// Wakes the worker. Several Sets before the worker waits collapse into one wake-up, which
        /// is enough because the worker takes every queued action at once.
        /// </summary>
        private readonly AutoResetEvent resetEvent;
        /// <summary>
        /// An action stays in this list until it has run, which is how JoinAction and
        /// IsActionRunning tell that it is still pending or running. All access goes through
        /// lockObject.
        /// </summary>
        private readonly List<Action> actions;
        /// <summary>
        /// Set by the constructor and cleared only by Stop; the worker checks it before and after
        /// each wait.
        /// </summary>
        private bool isManagerRunning;

        /// <summary>
        /// True only on the worker thread. If Invoke is called with a positive timeout while this
        /// is true, its action cannot start until the current one returns, so the caller waits out
        /// the whole timeout.
        /// </summary>
        public bool IsRunningInContext => this.thread == Thread.CurrentThread;

        public bool IsActionRunning
        {
            get
            {
                lock (lockObject)
                {
                    // Counts queued and running actions alike, since entries are removed only
                    // after they have run.
                    return this.actions.Count > 0;
                }
            }
        }

        public bool IsManagerRunning => this.isManagerRunning;

        /// <summary>
        /// All callbacks are raised on the worker thread. ExecutionStarted and ExecutionCompleted
        /// bracket every action, and ExecutionCompleted fires even when the action throws.
        /// </summary>
        public Action ExecutionStarted { get; set; }

        public Action ExecutionCompleted { get; set; }

        public Action<Exception> ErrorDetected { get; set; }

        public Action<IVisionTool> VisionToolExecuted { get; set; }

        public Action<IImageExtractor> CameraImageUpdated { get; set; }

        public VisionExecutionManager(VisionSystem visionSystem)
        {
            this.lockObject = new object();
            this.actions = new List<Action>();
            this.isManagerRunning = true;
            this.resetEvent = new AutoResetEvent(false);
            this.visionSystem = visionSystem;
            this.licenseManager = visionSystem.LicenseManager;
            // The worker starts at once and runs until Stop clears the flag.
            this.thread = new Thread(ProcessMonitor);
            this.thread.Start();
        }

        public void Execute(IVisionTool visionTool, int timeout = int.MaxValue)
        {
            Action action = () =>
            {
                ValidateVisionToolCamera(visionTool);

                var stopWatch = Stopwatch.StartNew();
                visionTool.ClearLinks(OperationMode.VsRunMode);

                // Before a non-acquire tool runs, the camera's existing buffers are prepared in
                // the formats its references need. After an acquire, both buffers are rebuilt from
                // the new image instead.
                var acquireTool = visionTool as Acquire;
                if (acquireTool == null)
                {
                    CheckCameraBuffers(visionTool.CameraNumber, new[] { visionTool });
                }

                visionTool.Doit(OperationMode.VsRunMode, ReturnMode.VsReturnAll, true);

                if (acquireTool != null)
                {
                    UpdateCameraBuffers(visionTool.CameraNumber);
                }

                stopWatch.Stop();
                // The measured time covers link clearing and buffer preparation as well as Doit.
                visionTool.LastExecutionTime = stopWatch.ElapsedMilliseconds;

                TranslateVisionToRobotCoordinates(visionTool);

                NotifyVisionToolExecuted(visionTool);

                // Only Acquire, ImageProcess and SensorWindow tools yield an extractor; other
                // tools raise no image update.
                var extractor = GetExtractor(visionTool);
                if (extractor != null)
                {
                    OnCameraImageUpdated(extractor);
                }
            };

            Invoke(action, timeout);
        }

        public void Execute(VisionProcess process, int timeout = int.MaxValue)
        {
            // The tools are copied into an array before queuing, so later changes to the process's
            // list do not affect this run.
            var tools = process.VisionTools.ToArray();

            Action action = () =>
            {
                ValidateVisionToolCamera(tools);
                
                var imageExtractors = new Dictionary<int, IImageExtractor>();

                // Links of every tool are cleared before the first Doit, not per tool as in the
                // single-tool overload.
                foreach (var visionTool in tools)
                {
                    visionTool.ClearLinks(OperationMode.VsRunMode);
                }

                try
                {
                    var stopWatch = Stopwatch.StartNew();
                    foreach (var visionTool in tools)
                    {
                        visionTool.Doit(OperationMode.VsRunMode, ReturnMode.VsReturnAll, true);

                        // Here buffers are checked after the acquisition, against every tool of
                        // the process. A buffer that is already populated is not refreshed.
                        var acquireTool = visionTool as Acquire;
                        if (acquireTool != null)
                        {
                            CheckCameraBuffers(acquireTool.CameraNumber, tools);
                        }

                        // The watch is restarted after each tool. A tool's time therefore covers
                        // its Doit and buffer check plus the extractor and translation work of the
                        // previous tool, which ran after the restart.
                        stopWatch.Stop();
                        visionTool.LastExecutionTime = stopWatch.ElapsedMilliseconds;

                        stopWatch.Restart();

                        var extractor = GetExtractor(visionTool);
                        if (extractor != null)
                        {
                            // Only the last extractor per camera is kept. A process that touches
                            // camera 1 three times raises one image update for camera 1.
                            if (!imageExtractors.ContainsKey(visionTool.CameraNumber))
                            {
                                imageExtractors.Add(visionTool.CameraNumber, extractor);
                            }
                            else
                            {
                                imageExtractors[visionTool.CameraNumber] = extractor;
                            }
                        }

                        TranslateVisionToRobotCoordinates(visionTool);
                    }
                }
                finally
                {
                    foreach (var imageExtractor in imageExtractors.Values)
                    {
                        OnCameraImageUpdated(imageExtractor);
                    }

                    foreach (var executedTool in tools)
                    {
                        NotifyVisionToolExecuted(executedTool);
                    }
                }

            };

            Invoke(action, timeout);
        }

        /// <summary>
        /// The function runs on the worker thread; a null result means no image update is raised.
        /// </summary>
        public void ExecuteImageOperation(Func<IImageExtractor> action, int timeout = int.MaxValue)
        {
            Action executeAction = () =>
            {
                var result = action.Invoke();
                if (result != null)
                {
                    OnCameraImageUpdated(result);
                }
            };

            Invoke(executeAction, timeout);
        }

        /// <summary>
        /// The wrapper captures any exception, so Process does not see it. The caller receives it
        /// as an ApplicationException carrying the original as the inner exception.
        /// </summary>
        public void Invoke(Action action, int timeout = int.MaxValue)
        {
            Exception exception = null;

            Action executeAction = () =>
            {
                try
                {
                    action.Invoke();
                }
                catch (Exception e)
                {
                    exception = e;
                }
            };

            BeginInvoke(executeAction);

            // With a timeout of zero or less, the action is queued and the method returns at once,
            // so a later failure is not rethrown. When the wait times out, the method returns
            // while the action may still be queued or running.
            if (timeout > 0)
                JoinAction(executeAction, timeout);

            if (exception != null)
                throw new ApplicationException(exception.Message, exception);
        }

        /// <summary>
        /// Clearing the flag and setting the event wakes the worker so it leaves its loop. A batch
        /// already taken finishes first, actions still listed are not run, and Join gives up after
        /// one second.
        /// </summary>
        public void Stop()
        {
            this.isManagerRunning = false;
            this.resetEvent.Set();
            this.thread.Join(1000);
        }

        /// <summary>
        /// Polls every 10 ms and returns when the worker has removed the action or the timeout has
        /// passed.
        /// </summary>
        private void JoinAction(Action action, int timeout)
        {
            var startTime = Environment.TickCount;
            while (Environment.TickCount - startTime < timeout)
            {
                lock (lockObject)
                {
                    if (!this.actions.Contains(action))
                        break;
                }

                Thread.Sleep(10);
            }
        }

        private void BeginInvoke(Action action)
        {
            lock (lockObject)
            {
                this.actions.Add(action);
                // The event is set only after the action is in the list, so a worker woken by it
                // always finds the action.
                this.resetEvent.Set();
            }
        }

        private void ProcessMonitor()
        {
            // The license check runs once on the worker thread, before any action is taken.
            this.licenseManager.CheckLicense(false);

            while (this.isManagerRunning)
            {
                this.resetEvent.WaitOne(int.MaxValue);

                // Rechecked after waking, because Stop sets the event only to end the loop.
                if (this.isManagerRunning)
                {
                    Action[] actionsToProcess;

                    lock (lockObject)
                    {
                        // A snapshot lets callers queue more actions while this batch runs. Those
                        // calls leave the event set, so the next WaitOne returns at once and picks
                        // them up.
                        actionsToProcess = this.actions.ToArray();
                    }

                    foreach (var actionToProcess in actionsToProcess)
                    {
                        Process(actionToProcess);

                        lock (lockObject)
                        {
                            // Removal happens only after the action has run, which is what
                            // releases a caller waiting in JoinAction.
                            this.actions.Remove(actionToProcess);
                        }
                    }
                }
            }
        }

        private void Process(Action actionToPerform)
        {
            OnExecutionStateChange(true);

            try
            {
                actionToPerform.Invoke();
            }
            catch (Exception ex)
            {
                OnErrorDetected(ex);
            }
            finally
            {
                OnExecutionStateChange(false);
            }
        }

        /// <summary>
        /// Checked in the order Acquire, ImageProcess, SensorWindow, and the first match decides.
        /// Acquire passes its MonochromeDisplay setting, ImageProcess uses the grayscale extractor,
        /// and SensorWindow passes false for that flag.
        /// </summary>
        private IImageExtractor GetExtractor(IVisionTool visionTool)
        {
            var aquireTool = visionTool as Acquire;
            if (aquireTool != null)
            {
                return new ImageExtractorDefault(aquireTool.CameraImage, aquireTool.MonochromeDisplay);
            }

            var imageProcess = visionTool as ImageProcess;
            if (imageProcess != null)
            {
                return new ImageExtractorGrayscale(imageProcess.CameraImage);
            }

            var sensorWindow = visionTool as SensorWindow;
            if (sensorWindow != null)
            {
                return new ImageExtractorDefault(sensorWindow.CameraImage, false);
            }

            return null;
        }

        private void TranslateVisionToRobotCoordinates(IVisionTool tool)
        {
            if (tool.Result == null)
                return;

            // Through the camera's vision to robot transform where it has one, otherwise copies of
            // the vision values.
            var file = this.visionSystem.CameraManager.GetCamera(tool.CameraNumber)?.DefaultVisionToRobotCalibrationFile;
            // The file is read on every call. For an unknown camera, GetCamera's null makes the
            // file null, File.Exists returns false, and the values are copied unchanged.
            var matrix = File.Exists(file) ? CorrelationCalibrationCommand.LoadTransform(file) : null;

            foreach (VisionResult resultInfo in tool.Result.Results)
            {
                var xpos = resultInfo.Xpos;
                var ypos = resultInfo.Ypos;
                const double zpos = 0;
                var theta = resultInfo.Theta;

                // The matrix is used as a 2x3 affine transform. Example: rows (0, -1, 10) and (1,
                // 0, 5) with Xpos 2 and Ypos 3 give RobXPos 0·2 − 1·3 + 10 = 7 and RobYPos 1·2 +
                // 0·3 + 5 = 7.
                resultInfo.RobXPos = matrix == null ? xpos : matrix[0, 0] * xpos + matrix[0, 1] * ypos + matrix[0, 2];
                resultInfo.RobYPos = matrix == null ? ypos : matrix[1, 0] * xpos + matrix[1, 1] * ypos + matrix[1, 2];
                resultInfo.RobZPos = zpos;

                resultInfo.RobYawPos = 0;
                resultInfo.RobPitchPos = 0;
                // Roll adds the transform's rotation, atan2(m10, m00) in degrees, to theta. For
                // the example matrix atan2(1, 0) is 90°, so a theta of 15 becomes 105. Z, yaw and
                // pitch are always zero.
                resultInfo.RobRollPos = matrix == null ? theta : theta + Math.Atan2(matrix[1, 0], matrix[0, 0]) * 180 / Math.PI;
            }
        }

        /// <summary>
        /// Collects the tool and every tool reachable through RelativeToolList, breadth first and
        /// each once even with cycles, then reports them in reverse. Example: if A lists B and B
        /// lists C, the list is A, B, C, so callbacks fire for C, then B, then A. Entries that are
        /// not IVisionTool are skipped.
        /// </summary>
        private void NotifyVisionToolExecuted(IVisionTool visionTool)
        {
            var operationStack = new List<IVisionTool>();
            var queue = new Queue<IVisionTool>();

            queue.Enqueue(visionTool);
            while (queue.Count > 0)
            {
                var operation = queue.Dequeue();
                if (!operationStack.Contains(operation))
                {
                    operationStack.Add(operation);
                }

                foreach (var relativeTool in operation.RelativeToolList)
                {
                    var relativeOperation = relativeTool as IVisionTool;
                    if (relativeOperation == null) 
                        continue;

                    if (!operationStack.Contains(relativeOperation) && !queue.Contains(relativeOperation))
                    {
                        queue.Enqueue(relativeOperation);
                    }
                }
            }

            operationStack.Reverse();
            foreach (var operation in operationStack)
            {
                OnVisionToolExecuted(operation);
            }
        }

        private void OnExecutionStateChange(bool start)
        {
            if (start)
            {
                this.ExecutionStarted?.Invoke();
            }
            else
            {
                this.ExecutionCompleted?.Invoke();
            }
        }

        private void OnErrorDetected(Exception ex)
        {
            this.ErrorDetected?.Invoke(ex);
        }

        private void OnVisionToolExecuted(IVisionTool visionTool)
        {
            this.VisionToolExecuted?.Invoke(visionTool);
        }

        private void OnCameraImageUpdated(IImageExtractor extrator)
        {
            this.CameraImageUpdated?.Invoke(extrator);
        }

        /// <summary>
        /// Runs inside the queued action, so the exception reaches the caller wrapped by Invoke. An
        /// empty tool list passes.
        /// </summary>
        private void ValidateVisionToolCamera(params IVisionTool[] visionTools)
        {
            if (visionTools.Any(tool => !visionSystem.CameraManager.IsCameraValid(tool.CameraNumber)))
            {
                throw new InvalidOperationException("Unknown Vision Camera referenced");
            }
        }

        private void CheckCameraBuffers(int cameraNumber, IEnumerable<IVisionTool> visionTools)
        {
            // Takes the tools that ReferenceUtils.GetReferences returns for the given tools,
            // keeping only those on this camera.
            var allReferencedTools = ReferenceUtils.GetReferences(visionTools)
                .Where(cn => cn.CameraNumber == cameraNumber)
                .ToArray();

            var camera = this.visionSystem.CameraManager.GetCamera(cameraNumber);

            var requiresVis4Buffers = allReferencedTools.Any(ct =>
                                                       ct.ImageBufferAccessType == ImageBufferType.Vis4);
            var requiresMatBuffers = allReferencedTools.Any(ct =>
                                                       ct.ImageBufferAccessType == ImageBufferType.Mat);

            // When no tool asks for either format, the Mat buffer is refreshed unconditionally.
            // Otherwise each requested format is filled only if it is not yet populated.
            if (!requiresVis4Buffers && !requiresMatBuffers)
            {
                camera.PrimaryImage.UpdateMatBuffer();
            }
            else
            {
                if (requiresVis4Buffers)
                {
                    if (!camera.PrimaryImage.IsVis4BufferPopulated)
                    {
                        camera.PrimaryImage.UpdateVis4Buffer();
                    }
                }

                if (requiresMatBuffers)
                {
                    if (!camera.PrimaryImage.IsMatBufferPopulated)
                    {
                        camera.PrimaryImage.UpdateMatBuffer();
                    }
                }
            }
        }

        /// <summary>
        /// After an acquisition, both buffers are rebuilt from the new image regardless of their
        /// current state.
        /// </summary>
        private void UpdateCameraBuffers(int cameraNumber)
        {
            var camera = visionSystem.CameraManager.GetCamera(cameraNumber);
            camera.PrimaryImage.UpdateVis4Buffer();
            camera.PrimaryImage.UpdateMatBuffer();
        }
    }
}

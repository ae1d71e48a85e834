/*
 * Buffers outgoing vision data and sends it to clients of a VisionDataServer from a background
 * thread. The public Send methods return at once when no client is connected; otherwise they queue
 * under a shared lock. Images and tool results are keyed by name, so only the newest per key
 * waits, while property updates and project loads all accumulate. While clients remain, the
 * background loop drains every queue each 100 ms, sending images as JPEG and the rest as UTF-8
 * text, and logs send failures rather than throwing. ShutdownCommunications stops the server,
 * waits briefly for the loop and disposes unsent images.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Ralvenia.Common.Communication.Protocols.VisionStream.Server;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Util;
using ObmeRel.Camera.Extraction;
using ObmeRel.Tools;

namespace ObmeRel.System
{
    internal class VisionNotifyHelper
    {
        private readonly VisionSystem visionSystem;
        private readonly ILogSource logSource;
        private readonly VisionDataServer visionDataServer;
        private readonly object lockObject;
        /// <summary>
        /// The helper owns these bitmaps. Each one is disposed when it is replaced, after it is
        /// sent, or at shutdown.
        /// </summary>
        private readonly Dictionary<string, Bitmap> cameraImagesToSend;
        /// <summary>
        /// Holds the newest result text per tool key; an unsent older result is overwritten.
        /// </summary>
        private readonly Dictionary<string, string> toolResultsToSend;
        /// <summary>
        /// Property and project entries keep every item in arrival order until drained.
        /// </summary>
        private readonly List<String> toolPropertiesToSend;
        private readonly List<String> projectsLoadedToSend;

        /// <summary>
        /// Replaced when the client count changes; see VisionDataServer_ClientCountChange.
        /// </summary>
        private Thread backgroundThread;

        private bool CanSendData
        {
            // Checked by each public Send method, so data produced while no client is connected is
            // dropped rather than queued.
            get { return this.visionDataServer.ClientCount > 0; }
        }

        public VisionNotifyHelper(ILogService logService, VisionSystem visionSystem, int instanceNumber)
        {
            this.logSource = logService.GetLogSource("VisionNotifyHelper");
            this.visionSystem = visionSystem;
            this.lockObject = new object();
            this.cameraImagesToSend = new Dictionary<string, Bitmap>();
            this.toolResultsToSend = new Dictionary<string, string>();
            this.toolPropertiesToSend = new List<string>();
            this.projectsLoadedToSend = new List<string>();

            this.visionDataServer = new VisionDataServer(logService, instanceNumber);
            // The handler starts the sending thread when the client count changes.
            this.visionDataServer.ClientCountChange += VisionDataServer_ClientCountChange;
        }

        public void ShutdownCommunications()
        {
            try { visionDataServer.StopServer(); }
            catch (Exception ex) { Log(ex); }

            // Waits at most two seconds. The loop itself ends only once ClientCount falls to zero.
            if (this.backgroundThread?.IsAlive ?? false)
            {
                this.backgroundThread?.Join(2000);
            }

            try
            {
                // Drains the image queue and disposes images that were queued but never sent.
                foreach (var image in GetImagesToSend().Values)
                {
                    image.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }

        public void SendVisionResults(IVisionTool visionTool)
        {
            if (!CanSendData)
                return;

            var results = RecordVisionToolResults(visionTool);
            if (string.IsNullOrEmpty(results))
                return;

            // One key per tool, e.g. "VisionResults[Find1]", so a newer result of the same tool
            // replaces an unsent one.
            var name = "VisionResults[" + visionTool.Name + "]";
            
            RegisterVisionToolResultToSend(name, results);
        }

        public void SendCameraImage(IImageExtractor extractor)
        {
            if (!CanSendData)
                return;

            var cameraNumber = visionSystem.CameraManager.GetCameraNumber(extractor.Camera);
            // -1 means the camera manager does not know the extractor's camera, so nothing is
            // queued.
            if (cameraNumber == -1)
                return;

            try
            {
                var name = "Primary Image [" + StringUtils.ToString(cameraNumber) + "]";
                // The bitmap is handed to the queue, which disposes it later. A failure here is
                // logged and nothing is queued.
                var image = extractor.GetBitmap();

                RegisterImageToSend(name, image);
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }

        public void SendPropertyUpdated(IVisionTool visionTool, string propertyName, string propertyValue)
        {
            if (!CanSendData)
                return;

            // Builds "tool.property=value"; e.g. tool Find1, property Threshold and value 40 give
            // "Find1.Threshold=40".
            var name = visionTool.Name + "." + propertyName + "=" + propertyValue;
            RegisterPropertyToSend(name);
        }

        public void SendProjectLoaded(string projectName)
        {
            if (!CanSendData)
                return;

            RegisterProjectLoadToSend(projectName);
        }

        private void VisionDataServer_ClientCountChange(object sender, EventArgs e)
        {
            // A new thread starts on every change unless clients remain and the current thread is
            // alive. When the count has dropped to zero, the new thread's loop condition is false
            // and it exits at once.
            var isThreadRunning = this.backgroundThread?.IsAlive ?? false;
            if (this.visionDataServer.ClientCount > 0 && isThreadRunning)
                return;

            this.backgroundThread = new Thread(BackgroundMonitor);
            this.backgroundThread.Start();
        }

        private void BackgroundMonitor()
        {
            // Sending happens outside the lock. Each Get method drains its queue under the lock
            // and returns a copy, so producers are blocked only while the copy is made.
            while (this.visionDataServer.ClientCount > 0 )
            {
                foreach (var data in GetImagesToSend())
                {
                    SendImage(data.Key, data.Value);
                    // Disposed after each send attempt; SendImage catches its own failures, so
                    // this line is always reached.
                    data.Value.Dispose();
                }

                foreach (var data in GetResultsToSend())
                {
                    SendResult(data.Key, data.Value);
                }

                // All property updates since the last pass go out as one message, and project
                // loads likewise.
                var propertiesToSend = GetPropertiesToSend();
                if (propertiesToSend.Any())
                {
                    SendProperties(propertiesToSend);
                }

                var projectsLoadedToSend = GetProjectsLoadedToSend();
                if (projectsLoadedToSend.Any())
                {
                    SendProjectsLoaded(projectsLoadedToSend);
                }

                // Data queued just before the clients drop stays queued until the next connection
                // starts a thread, or until shutdown disposes it.
                Thread.Sleep(100);
            }
        }

        private void RegisterImageToSend(string dataName, Bitmap bitmap)
        {
            lock (this.lockObject)
            {
                // The unsent bitmap is disposed before it is replaced, so only the newest image
                // per key is kept.
                if (this.cameraImagesToSend.ContainsKey(dataName))
                {
                    this.cameraImagesToSend[dataName].Dispose();
                    this.cameraImagesToSend[dataName] = bitmap;
                }
                else
                {
                    this.cameraImagesToSend.Add(dataName, bitmap);
                }
            }
        }

        private void RegisterVisionToolResultToSend(string dataName, string result)
        {
            lock (this.lockObject)
            {
                if (this.toolResultsToSend.ContainsKey(dataName))
                {
                    this.toolResultsToSend[dataName] = result;
                }
                else
                {
                    this.toolResultsToSend.Add(dataName, result);
                }
            }
        }

        private void RegisterPropertyToSend(string propertyDetails)
        {
            lock (this.lockObject)
            {
                this.toolPropertiesToSend.Add(propertyDetails);
            }
        }

        private void RegisterProjectLoadToSend(string project)
        {
            lock (this.lockObject)
            {
                this.projectsLoadedToSend.Add(project);
            }
        }

        private Dictionary<string, Bitmap> GetImagesToSend()
        {
            // Copying and clearing happen under one lock, so no entry is both sent and left
            // queued.
            var results = new Dictionary<string, Bitmap>();
            lock (this.lockObject)
            {
                foreach (var data in this.cameraImagesToSend)
                {
                    results.Add(data.Key, data.Value);
                }
                this.cameraImagesToSend.Clear();
            }
            
            return results;
        }

        private Dictionary<string, string> GetResultsToSend()
        {
            var results = new Dictionary<string, string>();
            lock (this.lockObject)
            {
                foreach (var data in this.toolResultsToSend)
                {
                    results.Add(data.Key, data.Value);
                }
                this.toolResultsToSend.Clear();
            }

            return results;
        }

        private string[] GetPropertiesToSend()
        {
            string[] results;
            lock (this.lockObject)
            {
                results = this.toolPropertiesToSend.ToArray();
                this.toolPropertiesToSend.Clear();
            }

            return results;
        }

        private string[] GetProjectsLoadedToSend()
        {
            string[] results;
            lock (this.lockObject)
            {
                results = this.projectsLoadedToSend.ToArray();
                this.projectsLoadedToSend.Clear();
            }

            return results;
        }

        private void Log(Exception ex)
        {
            this.logSource.Log(ex, "");
        }

        private void SendImage(string name, Bitmap imageToSend)
        {
            try
            {
                byte[] data;
                // OpenCV encodes the JPEG: under Mono, System.Drawing's JPEG codec fails once
                // OpenCV's native library (with its own libjpeg) is loaded.
                using (MemoryStream ms = new MemoryStream())
                using (var mat = new Emgu.CV.Mat())
                using (var jpeg = new Emgu.CV.Util.VectorOfByte())
                {
                    // Imdecode needs encoded bytes, so the bitmap is first written as BMP. The
                    // Color mode yields a three-channel image, which is then encoded as JPEG.
                    imageToSend.Save(ms, global::System.Drawing.Imaging.ImageFormat.Bmp);
                    Emgu.CV.CvInvoke.Imdecode(ms.ToArray(), Emgu.CV.CvEnum.ImreadModes.Color, mat);
                    Emgu.CV.CvInvoke.Imencode(".jpg", mat, jpeg);
                    data = jpeg.ToArray();
                }

                // The data name is the queue key, e.g. "Primary Image [1]".
                var lba = new LargeByteArray(data);
                var visionData = new VisionData(name, lba);

                this.visionDataServer.SendData(visionData);
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }

        private void SendResult(string name, string result)
        {
            try
            {
                var lba = new LargeByteArray(Encoding.UTF8.GetBytes(result));
                var visionData = new VisionData(name, lba);

                this.visionDataServer.SendData(visionData);
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }

        private void SendProperties(string[] propertiesToSend)
        {
            try
            {
                // Entries are joined with Environment.NewLine into one UTF-8 message named
                // PropertyUpdate, so two updates become two lines.
                var propertyDetails = string.Join(Environment.NewLine, propertiesToSend);

                var lba = new LargeByteArray(Encoding.UTF8.GetBytes(propertyDetails));
                var visionData = new VisionData("PropertyUpdate", lba);

                this.visionDataServer.SendData(visionData);
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }

        private void SendProjectsLoaded(string[] projectsToSend)
        {
            try
            {
                // Same layout as SendProperties, sent under the name ProjectLoaded.
                var propertyDetails = string.Join(Environment.NewLine, projectsToSend);

                var lba = new LargeByteArray(Encoding.UTF8.GetBytes(propertyDetails));
                var visionData = new VisionData("ProjectLoaded", lba);

                this.visionDataServer.SendData(visionData);
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }

        /// <summary>
        /// Builds the text body of a result message: one "Key value" line per field. It starts with
        /// tool name, last execution time and result count, then adds one block per result.
        /// </summary>
        private string RecordVisionToolResults(IVisionTool visionTool)
        {
            var result = visionTool.Result;
            if (result == null)
            {
                // A missing result is replaced by a new ResultObject, so the header lines are
                // still produced.
                result = new Tools.Wrappers.ResultObject();
            }

            var stringBuilder = new StringBuilder();
            
            stringBuilder.AppendLineWithUniformEnding("ToolName " + visionTool.Name);
            stringBuilder.AppendLineWithUniformEnding(string.Format("ExecutionTime {0}", visionTool.LastExecutionTime));
            stringBuilder.AppendLineWithUniformEnding("ResultCount " + StringUtils.ToString(result.Results.Count));

            foreach (Tools.Wrappers.VisionResult visionResult in result.Results)
            {
                // A null sData counts as zero entries, and no sData lines follow.
                var sDataLength = visionResult.sData?.Length ?? 0;

                stringBuilder.AppendLineWithUniformEnding("ObjectID " + StringUtils.ToString(visionResult.ObjectID));
                // Sent one-based: an ObjectIndex of 0 goes out as 1.
                stringBuilder.AppendLineWithUniformEnding("ObjectIndex " + StringUtils.ToString(visionResult.ObjectIndex+1));
                stringBuilder.AppendLineWithUniformEnding("XPos " + StringUtils.ToString(visionResult.Xpos));
                stringBuilder.AppendLineWithUniformEnding("YPos " + StringUtils.ToString(visionResult.Ypos));
                stringBuilder.AppendLineWithUniformEnding("Theta " + StringUtils.ToString(visionResult.Theta));
                stringBuilder.AppendLineWithUniformEnding("RobXPos " + StringUtils.ToString(visionResult.RobXPos));
                stringBuilder.AppendLineWithUniformEnding("RobYPos " + StringUtils.ToString(visionResult.RobYPos));
                stringBuilder.AppendLineWithUniformEnding("RobRollPos " + StringUtils.ToString(visionResult.RobRollPos));
                stringBuilder.AppendLineWithUniformEnding("InspectStatus " + StringUtils.ToString(visionResult.InspectStatus));
                stringBuilder.AppendLineWithUniformEnding("InspectActual " + StringUtils.ToString(visionResult.InspectActual));
                stringBuilder.AppendLineWithUniformEnding("ObjectErrorCodeString " + visionResult.ObjectErrorCodeString);
                stringBuilder.AppendLineWithUniformEnding("sDataCount " + StringUtils.ToString(sDataLength));

                for (int i = 0; i < sDataLength; i++)
                {
                    // Each entry is written as "sData_i value"; e.g. a first entry of 12 gives
                    // "sData_0 12".
                    stringBuilder.AppendLineWithUniformEnding("sData_" + StringUtils.ToString(i) + " " + StringUtils.ToString(visionResult.sData[i]));
                }
            }

            return stringBuilder.ToString();
        }
    }
}

/*
 * Exposes camera acquisition auto-tuning as named system commands that are read or written through
 * the query base class. A GET of aqu_settings_auto_set starts ProcessAutoSet on a background
 * executor. That job creates temporary fiducial, sharpness and acquire tools, then steps exposure,
 * gain and contrast one value at a time, re-acquiring and re-measuring the fiducials after each
 * step. LocateFiducials stores the measured averages in fields that both the tuning phases and the
 * GET commands read, and the status command reports the last result once the executor is idle. A
 * SET of aqu_settings_auto_set_cancel raises a flag that CheckForCancel turns into an exception
 * inside the running job, and aqu_settings_apply copies a camera's live values into a named
 * acquire tool.
 */
using Ralvenia.Common.Communication.Protocols;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Util;
using ObmeRel.Tools.Wrappers;
using ObmeRel.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using ErrorCodes = Ralvenia.Common.Communication.Protocols.PVComm.ErrorCodes;

namespace ObmeRel.System.Commands.System
{
    internal class AcquisitionSettingsCommand : PropertyQueryCommandBase
    {
        /// <summary>
        /// Called by UpdateParameter with the tool, the lower-cased property name and the new text
        /// whenever aqu_settings_apply changes a value.
        /// </summary>
        private readonly Action<IVisionTool, string, string> propertyUpdatedHelper;
        /// <summary>
        /// Runs the auto-set job. Its IsRunning flag makes a second start request fail and makes
        /// the status command report "1" while a job is active.
        /// </summary>
        private readonly BackgroundExecutor backgroundExecutor;
        /// <summary>
        /// Result of the last finished auto-set job. It is written from the background job and
        /// returned as an integer by the status command once the executor is idle.
        /// </summary>
        private ErrorCodes autoSetStatus;
        /// <summary>
        /// Set by the cancel command and reset only at the start of ProcessAutoSet. CheckForCancel
        /// turns it into an exception inside the job.
        /// </summary>
        private bool cancelAutoSet;

        /// <summary>
        /// Target for the white-minus-black intensity difference in the gain phase: OptimizeGain
        /// keeps raising gain while the difference is below it. SET aqu_settings_gain_level changes
        /// it.
        /// </summary>
        private int gainIntensityMinimumThreshold = 100;
        /// <summary>
        /// Same kind of target for the contrast phase, which runs after gain tuning has finished.
        /// </summary>
        private int contrastIntensityMinimumThreshold = 120;
        /// <summary>
        /// Averages from the last successful LocateFiducials. A failed locate leaves the previous
        /// values in place, and the four average GET commands return them as they stand.
        /// </summary>
        private double averageWhiteLevel;
        private double averageBlackLevel;
        private double averageIntensityDifference;
        private double averageSharpnessLevel;

        public AcquisitionSettingsCommand(ILogService logService, VisionSystem visionSystem, Action<IVisionTool, string, string> propertyUpdatedHelper) : base(logService, visionSystem)
        {
            this.propertyUpdatedHelper = propertyUpdatedHelper;

            CommandNames = new[]{
                "aqu_settings_auto_set",
                "aqu_settings_auto_set_cancel",
                "aqu_settings_auto_set_status",
                "aqu_settings_apply",
                "aqu_settings_gain_level",
                "aqu_settings_contrast_level",
                "aqu_settings_average_white_level",
                "aqu_settings_average_black_level",
                "aqu_settings_average_intensity_level",
                "aqu_settings_average_sharpness_level"
            };

            backgroundExecutor = new BackgroundExecutor(logService);
        }

        public override string GetHelpDescription(string property)
        {
            // Names not handled below keep the base class's description.
            string ret = base.GetHelpDescription(property);

            switch (property)
            {
                case "aqu_settings_auto_set":
                    ret = "Run the acquisition settings auto-calculation algorithm : system.aqu_settings_run {camera-number}";
                    break;
                case "aqu_settings_auto_set_cancel":
                    ret = "Cancel an ongoing auto-calculation algorithm : system.aqu_settings_auto_set_cancel";
                    break;
                case "aqu_settings_auto_set_status":
                    ret = "Returns the status of the settings auto-calculation algorithm: system.aqu_settings_status";
                    break;
                case "aqu_settings_apply":
                    ret = "Apply the current camera parameters to the specified camera: system.aqu_settings_apply {acquisition-tool}";
                    break;
                case "aqu_settings_gain_level":
                    ret = "Gets or Sets the gain intensity threshold: system.aqu_settings_gain_level {threshold}";
                    break;
                case "aqu_settings_contrast_level":
                    ret = "Gets or Sets the contrast intensity threshold: system.aqu_settings_contrast_level {threshold}";
                    break;
                case "aqu_settings_average_white_level":
                    ret = "Get the average white intensity of the fiducials: system.aqu_settings_average_white_level";
                    break;
                case "aqu_settings_average_black_level":
                    ret = "Get the average black intensity of the fiducials: system.aqu_settings_average_black_level";
                    break;
                case "aqu_settings_average_intensity_level":
                    ret = "Get the average intensity difference between white and black parts of the detected fiducials: system.aqu_settings_average_intensity_level";
                    break;
                case "aqu_settings_average_sharpness_level":
                    ret = "Get the average sharpness level of the fiducials: system.aqu_settings_average_sharpness_level";
                    break;
            }

            return ret;
        }


        protected override ErrorCodes OnProcessGet(string property, ref string value)
        {
            // Any property not matched below, the set-only names included, is answered with
            // ArgumentError.
            ErrorCodes ret = ErrorCodes.ArgumentError;

            switch(property)
            {
                case "aqu_settings_auto_set":
                    {
                        // Only one job may run. A second start request leaves ret as ArgumentError
                        // and also puts that code's number in value.
                        if (backgroundExecutor.IsRunning)
                        {
                            value = StringUtils.ToString((int)ErrorCodes.ArgumentError);
                        }
                        else
                        {
                            // A ref parameter cannot be captured by a lambda, so the camera number
                            // text is copied to a local first.
                            string cameraNumberText = value;

                            Action actionHandler = () =>
                            {
                                autoSetStatus = ProcessAutoSet(cameraNumberText);
                            };

                            backgroundExecutor.BeginInvoke(actionHandler);

                            // The reply "1" only means the job was started; its result is read
                            // later through aqu_settings_auto_set_status.
                            value = "1";
                            ret = ErrorCodes.NoError;
                        }
                    }
                    break;

                case "aqu_settings_auto_set_status":
                    // While the job runs the status is "1"; afterwards it is the numeric code
                    // ProcessAutoSet returned.
                    value = backgroundExecutor.IsRunning ? "1" : StringUtils.ToString((int)autoSetStatus);
                    ret = ErrorCodes.NoError;
                    break;

                case "aqu_settings_gain_level":
                    value = StringUtils.ToString(this.gainIntensityMinimumThreshold);
                    ret = ErrorCodes.NoError;
                    break;

                case "aqu_settings_contrast_level":
                    value = StringUtils.ToString(this.contrastIntensityMinimumThreshold);
                    ret = ErrorCodes.NoError;
                    break;

                case "aqu_settings_average_white_level":
                    value = StringUtils.ToString(averageWhiteLevel);
                    ret = ErrorCodes.NoError;
                    break;

                case "aqu_settings_average_black_level":
                    value = StringUtils.ToString(averageBlackLevel);
                    ret = ErrorCodes.NoError;
                    break;

                case "aqu_settings_average_intensity_level":
                    value = StringUtils.ToString(averageIntensityDifference);
                    ret = ErrorCodes.NoError;
                    break;

                case "aqu_settings_average_sharpness_level":
                    value = StringUtils.ToString(averageSharpnessLevel);
                    ret = ErrorCodes.NoError;
                    break;
            }

            return ret;
        }

        protected override ErrorCodes OnProcessSet(string property, ref string value)
        {
            ErrorCodes ret = ErrorCodes.ArgumentError;

            switch(property)
            {
                case "aqu_settings_auto_set_cancel":
                    ret = ErrorCodes.NoError;
                    // Only raises the flag; the running job stops at its next CheckForCancel, and
                    // the status turns from "1" to the job's code once it has unwound. The reply
                    // is NoError even when no job is running.
                    cancelAutoSet = true;
                    break;

                case "aqu_settings_apply":
                    ret = ProcessSettingsApply(value);
                    break;

                case "aqu_settings_gain_level":
                    // ParseParameter converts value to an int and hands it to the setter; the new
                    // threshold is used by the next auto-set run.
                    ret = this.ParseParameter<int>(iValue => this.gainIntensityMinimumThreshold = iValue, ref value);
                    break;

                case "aqu_settings_contrast_level":
                    ret = this.ParseParameter<int>(iValue => this.contrastIntensityMinimumThreshold = iValue, ref value);
                    break;
            }

            return ret;
        }

        private ErrorCodes ProcessAutoSet(string value)
        {
            // Clears any cancel request left from earlier, so a cancel sent while no job was
            // running does not stop this one.
            cancelAutoSet = false;
            // GetCamera decodes the camera number from the text; on failure the job ends before
            // any tool is created.
            ErrorCodes errorCode = GetCamera(ref value, out var camera);
            if (errorCode != ErrorCodes.NoError)
            {
                return errorCode;
            }

            // From here, a failure before a phase sets its own code reports ArgumentError.
            errorCode = ErrorCodes.ArgumentError;

            FiducialLocator fiducialLocator = null;
            Acquire acquireTool = null;
            SharpnessDetector sharpnessDetector = null;

            try
            {
                // The three tools exist only for this job and are disposed in the finally block.
                // CalculateIntensity makes the locator report the white and black averages that
                // LocateFiducials reads.
                fiducialLocator = this.VisionSystem.AddVisionTool<FiducialLocator>(camera, false);
                fiducialLocator.CalculateIntensity = true;

                sharpnessDetector = this.VisionSystem.AddVisionTool<SharpnessDetector>(camera, false);

                acquireTool = this.VisionSystem.AddVisionTool<Acquire>(camera, false);

                // Resets the tool to fixed starting values, exposure 0 included, so the exposure
                // search starts from the bottom.
                InitializeAcquisitonSettings(camera, acquireTool);

                // Phase 1 - fiducials must be detected before we do anything
                errorCode = FindExposure(camera, acquireTool, fiducialLocator, sharpnessDetector);

                // Each phase starts from the averages the previous one left, and runs only if
                // every earlier phase returned NoError.
                if(errorCode == ErrorCodes.NoError) 
                {
                    // Phase 2 - adjust the gain until the max intensity is 100
                    errorCode = OptimizeGain(camera, acquireTool, fiducialLocator, sharpnessDetector);
                }

                // Phase 3 - adjust the contrast until the contrast is around 120
                if(errorCode == ErrorCodes.NoError)
                {
                    errorCode = OptimizeContrast(camera, acquireTool, fiducialLocator, sharpnessDetector);
                }

                // Do a final recalc of the fiducils
                if (errorCode == ErrorCodes.NoError)
                {
                    // Re-measures at the final settings so the average fields read by the GET
                    // commands describe the camera as it was left.
                    LocateFiducials(fiducialLocator, sharpnessDetector);
                }
            }
            catch(Exception e)
            {
                // Any exception, including the InvalidOperationException raised by CheckForCancel
                // on cancel, leaves the result as ArgumentError. At this point errorCode is either
                // still ArgumentError or the NoError of a completed phase, which is replaced.
                Log(e);
                if (errorCode == ErrorCodes.NoError)
                {
                    errorCode = ErrorCodes.ArgumentError;
                }
            }
            finally
            {
                Action cleanupHandler = () =>
                {
                    acquireTool?.Dispose();
                    fiducialLocator?.Dispose();
                    sharpnessDetector?.Dispose();
                };

                // Disposal is handed to the execution manager through Invoke rather than done on
                // the background thread. The null checks cover a failure before all three tools
                // were created.
                VisionSystem.ExecutionManager.Invoke(cleanupHandler);
            }

            return errorCode;
        }

        private void InitializeAcquisitonSettings(Camera.CameraDevice camera, Acquire acquireTool)
        {
            // Set the default settings and take the first picture
            acquireTool.Brightness = StringUtils.ToString(8);
            // Brightness 8, exposure 0, gamma 5, gain 1 and contrast 6 form the fixed starting
            // point. They are written as strings and take effect through the PerformAcquisition
            // call below.
            acquireTool.Exposure = StringUtils.ToString(0);
            acquireTool.Gamma = StringUtils.ToString(5);
            acquireTool.Gain = StringUtils.ToString(1);
            acquireTool.Contrast = StringUtils.ToString(6);

            PerformAcquisition(camera, acquireTool);
        }

        /// <summary>
        /// Works in two passes over exposure. The first raises exposure one step at a time until
        /// the fiducials are found or the maximum is reached. The second keeps stepping upward
        /// while they stay found, recording the average sharpness at each step, and then settles on
        /// the sharpest exposure seen.
        /// </summary>
        private ErrorCodes FindExposure(Camera.CameraDevice camera, Acquire acquireTool, FiducialLocator fiducialLocator, SharpnessDetector sharpnessDetector)
        {
            bool fiducialsFound = false;

            // Increment the exposure time until we find the fiducials
            while(!fiducialsFound)
            {
                fiducialsFound = LocateFiducials(fiducialLocator, sharpnessDetector);

                if(!fiducialsFound) 
                {
                    // Reaching the maximum without a detection ends the search with fiducialsFound
                    // false, which becomes FiducialsNotFound.
                    if(camera.Exposure.Value == camera.Exposure.Maximum)
                    {
                        break;
                    }

                    // The next step is computed from the camera's reported exposure, so the loop
                    // only advances as the camera picks up the value written through the tool.
                    acquireTool.Exposure = StringUtils.ToString(camera.Exposure.Value + 1);
                    PerformAcquisition(camera, acquireTool);
                }

                CheckForCancel();
            }

            if(fiducialsFound)
            {
                // The first exposure that found fiducials; sharpnessResults[i] then belongs to
                // exposure startingExposure + i.
                int startingExposure = camera.Exposure.Value;

                List<double> sharpnessResults = new List<double>();
                sharpnessResults.Add(averageSharpnessLevel);

                // At this point we have an exposure that locates the fiducials.  But we 
                // need to test the next several exposures to go after the sharpest image.

                while (camera.Exposure.Value < camera.Exposure.Maximum)
                {
                    acquireTool.Exposure = StringUtils.ToString(camera.Exposure.Value + 1);
                    PerformAcquisition(camera, acquireTool);

                    bool nextExposureFound = LocateFiducials(fiducialLocator, sharpnessDetector);

                    // Losing the fiducials ends the scan. The exposure is stepped back and
                    // re-measured so the averages match a working image, though the choice below
                    // may still pick an earlier step.
                    if (!nextExposureFound) 
                    {
                        // Well, this exposure doesn't work so back down the exposure and 
                        // relocate the fiducials since the last acquire was a failure.

                        acquireTool.Exposure = StringUtils.ToString(camera.Exposure.Value - 1);
                        PerformAcquisition(camera, acquireTool);

                        LocateFiducials(fiducialLocator, sharpnessDetector);

                        fiducialsFound = true;
                        // We found exparure so break the loop.
                        break;
                    }

                    // Save away the average sharpness level for use later
                    sharpnessResults.Add(averageSharpnessLevel);

                    CheckForCancel();
                }

                // Now, figure out which entry has the maximum sharpness and bail
                // with an exposure at that setting.
                double maxSharpness = sharpnessResults.Max();
                // Example: starting at 3 with sharpness 10, 14 and 12 for exposures 3, 4 and 5
                // gives index 1 and exposure 4. IndexOf returns the first maximum, so a tie picks
                // the lower exposure.
                int index = sharpnessResults.IndexOf(maxSharpness);
                
                if(index >= 0)
                {
                    int exposure = startingExposure + index;
                    acquireTool.Exposure = StringUtils.ToString(exposure);
                    PerformAcquisition(camera, acquireTool);

                    // Recalc the fiducials just to update the sharp and intensity levels
                    LocateFiducials(fiducialLocator, sharpnessDetector);
                }
            }

            if(!fiducialsFound)
            {
                return ErrorCodes.FiducialsNotFound;
            }

            return ErrorCodes.NoError;
        }

        /// <summary>
        /// Raises gain one step at a time while the intensity difference is below
        /// gainIntensityMinimumThreshold. It stops at the maximum gain, or as soon as a step loses
        /// the fiducials or lowers the difference; in that case gain goes back one step. Example
        /// with threshold 100: difference 80 at gain 1, 95 at gain 2 and 90 at gain 3, so gain
        /// returns to 2 and the loop ends.
        /// </summary>
        private ErrorCodes OptimizeGain(Camera.CameraDevice camera, Acquire acquireTool, FiducialLocator fiducialLocator, SharpnessDetector sharpnessDetector)
        {
            bool fiducialsFound = true;
            // Starts from the difference measured at the end of the exposure phase.
            double intensity = this.averageIntensityDifference;
            while(intensity < this.gainIntensityMinimumThreshold)
            {
                CheckForCancel();

                if(camera.Gain.Value == camera.Gain.Maximum)
                {
                    break;
                }

                acquireTool.Gain = StringUtils.ToString(camera.Gain.Value + 1);
                PerformAcquisition(camera, acquireTool);

                fiducialsFound = LocateFiducials(fiducialLocator, sharpnessDetector);

                double newIntensity = averageIntensityDifference;

                if (!fiducialsFound || newIntensity < intensity)
                {
                    // After this step back the averages are not recomputed, so they still hold the
                    // rejected step's values until the next LocateFiducials.
                    acquireTool.Gain = StringUtils.ToString(camera.Gain.Value - 1);
                    PerformAcquisition(camera, acquireTool);
                    fiducialsFound = true;
                    break;
                }

                intensity = newIntensity;
            }

            if(!fiducialsFound)
            {
                return ErrorCodes.FiducialsNotFound;
            }

            return ErrorCodes.NoError;
        }

        /// <summary>
        /// Same stepping rule as OptimizeGain, applied to contrast against
        /// contrastIntensityMinimumThreshold. It starts from whatever difference the gain phase
        /// left in averageIntensityDifference.
        /// </summary>
        private ErrorCodes OptimizeContrast(Camera.CameraDevice camera, Acquire acquireTool, FiducialLocator fiducialLocator, SharpnessDetector sharpnessDetector)
        {
            bool fiducialsFound = true;
            double intensity = averageIntensityDifference;
            while(intensity < this.contrastIntensityMinimumThreshold)
            {
                CheckForCancel();

                if(camera.Contrast.Value == camera.Contrast.Maximum)
                {
                    break;
                }

                acquireTool.Contrast = StringUtils.ToString(camera.Contrast.Value + 1);
                PerformAcquisition(camera, acquireTool);

                fiducialsFound = LocateFiducials(fiducialLocator, sharpnessDetector);

                double newIntensity = averageIntensityDifference;

                if (!fiducialsFound || newIntensity < intensity)
                {
                    acquireTool.Contrast = StringUtils.ToString(camera.Contrast.Value - 1);
                    PerformAcquisition(camera, acquireTool);
                    fiducialsFound = true;
                    break;
                }

                intensity = newIntensity;
            }

            if(!fiducialsFound)
            {
                return ErrorCodes.FiducialsNotFound;
            }

            return ErrorCodes.NoError;
        }

        /// <summary>
        /// Runs the locator once per FiducialDictionaryConfiguration value and pools all
        /// detections, so a fiducial from any dictionary counts. For each detection it adds the
        /// white and black averages, plus the sharpness results of a detector placed over that
        /// fiducial. It returns false, leaving the stored averages untouched, when no fiducial or
        /// no sharpness result was found.
        /// </summary>
        private bool LocateFiducials(FiducialLocator fiducialLocator, SharpnessDetector sharpnessDetector)
        {
            double blackSum = 0.0;
            double whiteSum = 0.0;
            int fiducialCount = 0;

            double sharpnessSum = 0.0;
            int sharpnessCount = 0;

            foreach (object value in Enum.GetValues(typeof(FiducialDictionaryConfiguration)))
            {
                CheckForCancel();

                FiducialDictionaryConfiguration fiducialDictionaryConfiguration = (FiducialDictionaryConfiguration)value;

                fiducialLocator.DictionaryConfiguration = fiducialDictionaryConfiguration;

                this.VisionSystem.ExecutionManager.Execute(fiducialLocator);

                int resultCount = fiducialLocator.Result.Results.Count;
                if (resultCount > 0)
                {
                    fiducialCount += resultCount;

                    for (int resultIndex = 0; resultIndex < resultCount; resultIndex++)
                    {
                        // ResultSelect runs from 1 to resultCount as resultIndex runs from 0.
                        fiducialLocator.Result.ResultSelect = resultIndex + 1;

                        whiteSum += fiducialLocator.Result.ResultsData[(int)FiducialLocatorResult.AverageWhite];
                        blackSum += fiducialLocator.Result.ResultsData[(int)FiducialLocatorResult.AverageBlack];

                        // We need to create a sharpness detection area that encompasses
                        // the fiducial so the detector will work properly.  We will take the dimensions
                        // found by the fiducial locator and then stretch them a little.
                        SetSharpnessToolProperties(sharpnessDetector, fiducialLocator.Result);
                        this.VisionSystem.ExecutionManager.Execute(sharpnessDetector);

                        int sharpnessResultCount = sharpnessDetector.Result.Results.Count;
                        sharpnessCount += sharpnessResultCount;
                        for(int sharpnessIndex = 0; sharpnessIndex < sharpnessResultCount; sharpnessIndex++)
                        {
                            sharpnessDetector.Result.ResultSelect = sharpnessIndex + 1;
                            sharpnessSum += sharpnessDetector.Result.ResultsData[(int)SharpnessDetectorResult.Sharpness];
                        }
                    }
                }
            }

            if(fiducialCount == 0 || sharpnessCount == 0)
            {
                return false;
            }

            // Example: two fiducials with white 200 and 180 and black 40 and 60 give white 190,
            // black 50 and a difference of 140. Sharpness is averaged over detector results, whose
            // count can differ from the fiducial count.
            this.averageBlackLevel = blackSum / fiducialCount;
            this.averageWhiteLevel = whiteSum / fiducialCount;
            this.averageIntensityDifference = this.averageWhiteLevel - this.averageBlackLevel;
            this.averageSharpnessLevel = sharpnessSum / sharpnessCount;

            return true;
        }

        private void SetSharpnessToolProperties(SharpnessDetector sharpnessDetector, ResultObject result)
        {
            // The area is placed at the locator's result position and sized from the fiducial's
            // bounding rectangle.
            sharpnessDetector.XPos = result.ResultXPos;
            sharpnessDetector.YPos = result.ResultYPos;

            // This numbers are from the fiducial locator result 
            float rightX = result.ResultsData[(int)FiducialLocatorResult.RectRightX];
            float bottomY = result.ResultsData[(int)FiducialLocatorResult.RectBottomY];
            float leftX = result.ResultsData[(int)FiducialLocatorResult.RectLeftX];
            float topY = result.ResultsData[(int)FiducialLocatorResult.RectTopY];

            // Double the current width and height and add a small margin
            sharpnessDetector.Width = 2 * Math.Abs((rightX - leftX)) + 10;
            // Example: left 100 and right 130 give a width of 2 * 30 + 10 = 70.
            sharpnessDetector.Height = 2 * Math.Abs((bottomY - topY)) + 10;
        }

        /// <summary>
        /// Every call takes at least one second because of the sleep, so each exposure, gain or
        /// contrast step in the tuning loops takes at least that long too.
        /// </summary>
        private void PerformAcquisition(Camera.CameraDevice camera, Acquire acquireTool)
        {
            // The purpose of this call would be to flush any previously buffered images.  However
            // with the addition of the buffering if ExecuteWaitForAcquire is not used the first call 
            // will actually come back without an image.
            VisionSystem.ExecutionManager.Execute(acquireTool);

            // Need to wait until the camera applies the new brightness/gain values.
            global::System.Threading.Thread.Sleep(1000);

            VisionSystem.ExecutionManager.Execute(acquireTool);
            // Checking after each acquisition lets a cancel stop the job within about one
            // acquisition.
            CheckForCancel();
        }

        /// <summary>
        /// Copies the current brightness, exposure, gain, gamma and contrast of the tool's camera
        /// into the named acquire tool, reporting each changed property.
        /// </summary>
        private ErrorCodes ProcessSettingsApply(string value)
        {
            ErrorCodes errorCode = DecodeCommandText<string>(ref value, out string acquisitionToolName);
            if(errorCode != ErrorCodes.NoError)
            {
                return errorCode;
            }

            // Tool names are compared case-insensitively, and the first match wins.
            Acquire acquisitionTool = VisionSystem.VisionTools.OfType<Acquire>().FirstOrDefault(t => string.Compare(t.Name, acquisitionToolName, true) == 0);
            if(acquisitionTool == null) 
            {
                return ErrorCodes.ToolNotFoundError;
            }

            // The camera used is the one the named tool is assigned to.
            Camera.CameraDevice camera = this.VisionSystem.CameraManager.GetCamera(acquisitionTool.CameraNumber);
            if(camera == null)
            {
                return ErrorCodes.CameraNotAssigned;
            }

            UpdateParameter(acquisitionTool, nameof(acquisitionTool.Brightness), acquisitionTool.Brightness, camera.Brightness.Value, v => acquisitionTool.Brightness = v);
            UpdateParameter(acquisitionTool, nameof(acquisitionTool.Exposure), acquisitionTool.Exposure, camera.Exposure.Value, v => acquisitionTool.Exposure = v);
            UpdateParameter(acquisitionTool, nameof(acquisitionTool.Gain), acquisitionTool.Gain, camera.Gain.Value, v => acquisitionTool.Gain = v);
            UpdateParameter(acquisitionTool, nameof(acquisitionTool.Gamma), acquisitionTool.Gamma, camera.Gamma.Value, v => acquisitionTool.Gamma = v);
            UpdateParameter(acquisitionTool, nameof(acquisitionTool.Contrast), acquisitionTool.Contrast, camera.Contrast.Value, v => acquisitionTool.Contrast = v);

            // errorCode is still the NoError from decoding at this point.
            return errorCode;
        }

        /// <summary>
        /// Compares the string forms and does nothing when they match, so only real changes reach
        /// propertyUpdatedHelper. Example: tool Gain "3" with camera gain 4 sets the tool to "4"
        /// and reports (tool, "gain", "4"), while camera gain 3 changes nothing.
        /// </summary>
        private void UpdateParameter(Acquire acquisitionTool, string propertyName, string currentValue, int newValue, Action<string> setter)
        {
            string newValueAsString = StringUtils.ToString(newValue);
            if(currentValue == newValueAsString)
            {
                return;
            }

            setter(newValueAsString);

            propertyUpdatedHelper(acquisitionTool, propertyName.ToLower(), newValueAsString);
        }

        /// <summary>
        /// The InvalidOperationException unwinds through the phase methods to the catch in
        /// ProcessAutoSet.
        /// </summary>
        private void CheckForCancel()
        {
            if(cancelAutoSet)
            {
                throw new InvalidOperationException();
            }
        }
    }
}

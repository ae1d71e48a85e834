/*
 * Ties together settings, cameras, licensing, project storage, remote commands and result
 * notifications under one root directory. Most public operations first check the license and
 * camera validity, then queue their work on the execution manager with an int.MaxValue argument.
 * The constructor connects the execution manager and command helper callbacks to the notify
 * helper. Initialize must be called afterwards to start the cameras, load calibrations, load the
 * default project and open communications. The tool and process lists are guarded by one lock
 * object and handed out only as array copies.
 */
using Emgu.CV;
using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Communication.Protocols.PVRemote.Client;
using Ralvenia.Common.Core.License;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Settings;
using Ralvenia.Common.Core.Util;
using ObmeRel.Camera;
using ObmeRel.Camera.Extraction;
using ObmeRel.Processes;
using ObmeRel.System.Commands.Calibration;
using ObmeRel.Tools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

#nullable disable
namespace ObmeRel.System
{
  public class VisionSystem : IDisposable
  {
    public const int ProtocolVersion = 4;
    private readonly ILogService logService;
    private readonly ILogSource logSource;
    private readonly ISettingsService settingsService;
    private readonly CameraManager cameraManager;
    private readonly ProjectHelper projectHelper;
    private readonly CommandHelper commandHelper;
    private readonly VisionNotifyHelper visionNotifyHelper;
    /// <summary>
    /// Guards visionTools and processes. The VisionTools and Processes getters return copies taken
    /// under this lock, so callers can iterate them without holding it.
    /// </summary>
    private readonly object lockObject;

    public int Instance { get; }

    public string RootDirectory { get; }

    public string ProjectDirectory { get; }

    public string TemporaryDirectory { get; }

    public string CacheDirectory { get; }

    public string CalibrationsDirectory { get; }

    /// <summary>
    /// A new array is built on each read from the keys of the dictionary returned by the project
    /// helper.
    /// </summary>
    public string[] AvailableProjects => this.projectHelper.GetAvailableProjects().Keys.ToArray();

    public string ActiveProject { get; private set; }

    public bool IsProjectLoaded => !string.IsNullOrEmpty(this.ActiveProject);

    /// <summary>
    /// False whenever no project is loaded, without asking the project helper.
    /// </summary>
    public bool IsProjectModified
    {
      get => this.IsProjectLoaded && this.projectHelper.IsProjectModified();
    }

    public CameraManager CameraManager => this.cameraManager;

    private readonly List<IVisionTool> visionTools = new List<IVisionTool>();
    private readonly List<VisionProcess> processes = new List<VisionProcess>();

    /// <summary>
    /// Changes to the returned array do not affect the system's list; use the Add and Remove
    /// methods instead.
    /// </summary>
    public IVisionTool[] VisionTools
    {
      get
      {
        lock (this.lockObject)
          return this.visionTools.ToArray();
      }
    }

    public VisionProcess[] Processes
    {
      get
      {
        lock (this.lockObject)
          return this.processes.ToArray();
      }
    }

    public VisionLicenseManager LicenseManager { get; private set; }

    public VisionExecutionManager ExecutionManager { get; private set; }

    public VisionSystem(
      ILogService logService,
      ILicenseService licenseService,
      string rootDirectory,
      int instance = 0)
    {
      this.Instance = instance;
      this.logService = logService;
            this.logSource = logService.GetLogSource(nameof (VisionSystem));
      // Settings persist to settings.txt in the root directory and are shared with the command
      // helper.
      this.settingsService = (ISettingsService) new SettingsService((ISettingsPersister) new SettingsFilePersister(Path.Combine(rootDirectory, "settings.txt")));
            this.cameraManager = new CameraManager(logService, rootDirectory);
      this.LicenseManager = new VisionLicenseManager(licenseService);
            this.projectHelper = new ProjectHelper(logService, this);
            this.commandHelper = new CommandHelper(logService, this.settingsService, this, this.Instance);
      this.ExecutionManager = new VisionExecutionManager(this);
      this.visionNotifyHelper = new VisionNotifyHelper(logService, this, this.Instance);
      // These callbacks forward tool results, camera images and property changes to the notify
      // helper, which sends them out.
      this.ExecutionManager.VisionToolExecuted = new Action<IVisionTool>(this.visionNotifyHelper.SendVisionResults);
      this.ExecutionManager.CameraImageUpdated = new Action<IImageExtractor>(this.visionNotifyHelper.SendCameraImage);
      this.commandHelper.PropertyUpdated = new Action<IVisionTool, string, string>(this.visionNotifyHelper.SendPropertyUpdated);
      this.RootDirectory = rootDirectory;
      this.ProjectDirectory = Path.Combine(rootDirectory, "Project Data");
      this.TemporaryDirectory = Path.Combine(rootDirectory, "Temp");
      this.CacheDirectory = Path.Combine(rootDirectory, "Cache");
      this.CalibrationsDirectory = Path.Combine(rootDirectory, "Calibrations");
      this.lockObject = new object();
      this.ActiveProject = string.Empty;
      // Runs after the directory paths above have been assigned.
      this.projectHelper.InitializeFileSystem();
    }

    public void Initialize()
    {
      // The whole start-up runs as one action on the execution manager. The finally block still
      // loads the default project and opens communications if camera initialization or calibration
      // loading throws.
      Action action = () =>
      {
        ObmeRel.VisionEnviron.minitialize();
        try
        {
          this.cameraManager.Initialize();
          this.LoadCameraCalibrations();
        }
        finally
        {
          // Returns early if the cameras are not valid, so after a camera failure no project is
          // loaded but communications still start.
          this.InitializeDefaultProject();
          this.commandHelper.InitializeCommunications();
        }
      };
      this.ExecutionManager.Invoke(action, int.MaxValue);
    }

    /// <summary>
    /// The flag is ignored; only the camera manager is disposed, and it is called through the
    /// execution manager.
    /// </summary>
    protected void Dispose(bool disposing) => this.cameraManager.Dispose();

    /// <summary>
    /// Outgoing notifications stop first, then tools are disposed and cameras released on the
    /// execution manager. Both Invoke calls come before Stop, and the command side shuts down last.
    /// </summary>
    public void Dispose()
    {
      this.visionNotifyHelper.ShutdownCommunications();
      this.Clear();
      this.ExecutionManager.Invoke(() => this.Dispose(true), int.MaxValue);
      this.ExecutionManager.Stop();
      this.commandHelper.ShutdownCommunications();
      GC.SuppressFinalize((object) this);
    }

    public string GetProjectDirectory(string projectName = null)
    {
      // With no project loaded, the base ProjectDirectory is returned whatever the argument. With
      // a project loaded, the named project's directory is returned, or the active project's
      // directory when projectName is null.
      return !this.IsProjectLoaded ? this.ProjectDirectory : (projectName != null ? this.projectHelper.GetProjectDirectory(projectName) : this.projectHelper.GetProjectDirectory(this.ActiveProject));
    }

    public void LoadProject(string projectName)
    {
      this.CheckConfiguration();
      // ActiveProject is set before loading starts. If the load throws, ClearInternal disposes all
      // tools, empties both lists, resets the name, and announces an empty project before the
      // exception is rethrown.
      this.ActiveProject = projectName;
      this.ExecutionManager.Invoke(() =>
      {
        try
        {
          this.projectHelper.LoadProject(projectName);
          this.visionNotifyHelper.SendProjectLoaded(projectName);
        }
        catch
        {
          this.ClearInternal();
          throw;
        }
      }, int.MaxValue);
    }

    public void SaveProject()
    {
      this.CheckConfiguration();
      this.ExecutionManager.Invoke(() => this.projectHelper.SaveActiveProject(), int.MaxValue);
    }

    public void ImportProject(string projectDirectory)
    {
      this.CheckConfiguration();
      this.ExecutionManager.Invoke(() => this.projectHelper.ImportProject(projectDirectory), int.MaxValue);
    }

    public void ExportProject(string destinationDirectory)
    {
      this.CheckConfiguration();
      this.ExecutionManager.Invoke(() => this.projectHelper.ExportActiveProject(destinationDirectory), int.MaxValue);
    }

    public void SaveProjectAs(string newProjectName)
    {
      this.CheckConfiguration();
      // The new name is assigned before saving; if the save throws, ActiveProject keeps the new
      // name.
      this.ActiveProject = newProjectName;
      this.ExecutionManager.Invoke(() =>
      {
        this.projectHelper.SaveActiveProjectAs(newProjectName);
        this.visionNotifyHelper.SendProjectLoaded(newProjectName);
      }, int.MaxValue);
    }

    public void DeleteProject(string projectName)
    {
      this.CheckConfiguration();
      this.ExecutionManager.Invoke(() => this.projectHelper.DeleteProject(projectName), int.MaxValue);
    }

    public void Clear()
    {
      // ClearInternal takes the same lock again, which is allowed because C# locks are reentrant.
      // ActiveProject is reset after Invoke returns.
      this.ExecutionManager.Invoke(() =>
      {
        lock (this.lockObject)
          this.ClearInternal();
      }, int.MaxValue);
      this.ActiveProject = string.Empty;
    }

    /// <summary>
    /// Creates a tool of type T bound to the camera's number and gives it a generated unique name.
    /// When addToProjectListing is false, the tool is fully initialized and returned but is not
    /// added to VisionTools.
    /// </summary>
    public T AddVisionTool<T>(CameraDevice camera, bool addToProjectListing = true) where T : IVisionTool
    {
      this.CheckConfiguration();
      T visionTool = default (T);
      this.ExecutionManager.Invoke(() =>
      {
        int cameraNumber = this.cameraManager.GetCameraNumber(camera);
                visionTool = Activator.CreateInstance<T>();
                visionTool.InitializeHandles(this, this.logService, cameraNumber);
                visionTool.InitToolProperties();
                visionTool.Name = this.GenerateUniqueToolName<T>();
        if (!addToProjectListing)
          return;
        lock (this.lockObject)
                    this.visionTools.Add((IVisionTool) visionTool);
      }, int.MaxValue);
      return visionTool;
    }

    /// <summary>
    /// Adds under the lock only, with no license, camera or duplicate-name check. The other
    /// overloads call it from inside their queued actions.
    /// </summary>
    public void AddVisionTool(IVisionTool visionTool)
    {
      lock (this.lockObject)
                this.visionTools.Add(visionTool);
    }

    public void AddVisionTool(string visionToolType, int cameraNumber, string visionToolName)
    {
      this.CheckConfiguration();
      // The duplicate-name and camera checks run on the caller's thread before anything is queued,
      // so a rejected request creates no tool.
      if (this.VisionTools.Any(tool => tool.Name == visionToolName))
        throw new CommunicationException(ErrorCodes.ECProjectVisionToolAlreadyExists);
      if (!this.CameraManager.IsCameraValid(cameraNumber))
        throw new CommunicationException(ErrorCodes.ECProjectVisionToolInvalidCamera);
      this.ExecutionManager.Invoke(() =>
      {
        // visionToolType must be a type name that Type.GetType can resolve.
        IVisionTool visionTool = (IVisionTool) Activator.CreateInstance(Type.GetType(visionToolType));
                visionTool.InitializeHandles(this, this.logService, cameraNumber);
                visionTool.InitToolProperties();
                visionTool.Name = visionToolName;
        this.AddVisionTool(visionTool);
      }, int.MaxValue);
    }

    public void CopyVisionTool(IVisionTool visionTool, string newName)
    {
      this.CheckConfiguration();
      if (this.VisionTools.Any(tool => tool.Name == newName))
        throw new CommunicationException(ErrorCodes.ECProjectVisionToolAlreadyExists);
      this.ExecutionManager.Invoke(() =>
      {
        // The clone is renamed before it is added, so two tools with the same name are never
        // listed.
        IVisionTool copy = visionTool.Clone();
        copy.Name = newName;
        this.AddVisionTool(copy);
      }, int.MaxValue);
    }

    public void RemoveVisionTool(IVisionTool visionTool, bool disposeTool = true)
    {
      this.CheckConfiguration();
      this.ExecutionManager.Invoke(() =>
      {
        // The tool is removed from the system list and from every process. Any relative tool whose
        // RelativeToolName matches the removed tool's name has that link cleared. The relative
        // tools are collected into an array before the loop.
        lock (this.lockObject)
        {
                    this.visionTools.Remove(visionTool);
          foreach (VisionProcess process in this.processes)
            process.VisionTools.Remove(visionTool);
          foreach (IRelativeVisionTool relativeTool in this.visionTools.Where(vt => vt is IRelativeVisionTool).Cast<IRelativeVisionTool>().ToArray())
          {
            if (relativeTool.RelativeToolName == visionTool.Name)
              relativeTool.RelativeToolName = string.Empty;
          }
        }
        // Disposal happens after the lock is released and only when disposeTool is true, so a
        // caller can detach a tool and keep using it.
        if (!disposeTool)
          return;
        visionTool.Dispose();
      }, int.MaxValue);
    }

    /// <summary>
    /// Unlike tool changes, processes are added and removed directly on the caller's thread under
    /// the lock, not through the execution manager.
    /// </summary>
    public void AddProcess(VisionProcess process)
    {
      this.CheckConfiguration();
      lock (this.lockObject)
            this.processes.Add(process);
    }

    public void RemoveProcess(VisionProcess process)
    {
      this.CheckConfiguration();
      lock (this.lockObject)
            this.processes.Remove(process);
    }

    public void UpdateCameraConfiguration(Dictionary<int, CameraInformation> cameraDetails)
    {
      this.ExecutionManager.Invoke(() => this.OnUpdateCameraConfiguration(cameraDetails), int.MaxValue);
    }

    /// <summary>
    /// Calibrations are reloaded after the update because camera numbers and devices may have
    /// changed.
    /// </summary>
    protected virtual void OnUpdateCameraConfiguration(Dictionary<int, CameraInformation> cameraDetails)
    {
            this.cameraManager.UpdateConfiguration(cameraDetails);
      this.LoadCameraCalibrations();
    }

    /// <summary>
    /// Cameras calibrated before take up the vision to robot transform saved for their number, at
    /// start and after each camera configuration.
    /// </summary>
    private void LoadCameraCalibrations()
    {
      foreach (CameraDevice camera in this.cameraManager.Cameras)
      {
        string file = CorrelationCalibrationCommand.GetCalibrationFile(this, this.cameraManager.GetCameraNumber(camera));
        // Cameras without a calibration file keep their current
        // DefaultVisionToRobotCalibrationFile; it is not cleared.
        if (File.Exists(file))
          camera.DefaultVisionToRobotCalibrationFile = file;
      }
    }

    protected void Log(Exception ex) => this.logSource.Log(ex, "");

    protected void Log(string text) => this.logSource.Log(LogLevel.Debug, text, "");

    private void InitializeDefaultProject()
    {
      // Nothing happens when the cameras are not valid or no default project is set. A failed load
      // is swallowed and leaves the system cleared with no active project.
      if (!this.cameraManager.AreCamerasValid)
        return;
            string defaultProject = this.projectHelper.GetDefaultProject();
      if (string.IsNullOrEmpty(defaultProject))
        return;
      try
      {
        this.ActiveProject = defaultProject;
                this.projectHelper.LoadProject(defaultProject);
      }
      catch
      {
        this.ClearInternal();
      }
    }

    /// <summary>
    /// Tools are disposed before the list is cleared, while processes are only removed. The
    /// empty-name notification tells listeners that no project is loaded.
    /// </summary>
    private void ClearInternal()
    {
      this.ActiveProject = string.Empty;
      lock (this.lockObject)
      {
        foreach (IVisionTool visionTool in this.visionTools)
          visionTool.Dispose();
        this.visionTools.Clear();
        this.processes.Clear();
      }
      this.visionNotifyHelper.SendProjectLoaded("");
    }

    private string GenerateUniqueToolName<T>() where T : IVisionTool
    {
      // The in-use test checks each candidate name against a fresh copy of the current tools; T's
      // type name is the base passed to the generator.
      Func<string, bool> isInUse = text => this.VisionTools.Any(tool => tool.Name == text);
      return NameGeneratorUtil.Generate(typeof (T).Name, "_", "", isInUse, false);
    }

    private void CheckConfiguration()
    {
      // The license is checked first, then camera validity. Invalid cameras raise
      // CommunicationException with ECProjectInvalidCameraConfiguration.
      this.LicenseManager.CheckLicense(true);
      if (!this.cameraManager.AreCamerasValid)
        throw new CommunicationException(ErrorCodes.ECProjectInvalidCameraConfiguration);
    }
  }
}

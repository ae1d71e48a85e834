using System;
using System.Collections.Generic;
using System.Linq;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Util;
using ObmeRel.Processes;
using ObmeRel.Tools;
using ObmeRel.Tools.Wrappers.Serialization;

using PathNet = System.IO.Path;
using DirectoryNet = System.IO.Directory;
using FileNet = System.IO.File;

namespace ObmeRel.System
{
    /// <summary>
    /// Maps project names to folders under the vision system's project directory and keeps the
    /// on-disk tool and process files in step with the in-memory vision system.
    /// </summary>
    internal class ProjectHelper
    {
        private const string VisionToolFileExtension = ".tool";
        
        private const string ProcessFileExtension = ".process";

        private const string DefaultProjectFile = "project.default";

        private readonly VisionSystem visionSystem;

        private readonly ILogService logService;
        private readonly ILogSource logSource;

        public ProjectHelper(ILogService logService, VisionSystem visionSystem)
        {
            this.logService = logService;
            this.logSource = logService.GetLogSource("ProjectHelper");
            this.visionSystem = visionSystem;
        }

        /// <summary>
        /// Returns one entry per immediate subfolder of the project directory, keyed by folder
        /// name. If the project directory does not exist, the result is empty rather than an
        /// exception.
        /// </summary>
        public Dictionary<string, string> GetAvailableProjects()
        {
            var projects = new Dictionary<string, string>();

            if (!DirectoryNet.Exists(visionSystem.ProjectDirectory))
            {
                return projects;
            }

            foreach (var projectDirectory in DirectoryNet.EnumerateDirectories(visionSystem.ProjectDirectory))
            {
                // Strips the project directory prefix and any leading separator (either slash).
                // For example, "C:\Root\Projects\LineA" with prefix "C:\Root\Projects" gives "LineA".
                var projName = projectDirectory.Substring(visionSystem.ProjectDirectory.Length).TrimStart('\\', '/');
                projects.Add(projName, projectDirectory);
            }

            return projects;
        }

        /// <summary>
        /// Creates each working folder only when it is missing, so calling this again on an
        /// initialized system changes nothing.
        /// </summary>
        public void InitializeFileSystem()
        {
            // Check that Root directory exists. Create if it does not
            if (!DirectoryNet.Exists(visionSystem.RootDirectory))
            {
                DirectoryNet.CreateDirectory(visionSystem.RootDirectory);
            }

            // Check that Project directory exists. Create if it does not
            if (!DirectoryNet.Exists(visionSystem.ProjectDirectory))
            {
                DirectoryNet.CreateDirectory(visionSystem.ProjectDirectory);
            }

            // Check that Temporary directory exists. Create if it does not
            if (!DirectoryNet.Exists(visionSystem.TemporaryDirectory))
            {
                DirectoryNet.CreateDirectory(visionSystem.TemporaryDirectory);
            }

            // Check that Cache directory exists. Create if it does not
            if (!DirectoryNet.Exists(visionSystem.CacheDirectory))
            {
                DirectoryNet.CreateDirectory(visionSystem.CacheDirectory);
            }

            // Check that Calibrations directory exists. Create if it does not
            if (!DirectoryNet.Exists(visionSystem.CalibrationsDirectory))
            {
                DirectoryNet.CreateDirectory(visionSystem.CalibrationsDirectory);
            }
        }

        /// <summary>
        /// Unlike LoadProject, an unknown name is not an error here. A folder with that name is
        /// created and returned.
        /// </summary>
        public string GetProjectDirectory(string projectName)
        {
            if (!FindProjectDirectory(projectName, out var projectDirectory))
            {
                projectDirectory = PathNet.Combine(visionSystem.ProjectDirectory, projectName);
                DirectoryNet.CreateDirectory(projectDirectory);
            }

            return projectDirectory;
        }

        /// <summary>
        /// Writes only the tools and processes whose serialized text differs from their file, then
        /// records this project as the one to reopen.
        /// </summary>
        public void SaveActiveProject()
        {
            if (!visionSystem.IsProjectLoaded)
            {
                throw new InvalidOperationException("Cannot save. Project is not loaded.");
            }

            var projectName = visionSystem.ActiveProject;

            if (!FindProjectDirectory(projectName, out var projectDirectory))
            {
                projectDirectory = PathNet.Combine(visionSystem.ProjectDirectory, projectName);
                DirectoryNet.CreateDirectory(projectDirectory);
            }

            SaveVisionTools(projectDirectory);
            SaveVisionProcesses(projectDirectory);

            SaveDefaultProject(projectName);
        }

        /// <summary>
        /// Writes into the target folder but does not record it as the default project.
        /// </summary>
        public void SaveActiveProjectAs(string newProjectName)
        {
            if (!FindProjectDirectory(newProjectName, out var projectDirectory))
            {
                projectDirectory = PathNet.Combine(visionSystem.ProjectDirectory, newProjectName);
                DirectoryNet.CreateDirectory(projectDirectory);
            }

            SaveVisionTools(projectDirectory);
            SaveVisionProcesses(projectDirectory);
        }

        /// <summary>
        /// Tools are created and added before processes are loaded, and the default project is
        /// updated only after both loads succeed.
        /// </summary>
        public void LoadProject(string projectName)
        {
            if (!FindProjectDirectory(projectName, out var projectDirectory))
            {
                // Should be unreachable
                throw new InvalidOperationException("Project not found");
            }

            LoadVisionTools(projectDirectory);
            LoadVisionProcesses(projectDirectory);

            SaveDefaultProject(projectName);
        }

        /// <summary>
        /// Copies the whole project folder, including files this class does not manage.
        /// </summary>
        public void ExportActiveProject(string destinationDirectory)
        {
            if (!visionSystem.IsProjectLoaded)
            {
                throw new InvalidOperationException("Cannot save. Project is not loaded.");
            }

            var projectName = visionSystem.ActiveProject;

            if (!FindProjectDirectory(projectName, out var projectDirectory))
            {
                throw new InvalidOperationException("No project directory detected.");
            }

            FileUtils.CopyFilesRecursively(projectDirectory, destinationDirectory);
        }

        /// <summary>
        /// The project name is taken from the text after the last backslash. For example,
        /// "D:\Export\LineA" gives "LineA". A path without a backslash is rejected.
        /// </summary>
        public void ImportProject(string projectDirectory)
        {
            var n = projectDirectory.LastIndexOf('\\');
            if (n == -1)
            {
                throw new ArgumentException("projectDirectory");
            }

            var projectName = projectDirectory.Substring(n + 1);
            var newDirectory = PathNet.Combine(visionSystem.ProjectDirectory, projectName);

            FileUtils.CopyFilesRecursively(projectDirectory, newDirectory);
        }

        /// <summary>
        /// An unknown project name is ignored silently.
        /// </summary>
        public void DeleteProject(string projectName)
        {
            if (FindProjectDirectory(projectName, out var projectDirectory))
            {
                FileUtils.DeleteDirectory(projectDirectory);
            }
        }

        /// <summary>
        /// Any difference counts as modified: a missing folder, a changed, missing or extra tool,
        /// or a changed, missing or extra process.
        /// </summary>
        public bool IsProjectModified()
        {
            var projectName = visionSystem.ActiveProject;

            if (!FindProjectDirectory(projectName, out var projectDirectory))
            {
                return true;
            }

            if (!CheckVisionTools(projectDirectory))
            {
                return true;
            }

            if (!CheckVisionProcesses(projectDirectory))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// When no default file exists, this returns an empty string instead of a project name.
        /// </summary>
        public string GetDefaultProject()
        {
            var defaultProjectFile = PathNet.Combine(visionSystem.ProjectDirectory, DefaultProjectFile);

            if (!FileNet.Exists(defaultProjectFile))
            {
                return string.Empty;
            }

            return FileNet.ReadAllText(defaultProjectFile);
        }

        #region Private Methods

        /// <summary>
        /// Uses an exact, case-sensitive match on the folder name. It returns false and leaves the
        /// directory null when nothing matches.
        /// </summary>
        private bool FindProjectDirectory(string projectName, out string directory)
        {
            directory = null;

            foreach (var proj in GetAvailableProjects())
            {
                if (proj.Key == projectName)
                {
                    directory = proj.Value;
                    break;
                }
            }

            return (directory != null);
        }

        /// <summary>
        /// Files are matched to tools by the Name stored inside the file, not by the file name. A
        /// file whose content has no matching tool is deleted at the end.
        /// </summary>
        private void SaveVisionTools(string projectDirectory)
        {
            var importedTools = GetAvailableTools(projectDirectory);

            // Keep track of files processed
            var filesProcessed = new List<string>();

            // Iterate through the current VisionTools and see if there files already exist
            foreach (var visionTool in visionSystem.VisionTools)
            {
                // Let VisionTool do anything to persist changes
                visionTool.SaveTool(string.Empty);

                // This text is both what gets written and what is compared against the parsed
                // file, so writing is skipped when the two are equal.
                var serializedToolString = VisionToolSerializer.SerializeTool(visionTool).ToString();

                // Find equality
                var existing = importedTools.FirstOrDefault(item => item.Key.Name == visionTool.Name);

                // Add to file to list of files processed
                if (existing.Key != null)
                {
                    filesProcessed.Add(existing.Value);
                }

                // No save is necessary is there is nothing to save
                if (existing.Key != null && (existing.Key.ToString() == serializedToolString))
                {
                    continue;
                }

                var fileName = visionTool.Name + VisionToolFileExtension;
                FileUtils.WriteAllText(PathNet.Combine(projectDirectory, fileName), serializedToolString);
            }

            // We delete what hasn't been processed since it was removed from the current list of tools
            foreach (var entry in importedTools.Values.Where(file => !filesProcessed.Contains(file)))
            {
                FileUtils.DeleteFile(entry);
            }
        }

        /// <summary>
        /// Creation happens in two passes. Every tool exists in the vision system before any
        /// properties are deserialized, which lets a property refer to another tool regardless of
        /// file order.
        /// </summary>
        private void LoadVisionTools(string projectDirectory)
        {
            var tools = GetAvailableTools(projectDirectory);
            var createTools = new Dictionary<VisionToolSerializationEntry, IVisionTool>();

            foreach (var entry in tools.Keys)
            {
                var tool = VisionToolSerializer.CreateTool(logService, visionSystem, entry);
                visionSystem.AddVisionTool(tool);
                createTools.Add(entry, tool);
            }

            foreach (var entry in tools.Keys)
            {
                VisionToolSerializer.DeserializeProperties(createTools[entry], entry);
            }
        }

        /// <summary>
        /// Files that cannot be parsed are skipped. They are then invisible to save and check, so
        /// they are never deleted or overwritten by name matching.
        /// </summary>
        private Dictionary<VisionToolSerializationEntry, string> GetAvailableTools(string projectDirectory)
        {
            var visionTools = new Dictionary<VisionToolSerializationEntry, string>();

            foreach (var toolFile in DirectoryNet.EnumerateFiles(projectDirectory, "*.tool"))
            {
                if (!VisionToolSerializationEntry.FromString(FileNet.ReadAllText(toolFile), out var entry))
                {
                    continue;
                }

                visionTools.Add(entry, toolFile);
            }

            return visionTools;
        }

        /// <summary>
        /// Processes are loaded against the vision system, so the tools they refer to should
        /// already be added. LoadProject keeps that order.
        /// </summary>
        private Dictionary<VisionProcess, string> GetAvailableProcesses(string projectDirectory)
        {
            var visionProcesses = new Dictionary<VisionProcess, string>();

            foreach (var processFile in DirectoryNet.EnumerateFiles(projectDirectory, "*.process"))
            {
                if (!VisionProcess.Load(visionSystem, processFile, out var process))
                {
                    continue;
                }

                visionProcesses.Add(process, processFile);
            }
            return visionProcesses;
        }

        /// <summary>
        /// Uses the same name-matching and delete-unmatched rules as SaveVisionTools.
        /// </summary>
        private void SaveVisionProcesses(string projectDirectory)
        {
            var savedProcesses = GetAvailableProcesses(projectDirectory);
            var filesProcessed = new List<string>();

            // Iterate through the current processes and see if their files already exist
            foreach (var process in visionSystem.Processes)
            {
                var processAsText = process.ToString();

                var existing = savedProcesses.FirstOrDefault(item => item.Key.Name == process.Name);

                // Add to file to list of files processed
                if (existing.Key != null)
                {
                    filesProcessed.Add(existing.Value);
                }

                // No save is necessary is there is nothing to save
                if (existing.Key != null && (existing.Key.ToString() == processAsText))
                {
                    continue;
                }

                var fileName = process.Name + ProcessFileExtension;
                FileUtils.WriteAllText(PathNet.Combine(projectDirectory, fileName), processAsText);
            }

            // We delete what hasn't been processed since it was removed from the current list of tools
            foreach (var entry in savedProcesses.Values.Where(file => !filesProcessed.Contains(file)))
            {
                FileUtils.DeleteFile(entry);
            }
        }

        private void LoadVisionProcesses(string projectDirectory)
        {
            foreach (var process in GetAvailableProcesses(projectDirectory).Keys)
            {
                visionSystem.AddProcess(process);
            }
        }

        /// <summary>
        /// Returns true only when every current tool has a file with identical serialized text and
        /// no parsed tool file is left unmatched.
        /// </summary>
        private bool CheckVisionTools(string projectDirectory)
        {
            bool isEqual = true;

            var importedTools = GetAvailableTools(projectDirectory);

            var filesProcessed = new List<string>();

            // Iterate through the current VisionTools and see if there files already exist
            foreach (var visionTool in visionSystem.VisionTools)
            {
                // Let VisionTool do anything to persist changes
                visionTool.SaveTool(string.Empty);

                var serializedToolString = VisionToolSerializer.SerializeTool(visionTool).ToString();

                // Find equality
                var existing = importedTools.FirstOrDefault(item => item.Key.Name == visionTool.Name);

                // Add to file to list of files processed
                if (existing.Key != null)
                {
                    filesProcessed.Add(existing.Value);
                }

                // Equal only when we are absolutely sure
                if (existing.Key == null || (existing.Key.ToString() != serializedToolString))
                {
                    isEqual = false;
                    break;
                }
            }

            // If all are equal so far, we need to check the difference in the number of files saved with files processed
            if (isEqual)
            {
                isEqual = !importedTools.Values.Where(file => !filesProcessed.Contains(file)).Any();
            }

            return isEqual;
        }

        /// <summary>
        /// Unlike the tool check, this does not stop at the first difference. The result is the
        /// same either way.
        /// </summary>
        private bool CheckVisionProcesses(string projectDirectory)
        {
            bool isEqual = true;

            var importedProcesses = GetAvailableProcesses(projectDirectory);

            var filesProcessed = new List<string>();

            // Iterate through the current processes and see if their files already exist
            foreach (var process in visionSystem.Processes)
            {
                var processAsText = process.ToString();

                var existing = importedProcesses.FirstOrDefault(pm => pm.Key.Name == process.Name);

                // Add to file to list of files processed
                if (existing.Key != null)
                {
                    filesProcessed.Add(existing.Value);
                }
                
                // Equal only when we are absolutely sure
                if (existing.Key == null || (existing.Key.ToString() != processAsText))
                {
                    isEqual = false;
                }
            }

            // If all are equal so far, we need to check the difference in the number of files saved with files processed
            if (isEqual)
            {
                isEqual = !importedProcesses.Values.Where(file => !filesProcessed.Contains(file)).Any();
            }

            return isEqual;
        }

        /// <summary>
        /// The file holds only the project name as plain text.
        /// </summary>
        private void SaveDefaultProject(string projectName)
        {
            var defaultProjectFile = PathNet.Combine(visionSystem.ProjectDirectory, DefaultProjectFile);

            FileUtils.DeleteFile(defaultProjectFile);
            FileUtils.WriteAllText(defaultProjectFile, projectName);
        }
        #endregion Private Methods

    }
}

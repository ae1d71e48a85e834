using System;
using System.Collections.Generic;
using System.Linq;
using Ralvenia.Common.Communication.Protocols;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Util;
using ObmeRel.Tools;
using ObmeRel.Tools.Wrappers;
using Ralvenia.Common.Communication.Protocols.PVComm;


namespace ObmeRel.System.Commands.System
{
    /// <summary>
    /// Provides project related system commands.
    /// </summary>
    public class ProjectSystemCommand : PropertyQueryCommandBase
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="logService">Provides logging.</param>
        /// <param name="visionSystem">Vision system associated with this command.</param>
        public ProjectSystemCommand(ILogService logService, VisionSystem visionSystem) : base(logService, visionSystem)
        {
            // Each name here needs a matching case in OnProcessSet or OnProcessGet. Otherwise it
            // is accepted as a command name but answers SystemCommandNotFound. The list is split
            // as follows: loadproject, save, saveas, closeproject, importproject, deleteproject,
            // exportproject and runtool are set-only; the rest are get-only.
            CommandNames = new string[] { "loadproject", "save", "saveas", "closeproject", "projectpath", "projectname", "importproject", "deleteproject", "exportproject", "listtools", "listprojects", "runtool", "isactiveprojectmodified", "toolresultcount", "toolresult", "tooltime" };
        }

        /// <summary>
        /// Get the help description for a project system command.
        /// </summary>
        /// <param name="property">The property for which to get help.</param>
        /// <returns>Help description.</returns>
        public override string GetHelpDescription(string property)
        {
            // Properties not matched below keep the base class description.
            string description = base.GetHelpDescription(property);

            switch (property)
            {
                case "loadproject":
                    {
                        description = "Loads the project of the specified name: system.loadproject {project-name}";
                        break;
                    }

                case "save":
                    {
                        description = "Saves the current project: system.save";
                        break;
                    }

                case "saveas":
                    {
                        description = "Saves the current project under a new name: system.saveas {project-name}";
                        break;
                    }

                case "closeproject":
                    {
                        description = "Clears the active project: system.closeproject";
                        break;
                    }

                case "projectpath":
                    {
                        description = "Returns the directory containing the specified project: system.projectpath {project-name}";
                        break;
                    }

                case "projectname":
                    {
                        description = "Returns the active project name: system.projectname";
                        break;
                    }

                case "importproject":
                    {
                        description = "Imports the project from the specified directory: system.importproject {project-directory}";
                        break;
                    }

                case "deleteproject":
                    {
                        description = "Deletes the specified project: system.deleteproject {project-name}";
                        break;
                    }

                case "exportproject":
                    {
                        description = "Exports the active project to a directory: system.exportproject {export-directory-name}";
                        break;
                    }

                case "listtools":
                    {
                        description = "Lists the tools available in the active project: system.listtools";
                        break;
                    }

                case "listprojects":
                    {
                        description = "Lists the available projects delimited by a comma: system.listprojects";
                        break;
                    }

                case "runtool":
                    {
                        description = "Run the specified vision tool: system.runtool {tool-name}";
                        break;
                    }

                case "isactiveprojectmodified":
                    {
                        description = "Gets if the curent project is modified: system.isactiveprojectmodified";
                        break;
                    }

                case "toolresultcount":
                    {
                        description = "Gets the number of results associated with a tool: system.toolresultcount {tool-name}";
                        break;
                    }

                case "toolresult":
                    {
                        description = "Gets the number of results associated with a tool: system.toolresult {tool-name} {index}";
                        break;
                    }

                case "tooltime":
                    {
                        description = "Gets the amount of time for the last tool execition: system.tooltime {tool-name}";
                        break;
                    }
            }

            return description;
        }

        /// <summary>
        /// Implementation of the Set command.
        /// </summary>
        /// <param name="property">Target property or action being performed.</param>
        /// <param name="value">Properties value or other additional input to the command.</param>
        protected override ErrorCodes OnProcessSet(string property, ref string value)
        {
            // Get-only names such as projectname fall through to this default when sent as a set.
            ErrorCodes error = ErrorCodes.SystemCommandNotFound;

            switch (property)
            {
                case "loadproject":
                    {
                        error = ProcessLoadProject(value);
                        break;
                    }

                case "save":
                    {
                        error = ProcessSaveProject();
                        break;
                    }

                case "saveas":
                    {
                        error = ProcessSaveProjectAs(value);
                        break;
                    }

                case "closeproject":
                    {
                        error = ProcessCloseProject();
                        break;
                    }

                case "importproject":
                    {
                        error = ProcessImportProjectDirectory(value);
                        break;
                    }

                case "deleteproject":
                    {
                        error = ProcessDeleteProject(value);
                        break;
                    }

                case "exportproject":
                    {
                        error = ProcessExportProject(value);
                        break;
                    }

                case "runtool":
                    {
                        error = RunTool(value);
                        break;
                    }
            }

            return error;
        }

        /// <summary>
        /// Implementation of the Get command.
        /// </summary>
        /// <param name="property">Name of the target property.</param>
        /// <param name="value">Contains the command parameters.  On exit, will hold the property value queried.</param>
        protected override ErrorCodes OnProcessGet(string property, ref string value)
        {
            // Set-only names such as loadproject fall through to this default when sent as a get.
            ErrorCodes error = ErrorCodes.SystemCommandNotFound;

            switch (property)
            {
                case "projectpath":
                    {
                        error = ProcessGetProjectPath(ref value);
                        break;
                    }

                case "projectname":
                    {
                        error = ProcessGetProjectName(ref value);
                        break;
                    }

                case "listtools":
                    {
                        error = ProcessGetProjectTools(ref value);
                        break;
                    }

                case "listprojects":
                    {
                        error = ProcessGetProjects(ref value);
                        break;
                    }

                case "isactiveprojectmodified":
                    {
                        error = ProcessGetIsActiveProjectModified(ref value);
                        break;
                    }

                case "toolresultcount":
                    {
                        error = ProcessGetToolResultCount(ref value);
                        break;
                    }

                case "toolresult":
                    {
                        error = ProcessGetToolResult(ref value);
                        break;
                    }

                case "tooltime":
                    {
                        error = ProcessGetToolTime(ref value);
                        break;
                    }
            }

            return error;
        }

        /// <summary>
        /// Implementation of 'system.loadproject'.
        /// </summary>
        /// <param name="value">The project to laod.</param>
        /// <returns>Error code indicating the results of the command.</returns>
        private ErrorCodes ProcessLoadProject(string value)
        {
            string projectName;
            // The project name is the first token decoded from value. A decode error is returned
            // before any project state is touched.
            ErrorCodes error = DecodeCommandText(ref value, out projectName);
            if (error != ErrorCodes.Success)
            {
                return error;
            }

            // Loading is refused only when a loaded project has unsaved changes. With no project
            // loaded, or a clean one, the load proceeds.
            if (VisionSystem.IsProjectLoaded && VisionSystem.IsProjectModified)
            {
                return ErrorCodes.ProjectMustBeSavedBeforeNewProjectLoad;
            }

            // The active project is cleared before LoadProject runs, so the new project is not
            // loaded on top of the old one's state.
            VisionSystem.Clear();
            VisionSystem.LoadProject(projectName);

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Implementation of 'system.save'.
        /// </summary>
        /// <returns>Error code indicating the results of the command.</returns>
        private ErrorCodes ProcessSaveProject()
        {
            // With no project loaded, save does nothing and still reports Success.
            if (VisionSystem.IsProjectLoaded)
            {
                VisionSystem.SaveProject();
            }

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Implementation of 'system.saveas'.
        /// </summary>
        /// <param name="value">The new project name.</param>
        /// <returns>Error code indicating results of the command.</returns>
        private ErrorCodes ProcessSaveProjectAs(string value)
        {
            string projectName;
            ErrorCodes error = DecodeCommandText(ref value, out projectName);
            if (error != ErrorCodes.Success)
            {
                return error;
            }

            // A name that is empty or only whitespace is rejected with the ProjectNotFound code,
            // before the name is compared with existing projects.
            if (string.IsNullOrEmpty(projectName.Trim()))
            {
                return ErrorCodes.ProjectNotFound;
            }

            // saveas never replaces an existing project. An existing name returns
            // ProjectAlreadyExists and nothing is saved.
            if (VisionSystem.AvailableProjects.Contains(projectName))
            {
                return ErrorCodes.ProjectAlreadyExists;
            }

            VisionSystem.SaveProjectAs(projectName);

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Implementation of 'system.closeproject'.
        /// </summary>
        /// <returns>Error code indicating the results of the command.</returns>
        private ErrorCodes ProcessCloseProject()
        {
            // Unlike loadproject, this does not check IsProjectModified. Unsaved changes are
            // dropped by Clear.
            VisionSystem.Clear();

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Implementation of 'system.importproject'.
        /// </summary>
        /// <param name="value">Contains the path to the project to import.</param>
        /// <returns>Error code indicating the results of the command.</returns>
        private ErrorCodes ProcessImportProjectDirectory(string value)
        {
            string projectImportPath;
            ErrorCodes error = DecodeCommandText(ref value, out projectImportPath);
            if (error != ErrorCodes.Success)
            {
                return error;
            }

            // The decoded path is passed on as given. Success is returned once ImportProject
            // returns.
            VisionSystem.ImportProject(projectImportPath);

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Implementation of 'system.deleteproject'.
        /// </summary>
        /// <param name="value">Contains the name of the project to delete.</param>
        /// <returns>Error code indicating the results of the command.</returns>
        private ErrorCodes ProcessDeleteProject(string value)
        {
            string projectName;
            ErrorCodes error = DecodeCommandText(ref value, out projectName);
            if (error != ErrorCodes.Success)
            {
                return error;
            }

            // Deleting the active project first clears it, so ActiveProject is not left naming a
            // deleted project. The comparison is an exact string match.
            if (VisionSystem.ActiveProject == projectName)
            {
                VisionSystem.Clear();
            }

            VisionSystem.DeleteProject(projectName);

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Implementation of 'system.exportproject'.
        /// </summary>
        /// <param name="value">The project to be exported.</param>
        /// <returns>Error code indicating results of the command.</returns>
        private ErrorCodes ProcessExportProject(string value)
        {
            string exportProjectDirectoryName;
            ErrorCodes error = DecodeCommandText(ref value, out exportProjectDirectoryName);
            if (error != ErrorCodes.Success)
            {
                return error;
            }

            // The argument is decoded before these state checks. A malformed argument is therefore
            // reported ahead of NoProjectLoaded.
            if (!VisionSystem.IsProjectLoaded)
            {
                return ErrorCodes.NoProjectLoaded;
            }

            // Only a saved project can be exported. The modified case reuses the
            // ProjectMustBeSavedBeforeNewProjectLoad code.
            if (VisionSystem.IsProjectModified)
            {
                return ErrorCodes.ProjectMustBeSavedBeforeNewProjectLoad;
            }

            VisionSystem.ExportProject(exportProjectDirectoryName);

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Implementation of 'system.runtool'.
        /// </summary>
        /// <param name="value">Contains the name of the tool to execute.</param>
        /// <returns>Error code indicating the results of the command.</returns>
        private ErrorCodes RunTool(string value)
        {
            IVisionTool visionTool;
            ErrorCodes error = GetVisionTool(ref value, out visionTool);
            if (error != ErrorCodes.Success)
            {
                return error;
            }

            // Success only means Execute returned. The tool's output is read afterwards through
            // toolresultcount, toolresult and tooltime.
            VisionSystem.ExecutionManager.Execute(visionTool, int.MaxValue);

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Implementation of 'system.projectpath'.
        /// </summary>
        /// <param name="value">The project to query.</param>
        /// <returns>Error code indicating results of the command.</returns>
        private ErrorCodes ProcessGetProjectPath(ref string value)
        {
            string projectName;
            ErrorCodes error = DecodeCommandText(ref value, out projectName);
            if (error != ErrorCodes.Success)
            {
                return error;
            }

            // Only names listed in AvailableProjects reach GetProjectDirectory. Any other name
            // returns ProjectNotFound.
            if (!VisionSystem.AvailableProjects.Contains(projectName))
            {
                return ErrorCodes.ProjectNotFound;
            }

            value = VisionSystem.GetProjectDirectory(projectName);

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Implementation of 'system.projectname'.
        /// </summary>
        /// <param name="value">Will hold the name of the current project.</param>
        /// <returns>Error code indicating results of the command.</returns>
        private ErrorCodes ProcessGetProjectName(ref string value)
        {
            // Returns whatever ActiveProject holds, with no IsProjectLoaded check.
            value = VisionSystem.ActiveProject;

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Implementation of 'system.listtools'.
        /// </summary>
        /// <param name="value">Will hold the tools in the current project, separated by a space.</param>
        /// <returns>Error code indicating the results of the command.</returns>
        private ErrorCodes ProcessGetProjectTools(ref string value)
        {
            // Tool names are joined with single spaces, e.g. tools "find1" and "edge2" give "find1
            // edge2". No tools gives an empty string. A name containing a space cannot be told
            // apart in the reply.
            IEnumerable<string> toolNames = VisionSystem.VisionTools.Select((tool) => { return tool.Name; });
            value = string.Join(" ", toolNames);

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Implementation of 'system.listprojects'.
        /// </summary>
        /// <param name="value">Will hold the projects.</param>
        /// <returns>Error code indicating the results of the command.</returns>
        private ErrorCodes ProcessGetProjects(ref string value)
        {
            // Comma-separated, unlike listtools which uses spaces. For example, projects "a" and
            // "b" give "a,b".
            value = string.Join(",", VisionSystem.AvailableProjects);

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Implementation of 'system.isactiveprojectmodified'.
        /// </summary>
        /// <param name="value">Receives 'true' is the project is modified.</param>
        /// <returns>Error code indicating the results of the command.</returns>
        private ErrorCodes ProcessGetIsActiveProjectModified(ref string value)
        {
            value = StringUtils.ToString(VisionSystem.IsProjectModified);
            return ErrorCodes.Success;
        }

        /// <summary>
        /// Implementation of 'system.toolresultcount'.
        /// </summary>
        /// <param name="value">The vision tool to get the result count for.</param>
        /// <returns>Error code indicating results of the command.</returns>
        private ErrorCodes ProcessGetToolResultCount(ref string value)
        {
            IVisionTool visionTool;
            ErrorCodes error = GetVisionTool(ref value, out visionTool);
            if (error != ErrorCodes.Success)
            {
                return error;
            }

            // Reports the count for the tool's current Result. It is not refreshed by this query.
            value = StringUtils.ToString(visionTool.Result.ResultCount);
            return ErrorCodes.Success;
        }

        /// <summary>
        /// Implementation of 'system.toolresult'.
        /// </summary>
        /// <param name="value">The vision tool and result index to query.</param>
        /// <returns>Error code indicating results of the command.</returns>
        private ErrorCodes ProcessGetToolResult(ref string value)
        {
            IVisionTool visionTool;
            ErrorCodes error = GetVisionTool(ref value, out visionTool);
            if (error != ErrorCodes.Success)
            {
                return error;
            }

            int resultIndex;
            // GetVisionTool has already consumed the tool name, so the next token is the index.
            // For example, "find1 2" selects tool find1, index 2.
            error = DecodeCommandText(ref value, out resultIndex);
            if (error != ErrorCodes.Success)
            {
                return error;
            }

            // Valid indexes run from 0 to ResultCount - 1; a count of 3 accepts 0, 1 and 2. With
            // zero results, every index is rejected.
            if (resultIndex < 0 || resultIndex >= visionTool.Result.ResultCount)
            {
                return ErrorCodes.VisionToolResultIndexOutOfRange;
            }

            // ResultSelect is 1-based, the index here 0-based.
            visionTool.Result.ResultSelect = resultIndex + 1;
            // This get also changes tool state: ResultSelect is left pointing at the queried
            // result. The explicit cast requires entries in Results to be VisionResult; any other
            // type throws InvalidCastException. The reply is "x y angle", separated by spaces.
            VisionResult result = (VisionResult)visionTool.Result.Results[resultIndex];
            value = string.Format("{0} {1} {2}", StringUtils.ToString(result.Xpos), StringUtils.ToString(result.Ypos), StringUtils.ToString(result.vsToolAngle));
            return ErrorCodes.Success;
        }

        /// <summary>
        /// Implementation of 'system.tooltime'.
        /// </summary>
        /// <param name="value">The name of the tool to query.</param>
        /// <returns>Error code indicating the results of the command.</returns>
        private ErrorCodes ProcessGetToolTime(ref string value)
        {
            IVisionTool visionTool;
            ErrorCodes error = GetVisionTool(ref value, out visionTool);
            if (error != ErrorCodes.Success)
            {
                return error;
            }

            // The value is converted to float before formatting, so the text follows StringUtils'
            // float formatting.
            value = StringUtils.ToString((float)visionTool.LastExecutionTime);

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Returns a vision tool associated with the specified item.
        /// </summary>
        /// <param name="value">Name of the tool.  On exit, will be updated to not include the tool name.</param>
        /// <param name="tool">On exit will receive the vision tool.</param>
        /// <returns>Error code indicating results of the command.</returns>
        private ErrorCodes GetVisionTool(ref string value, out IVisionTool tool)
        {
            // An out parameter must be assigned on every path, including the early return after a
            // decode failure. Callers get null whenever the result is not Success.
            tool = null;

            string toolName;
            ErrorCodes error = DecodeCommandText(ref value, out toolName);
            if (error != ErrorCodes.Success)
            {
                return error;
            }

            // Names are matched exactly and case-sensitively. If two tools share a name, the first
            // in VisionTools wins.
            tool = VisionSystem.VisionTools.FirstOrDefault((t) => t.Name == toolName);
            if (tool != null)
            {
                return ErrorCodes.Success;
            }

            return ErrorCodes.MissingVisionTool;
        }
    }
}

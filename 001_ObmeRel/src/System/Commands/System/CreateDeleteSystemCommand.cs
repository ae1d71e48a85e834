/*
 * Handles text commands that create, copy, update, delete and list vision tools and processes in a
 * `VisionSystem`. Set commands decode their arguments with the base `DecodeCommandText`, look up
 * processes or tools by exact name, and return a specific error code when a name is missing or
 * already in use. Get commands list process names, or the tool names in one process, as
 * comma-separated text written back into `value`. Tool creation first turns a short type name into
 * a full type name by searching this assembly for `IVisionTool` implementations.
 */
using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Core.Logging;
using ObmeRel.Processes;
using ObmeRel.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ObmeRel.System.Commands.System
{
    public class CreateDeleteSystemCommand : PropertyQueryCommandBase
    {
        public CreateDeleteSystemCommand(ILogService logService, VisionSystem visionSystem)
            : base(logService, visionSystem)
        {
            // The two list commands are handled as gets; every other name here is a set. A name
            // with no case in the matching switch returns `SubstitutionFailed`.
            CommandNames = new[]
            {
                "createtool",
                "createprocess",
                "copyprocess",
                "listprocesses",
                "listprocess",
                "updateprocess",
                "deletetool",
                "deleteprocess",
                "copytool",
            };
        }

        public override string GetHelpDescription(string property)
        {
            // Names without a case below keep the base help text.
            var description = base.GetHelpDescription(property);
            switch (property)
            {
                case "createtool":
                    description = "Create a tool of the specified type: system.createtool {tool-type} {cameraNumber} {tool-name}";
                    break;

                case "createprocess":
                    description = "Create a process: system.createprocess {process-name}";
                    break;

                case "copyprocess":
                    description = "Copy the specified process: system.copyprocess {process-name} {copy-name}";
                    break;

                case "listprocesses":
                    description = "List the available processes in a comma separated list: system.listprocesses";
                    break;

                case "listprocess":
                    description = "List the vision tools in a specific process in a comma separated list: system.listprocess {tool-name}";
                    break;

                case "updateprocess":
                    description = "Update a process with a list of tools: system.updateprocess {process-name} {tool name 1} {tool name 2} ...";
                    break;

                case "deletetool":
                    description = "Delete the specified tool: system deletetool {tool-name}";
                    break;

                case "deleteprocess":
                    description = "Delete the specified process: system deleteprocess {process-name}";
                    break;

                case "copytool":
                    description = "Copy a vision tool: system copytool {vision-tool-name} {new-name}";
                    break;

            }
            return description;
        }

        protected override ErrorCodes OnProcessSet(string property, ref string value)
        {
            // Names with no set handler, such as `listprocesses`, return `SubstitutionFailed`.
            var errorCode = ErrorCodes.SubstitutionFailed;

            switch (property)
            {
                case "createtool":
                    errorCode = ProcessCreateTool(value);
                    break;

                case "createprocess":
                    errorCode = ProcessCreateProcess(value);
                    break;

                case "copyprocess":
                    errorCode = ProcessCopyProcess(value);
                    break;

                case "updateprocess":
                    errorCode = ProcessUpdateProcess(value);
                    break;


                case "deletetool":
                    errorCode = ProcessDeleteTool(value);
                    break;

                case "deleteprocess":
                    errorCode = ProcessDeleteProcess(value);
                    break;

                case "copytool":
                    errorCode = ProcessCopyTool(value);
                    break;

            }

            return errorCode;
        }

        protected override ErrorCodes OnProcessGet(string property, ref string value)
        {
            // Only the two list commands can be read; `value` carries the argument in and the list
            // out.
            var errorCode = ErrorCodes.SubstitutionFailed;

            switch (property)
            {
                case "listprocesses":
                    errorCode = ProcessListProcesses(ref value);
                    break;

                case "listprocess":
                    errorCode = ProcessListProcess(ref value);
                    break;

            }

            return errorCode;
        }


        private ErrorCodes ProcessCreateTool(string response)
        {             
            // Arguments are read in order: type, an integer camera number, then the tool name. A
            // decoding failure returns before any tool is made.
            var errorCode = DecodeCommandText<string, int, string>(ref response, out var toolType, out var cameraNumber, out var toolName);
            if (errorCode != ErrorCodes.NoError)
            {
                return errorCode;
            }
            
            // Lets callers pass a short class name; see `FindCompatibleTypeName`.
            toolType = FindCompatibleTypeName(toolType);
            VisionSystem.AddVisionTool(toolType, cameraNumber, toolName);
            return ErrorCodes.NoError;
        }



        private ErrorCodes ProcessCreateProcess(string response)
        {
            var errorCode = DecodeCommandText<string>(ref response, out var processName);
            if (errorCode != ErrorCodes.NoError)
            {
                return errorCode;
            }

            // Names are compared with `==`, so matching is exact and case-sensitive; an existing
            // process with this name gives `InvalidArgument`.
            var process = VisionSystem.Processes.FirstOrDefault(p => p.Name == processName);
            if (process != null)
            {
                return ErrorCodes.InvalidArgument;
            }

            var newProcess = new VisionProcess();
            newProcess.Name = processName;
            VisionSystem.AddProcess(newProcess);            
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessCopyProcess(string response)
        {            
            var errorCode = DecodeCommandText<string, string>(ref response, out var processName, out var copyName);
            if (errorCode != ErrorCodes.NoError)
            {
                return errorCode;
            }
                        
            // Both a missing source process and an empty copy name give `InvalidArgument`.
            var visionProcess = VisionSystem.Processes.FirstOrDefault(process => process.Name == processName);
            if (visionProcess == null)
            {
                return ErrorCodes.InvalidArgument;
            }
            if (string.IsNullOrEmpty(copyName))
            {
                return ErrorCodes.InvalidArgument;
            }

            var newProcess = new VisionProcess();
            newProcess.Name = copyName;
            // The copy holds the same tool entries as the source, so no tool objects are
            // duplicated. This is unlike `copytool`, which goes through `CopyVisionTool`.
            foreach (var tool in visionProcess.VisionTools)
            {
                newProcess.VisionTools.Add(tool);
            }
            VisionSystem.AddProcess(newProcess);

            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessUpdateProcess(string response)
        {
            // Only the first argument, the process name, is read here; the loop below reads the
            // remaining tool names from the same `response`.
            var errorCode = DecodeCommandText<string>(ref response, out var processName);
            if (errorCode != ErrorCodes.NoError)
            {
                return errorCode;
            }

            var process = VisionSystem.Processes.FirstOrDefault(p => p.Name == processName);
            if (process == null)
            {
                return ErrorCodes.InvalidProcessName;
            }

            var list = new List<IVisionTool>();

            // Each pass consumes one name. The loop ends at the first non-`NoError` code from
            // `DecodeCommandText`, which is treated as the end of the list rather than as a
            // failure.
            while (errorCode == ErrorCodes.NoError)
            {
                errorCode = DecodeCommandText<string>(ref response, out var toolName);
                if (errorCode == ErrorCodes.NoError)
                {
                    var tool = VisionSystem.VisionTools.FirstOrDefault(t => t.Name == toolName);
                    // Unknown names are skipped without error. A name given twice adds the same
                    // tool twice.
                    if (tool != null)
                    {
                        list.Add(tool);
                    }
                }
            }
            // The process changes only after all names are read, and the call still reports
            // `NoError`. With no tool names given, the process is left empty.
            process.VisionTools.Clear();
            process.VisionTools.AddRange(list);
            return ErrorCodes.NoError;
        }

        private string FindCompatibleTypeName(string toolType)
        {
            // A name that `Type.GetType` already resolves is returned unchanged.
            var type = Type.GetType(toolType);
            if (type != null)
            {
                return toolType;
            }
            // Searches this assembly for types assignable to `IVisionTool` and takes the first
            // whose short name matches. For example, "Foo" becomes "ObmeRel.Tools.Foo" if such a
            // type exists.
            var types = Assembly.GetExecutingAssembly().GetTypes().Where(t => typeof(IVisionTool).IsAssignableFrom(t));
            var toolTypeObject = types.FirstOrDefault(t => t.Name == toolType);
            // With no match the original text is returned, so `AddVisionTool` receives exactly
            // what the caller sent.
            return toolTypeObject?.FullName ?? toolType;
        }

        private ErrorCodes ProcessDeleteTool(string response)
        {
            var errorCode = DecodeCommandText<string>(ref response, out var toolName);
            if (errorCode != ErrorCodes.NoError)
            {
                return errorCode;
            }

            // An unknown tool name gives `InvalidToolName` and nothing is removed.
            var tool = VisionSystem.VisionTools.FirstOrDefault(t => t.Name == toolName);
            if (tool == null)
            {
                return ErrorCodes.InvalidToolName;
            }

            VisionSystem.RemoveVisionTool(tool, true);
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessDeleteProcess(string response)
        {
            var errorCode = DecodeCommandText<string>(ref response, out var processName);
            if (errorCode != ErrorCodes.NoError)
            {
                return errorCode;
            }

            // An unknown process name gives `InvalidProcessName`; `createprocess` and
            // `copyprocess` use `InvalidArgument` for their name checks instead.
            var process = VisionSystem.Processes.FirstOrDefault(p => p.Name == processName);
            if (process == null)
            {
                return ErrorCodes.InvalidProcessName;
            }

            VisionSystem.RemoveProcess(process);
            return ErrorCodes.NoError;
        }
        private ErrorCodes ProcessCopyTool(string response)
        {
            var errorCode = DecodeCommandText<string, string>(ref response, out var toolName, out var copyName);
            if (errorCode != ErrorCodes.NoError)
            {
                return errorCode;
            }

            // Only the source name is checked here; `copyName` is passed to `CopyVisionTool` as
            // decoded.
            var tool = VisionSystem.VisionTools.FirstOrDefault(t => t.Name == toolName);
            if (tool == null)
            {
                return ErrorCodes.InvalidToolName;
            }

            VisionSystem.CopyVisionTool(tool, copyName);                      
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessListProcesses(ref string value)
        {
            // No argument is read. The names are joined with commas and no spaces, e.g.
            // "Main,Check", and with no processes the result is empty.
            var list = VisionSystem.Processes.Select(process => process.Name).ToArray();
            value = string.Join(",", list);
            return ErrorCodes.NoError;
        }

        private ErrorCodes ProcessListProcess(ref string value)
        {
            // `value` first supplies the process name and is then overwritten with the tool list,
            // e.g. "Blob1,Edge2"; a process with no tools gives an empty string.
            var errorCode = DecodeCommandText<string>(ref value, out var processName);
            if (errorCode != ErrorCodes.NoError)
            {
                return errorCode;
            }

            var process = VisionSystem.Processes.FirstOrDefault(p => p.Name == processName);
            if (process == null)
            {
                return ErrorCodes.InvalidProcessName;
            }

            var list = process.VisionTools.Select(t => t.Name).ToArray();
            value = string.Join(",", list);

            return ErrorCodes.NoError;
        }
    }
}

using System;
                       
using Emgu.CV;
using ObmeRel.Utils;
using ObmeRel.System.Commands.ObjectFinder;
using System.IO;

namespace ObmeRel.Tools.Wrappers
{
    /// <summary>
    /// Represents a template that has been loaded into memory.
    /// Checks to see if the template has been modified and needs to be reloaded.
    /// </summary>
    internal class ObjectFinderTemplateInfo : IDisposable
    {
        /// <summary>
        /// Optional; a null log function means load exceptions are swallowed after setting the
        /// failure result.
        /// </summary>
        private Action<Exception> logFunction;
        private string templateFolder;
        private string lastLoadedTemplate;
        private DateTime lastLoadedTemplateFileAccessTime;
        private DateTime lastLoadedParameterFileAccessTime;

        public string TemplateName { get; private set; }

        public ObjectFinderTemplate Template { get; private set; }

        public ObjectFinderParameters Parameters { get; private set; }

        /// <summary>
        /// Creates a new instance of the ObjectFinderTemplateInfo class.
        /// Assumes the template has already been loaded.
        /// </summary>
        public ObjectFinderTemplateInfo(string templateFolder, string templateName, Action<Exception> logFunction)
        {
            this.templateFolder = templateFolder;
            this.TemplateName = templateName;
            this.logFunction = logFunction;
        }

        /// <summary>
        /// Checks to see if the template has been updated,
        /// and loads a new one if necessary.
        /// </summary>
        public bool Check()
        {
            //check for updates the template
            string templatePath = Path.Combine(this.templateFolder, this.TemplateName + ".template");
            // DirectoryInfo on a file path still reports the file's last write time; for a missing
            // path it returns a fixed placeholder time rather than throwing, so the File.Exists
            // check below is still needed.
            DateTime templateModifiedTime = new DirectoryInfo(templatePath).LastWriteTime;

            string parameterPath = Path.Combine(this.templateFolder, this.TemplateName + ".parameters");
            DateTime parameterModifiedTime = new DirectoryInfo(parameterPath).LastWriteTime;
            // Skip reloading only when the same template name was loaded and both file times match
            // what was recorded at that load.
            if (this.lastLoadedTemplate == TemplateName &&
                templateModifiedTime == this.lastLoadedTemplateFileAccessTime &&
                parameterModifiedTime == this.lastLoadedParameterFileAccessTime) return true;

            // A missing template or parameter file leaves the previously loaded Template and
            // Parameters in place and reports failure.
            if (!File.Exists(templatePath) || !File.Exists(parameterPath)) return false;

            //load template
            bool success = true;
            try
            {
                // The old template is disposed only after the new one loads, so if Load throws,
                // Template still refers to the previously loaded, usable object.
                ObjectFinderTemplate template = ObjectFinderTemplate.Load(templatePath);
                this.Template?.Dispose();
                this.Template = template;
                this.Parameters = ObjectFinderParameters.Load(parameterPath);
            }
            catch (Exception ex)
            {
                success = false;
                this.logFunction?.Invoke(ex);
            }
            // The recorded times are left unchanged on failure, so the next Check retries the
            // load.
            if (!success) return false;

            // Record what was loaded only after both loads succeed; these fields drive the early
            // return above.
            this.lastLoadedTemplate = TemplateName;
            this.lastLoadedTemplateFileAccessTime = templateModifiedTime;
            this.lastLoadedParameterFileAccessTime = parameterModifiedTime;
            return true;
        }

        /// <summary>
        /// Parameters is not disposed here; only the template is released.
        /// </summary>
        public void Dispose()
        {
            this.Template?.Dispose();
        }
    }
}

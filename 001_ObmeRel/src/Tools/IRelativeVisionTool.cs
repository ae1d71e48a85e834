using System;

namespace ObmeRel.Tools
{
    /// <summary>
    /// Implemented by tools that are placed relative to another tool, which is named by
    /// RelativeToolName.
    /// </summary>
    public interface IRelativeVisionTool
    {
        /// <summary>
        /// Name of a relative vision tool.
        /// </summary>
        String RelativeToolName { get; set; }
    }
}

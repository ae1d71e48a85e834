using System;
using Ralvenia.Common.Core.Logging;
using ObmeRel.System;
using ObmeRel.Utils;

namespace ObmeRel.Tools.Wrappers.Serialization
{
    /// <summary>
    /// Turns tools into .tool entries and back. A tool that implements ICustomSerialization writes
    /// and reads its own entry; for the others every visible, settable property with a text form
    /// is stored under its name.
    /// </summary>
    internal static class VisionToolSerializer
    {
        public static VisionToolSerializationEntry SerializeTool(IVisionTool tool)
        {
            var entry = new VisionToolSerializationEntry(tool.GetType().FullName);
            if (tool is ICustomSerialization custom)
            {
                custom.Save(entry);
                return entry;
            }

            foreach (var property in tool.GetType().GetProperties())
            {
                if (VisionToolUtils.HasText(property.PropertyType) && ReflectionUtils.FindProperty(tool, property.Name) == property)
                {
                    entry.AddProperty(property.Name, property.GetValue(tool));
                }
            }

            return entry;
        }

        /// <summary>
        /// Creates the tool the way VisionSystem.AddVisionTool does, on the entry's camera and with
        /// its name; the other properties follow in DeserializeProperties, once every tool exists.
        /// </summary>
        public static IVisionTool CreateTool(ILogService logService, VisionSystem visionSystem, VisionToolSerializationEntry entry)
        {
            var tool = (IVisionTool)Activator.CreateInstance(typeof(IVisionTool).Assembly.GetType(entry.TypeName, true));
            tool.InitializeHandles(visionSystem, logService, entry.GetPropertyValue<int>(nameof(IVisionTool.CameraNumber)));
            tool.InitToolProperties();
            tool.Name = entry.Name;
            return tool;
        }

        /// <summary>Sets the stored properties in their stored order; unknown names are skipped.</summary>
        public static void DeserializeProperties(IVisionTool tool, VisionToolSerializationEntry entry)
        {
            if (tool is ICustomSerialization custom)
            {
                custom.Load(entry);
                return;
            }

            foreach (var key in entry.Keys)
            {
                var property = ReflectionUtils.FindProperty(tool, key);
                property?.SetValue(tool, VisionToolUtils.FromText(entry.GetText(key), property.PropertyType));
            }
        }
    }
}

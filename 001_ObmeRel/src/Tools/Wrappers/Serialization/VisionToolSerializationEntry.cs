using System;
using System.Collections.Generic;
using Ralvenia.Common.Core.Serialization;
using Ralvenia.Common.Core.Util;

namespace ObmeRel.Tools.Wrappers.Serialization
{
    /// <summary>
    /// The content of one .tool file: the tool's type and its properties as invariant text, in the
    /// order they were added.
    /// </summary>
    public class VisionToolSerializationEntry
    {
        private const string ContainerName = "VisionTool";

        private readonly List<string> keys = new List<string>();
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public VisionToolSerializationEntry(string typeName)
        {
            TypeName = typeName;
        }

        /// <summary>Full name of the tool's class.</summary>
        public string TypeName { get; }

        /// <summary>The tool's name, from its Name property.</summary>
        public string Name => values.TryGetValue("Name", out var name) ? name : null;

        internal IEnumerable<string> Keys => keys;

        /// <summary>Adds a property, or replaces the value of one already added.</summary>
        public void AddProperty(string key, object value)
        {
            if (!values.ContainsKey(key))
            {
                keys.Add(key);
            }

            values[key] = VisionToolUtils.ToText(value);
        }

        /// <summary>The value of a property that was added; throws for an unknown key.</summary>
        public T GetPropertyValue<T>(string key)
        {
            return (T)VisionToolUtils.FromText(values[key], typeof(T));
        }

        internal string GetText(string key)
        {
            return values[key];
        }

        /// <summary>False when the text is not a tool entry.</summary>
        public static bool FromString(string text, out VisionToolSerializationEntry entry)
        {
            entry = null;
            try
            {
                SerializationContainer container = Serializer.FromString(text);
                if (container?.Name != ContainerName)
                {
                    return false;
                }

                var result = new VisionToolSerializationEntry(container.GetProperty("Type").GetAttribute<string>("Value"));
                int count = container.GetProperty("PropertyCount").GetAttribute<int>("Value");
                for (int i = 0; i < count; i++)
                {
                    SerializationProperty property = container.GetProperty("Property" + StringUtils.ToString(i));
                    result.keys.Add(property.GetAttribute<string>("Name"));
                    result.values[result.keys[i]] = property.GetAttribute<string>("Value");
                }

                entry = result;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override string ToString()
        {
            var container = new SerializationContainer(ContainerName);
            container.Add("Type").Add("Value", TypeName);
            container.Add("PropertyCount").Add("Value", StringUtils.ToString(keys.Count));
            for (int i = 0; i < keys.Count; i++)
            {
                SerializationProperty property = container.Add("Property" + StringUtils.ToString(i));
                property.Add("Name", keys[i]);
                property.Add("Value", values[keys[i]]);
            }

            return Serializer.ToString(container);
        }
    }
}

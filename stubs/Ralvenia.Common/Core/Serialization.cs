// Replacement for the maker's serialization document (containers of named properties with text attributes), written for this program.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Core.Errors;
using Ralvenia.Common.Core.Util;

namespace Ralvenia.Common.Core.Serialization
{
    /// <summary>A named property holding named attributes; values are kept as text and converted on read.</summary>
    public class SerializationProperty
    {
        internal SerializationProperty(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        internal List<KeyValuePair<string, string>> Attributes { get; } = new List<KeyValuePair<string, string>>();

        public void Add(string attribute, int value) => Add(attribute, StringUtils.ToString(value));

        public void Add(string attribute, string value) => Attributes.Add(new KeyValuePair<string, string>(attribute, value ?? string.Empty));

        /// <summary>Throws SerializationException (MissingProperty) when the attribute is absent.</summary>
        public T GetAttribute<T>(string attribute) => Find(attribute) is string text ? Parse<T>(text)
            : throw new SerializationException(ErrorCodes.MissingProperty, "Property " + Name + " has no attribute " + attribute);

        public T GetAttribute<T>(string attribute, T defaultValue) => Find(attribute) is string text ? Parse<T>(text) : defaultValue;

        private string Find(string attribute) => Attributes.Where(a => a.Key == attribute).Select(a => a.Value).FirstOrDefault();

        private static T Parse<T>(string text) => (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    /// <summary>A named document of properties, kept in the order they were added.</summary>
    public class SerializationContainer
    {
        public SerializationContainer(string name)
        {
            Name = name;
        }

        public string Name { get; }

        internal List<SerializationProperty> Properties { get; } = new List<SerializationProperty>();

        public SerializationProperty Add(string propertyName)
        {
            var property = new SerializationProperty(propertyName);
            Properties.Add(property);
            return property;
        }

        /// <summary>Throws SerializationException (MissingProperty) when the property is absent.</summary>
        public SerializationProperty GetProperty(string propertyName) => Properties.FirstOrDefault(p => p.Name == propertyName)
            ?? throw new SerializationException(ErrorCodes.MissingProperty, Name + " has no property " + propertyName);
    }

    /// <summary>
    /// Text form: the container name on the first line, then per property a "[name]" line followed by its
    /// "attribute=value" lines; backslash, CR and LF in values are written as \\, \r and \n.
    /// </summary>
    public static class Serializer
    {
        public static string ToString(SerializationContainer container)
        {
            var text = new StringBuilder().AppendLineWithUniformEnding(container.Name);
            foreach (var property in container.Properties)
            {
                text.AppendLineWithUniformEnding("[" + property.Name + "]");
                foreach (var attribute in property.Attributes)
                    text.AppendLineWithUniformEnding(attribute.Key + "=" + attribute.Value.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n"));
            }

            return text.ToString();
        }

        /// <summary>Throws SerializationException (InvalidConfiguration) on a line that is neither a property nor an attribute.</summary>
        public static SerializationContainer FromString(string text)
        {
            string[] lines = text.Replace("\r", string.Empty).Split('\n');
            var container = new SerializationContainer(lines[0]);
            SerializationProperty property = null;
            foreach (string line in lines.Skip(1).Where(l => l.Length > 0))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    property = container.Add(line.Substring(1, line.Length - 2));
                else if (property != null && equals > 0)
                    property.Add(line.Substring(0, equals), Regex.Replace(line.Substring(equals + 1), @"\\(.)",
                        m => m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value));
                else
                    throw new SerializationException(ErrorCodes.InvalidConfiguration, "Unreadable line in " + container.Name + ": " + line);
            }

            return container;
        }
    }
}

namespace Ralvenia.Common.Core.Errors
{
    /// <summary>Raised when a serialized document is unreadable or lacks a property or attribute.</summary>
    public class SerializationException : Exception
    {
        public SerializationException(ErrorCodes errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public ErrorCodes ErrorCode { get; }
    }
}

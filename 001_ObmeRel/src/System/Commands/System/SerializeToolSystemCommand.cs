/*
 * Answers get queries that describe vision tools through reflection: which tool classes exist, the
 * class of a named tool, a tool's property names, and details about one property. The per-tool
 * handlers decode the tool name, and for toolpropertyinfo also a property name, from value. They
 * then find the tool in VisionSystem.VisionTools and write their reply back into value as
 * space-separated text. GetToolPropertyInfo passes one StringBuilder through several Add helpers
 * in a fixed order, so Type always comes first, followed by the other segments whenever their
 * source exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using Ralvenia.Common.Communication.Protocols;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Util;
using ObmeRel.Tools;
using ObmeRel.Utils;
using Ralvenia.Common.Communication.Protocols.PVComm;


namespace ObmeRel.System.Commands.System
{
    internal class SerializeToolSystemCommand : PropertyQueryCommandBase
    {
        public SerializeToolSystemCommand(ILogService logService, VisionSystem visionSystem) : base(logService, visionSystem)
        {
            CommandNames = new string[] { "tooltypes", "tooltype", "toolproperties", "toolpropertyinfo" };
        }

        public override string GetHelpDescription(string property)
        {
            string description = base.GetHelpDescription(property);

            switch (property)
            {
                case "tooltypes":
                    {
                        description = "Returns the avalable tool types that can be created: system.tooltypes";
                        break;
                    }

                case "tooltype":
                    {
                        description = "Returns the type of the specified tool: system.tooltype {tool-name}";
                        break;
                    }

                case "toolproperties":
                    {
                        description = "Returns the properties available for a given tool type: : system.toolproperties {tool-name}";
                        break;
                    }

                case "toolpropertyinfo":
                    {
                        description = "Returns infomation about a specific tool property: system.toolpropertyinfo {tool-name} {property-name}";
                        break;
                    }
            }

            return description;
        }

        protected override ErrorCodes OnProcessGet(string property, ref string value)
        {
            // Stays SystemCommandNotFound when the property matches none of the cases below.
            ErrorCodes error = ErrorCodes.SystemCommandNotFound;

            switch (property)
            {
                case "tooltypes":
                    {
                        error = GetToolTypes(ref value);
                        break;
                    }

                case "tooltype":
                    {
                        error = GetToolType(ref value);
                        break;
                    }

                case "toolproperties":
                    {
                        error = GetToolProperties(ref value);
                        break;
                    }

                case "toolpropertyinfo":
                    {
                        error = GetToolPropertyInfo(ref value);
                        break;
                    }
            }

            return error;
        }

        private ErrorCodes GetToolTypes(ref string value)
        {
            // Scans every type in the executing assembly and keeps any that can be assigned to
            // IVisionTool except the interface itself; the query is lazy and runs when the loop
            // below enumerates it.
            IEnumerable<Type> toolTypes = Assembly
                .GetExecutingAssembly()
                .GetTypes()
                .Where(t => typeof(IVisionTool).IsAssignableFrom(t) && t != typeof(IVisionTool));

            List<string> visibleTools = new List<string>();

            foreach (Type toolType in toolTypes)
            {
                // A type with no BrowsableAttribute counts as visible; only an explicit
                // Browsable(false) hides it.
                bool isBrowseable = toolType.GetCustomAttribute<BrowsableAttribute>()?.Browsable ?? true;
                if (isBrowseable)
                {
                    visibleTools.Add(toolType.Name);
                }
            }

            // Short type names (no namespace) are joined with single spaces; with no matching
            // types the reply is an empty string.
            value = string.Join(" ", visibleTools);
            return ErrorCodes.Success;
        }

        private ErrorCodes GetToolType(ref string value)
        {
            string toolName;
            ErrorCodes error = DecodeCommandText(ref value, out toolName);
            if (error != ErrorCodes.Success)
            {
                return error;
            }

            // Tool names are compared exactly and case-sensitively; if several tools share a name,
            // the first one in VisionTools wins.
            IVisionTool visionTool = VisionSystem.VisionTools.FirstOrDefault(t => t.Name == toolName);
            if (visionTool == null)
            {
                return ErrorCodes.MissingVisionTool;
            }

            // Reports the runtime class of the tool by its short name.
            value = visionTool.GetType().Name;
            return ErrorCodes.Success;
        }

        private ErrorCodes GetToolProperties(ref string value)
        {
            string toolName;
            ErrorCodes error = DecodeCommandText(ref value, out toolName);
            if (error != ErrorCodes.Success)
            {
                return error;
            }

            IVisionTool visionTool = VisionSystem.VisionTools.FirstOrDefault(t => t.Name == toolName);
            if (visionTool == null)
            {
                return ErrorCodes.MissingVisionTool;
            }

            // ReflectionUtils.FindProperties decides which properties are listed; the names are
            // lowercased here, so the reply may differ in case from the declared names.
            IEnumerable<string> propertyNames = ReflectionUtils.FindProperties(VisionSystem, visionTool).Select(p => p.Name.ToLower());

            value = string.Join(" ", propertyNames);
            return ErrorCodes.Success;
        }

        private ErrorCodes GetToolPropertyInfo(ref string value)
        {
            string toolName;
            string propertyName;
            // This overload fills two outputs, the tool name and then the property name; a decode
            // failure returns before any lookup.
            ErrorCodes error = DecodeCommandText(ref value, out toolName, out propertyName);
            if (error != ErrorCodes.Success)
            {
                return error;
            }

            IVisionTool visionTool = VisionSystem.VisionTools.FirstOrDefault(t => t.Name == toolName);
            if (visionTool == null)
            {
                return ErrorCodes.MissingVisionTool;
            }

            // Both sides are lowercased before comparing, so the name is matched without regard to
            // case against the same set that toolproperties lists; 'Exposure', 'exposure' and
            // 'EXPOSURE' all match a property declared as Exposure.
            PropertyInfo property = ReflectionUtils.FindProperties(VisionSystem, visionTool).FirstOrDefault(p => p.Name.ToLower() == propertyName.ToLower());
            if (property == null)
            {
                return ErrorCodes.MissingProperty;
            }

            // Every segment appended below starts with a space, so the reply begins with one, e.g.
            // ' Type[Double] MinValue[0] MaxValue[10] ReadOnly[True]' for a range-limited
            // read-only double.
            StringBuilder builder = new StringBuilder();

            // Add property type
            builder.Append(" Type[" + property.PropertyType.Name + "]");

            // Add enumeration values (for enumeration types)
            if (property.PropertyType.IsEnum)
            {
                AddEnumerationValues(property.PropertyType, builder);
            }

            // Add range information
            AddRangeInformation(visionTool, property, builder);

            // Add the read only status
            AddReadOnlyInformation(property, builder);

            // Add general information
            AddDescriptionInformation(property, builder);

            value = builder.ToString();
            return ErrorCodes.Success;
        }

        private void AddEnumerationValues(Type propertyType, StringBuilder builder)
        {
            // Only the declared member names are reported, not their numeric values; an enum with
            // members A and B gives ' EnumValues[A B]'.
            string[] names = Enum.GetNames(propertyType);
            string nameList = string.Join(" ", names);
            builder.Append(" EnumValues[" + nameList + "]");
        }

        private void AddRangeInformation(IVisionTool visionTool, PropertyInfo property, StringBuilder builder)
        {
            // The range provider is looked up on the tool's class, with inherited attributes
            // included, not on the property, so one provider answers for every property of that
            // tool and is given the property name to tell them apart.
            RangeProviderAttribute providerAttribute = visionTool.GetType().GetCustomAttribute<RangeProviderAttribute>(true);
            if (providerAttribute == null)
            {
                return;
            }

            // A new provider is created on each call, which needs a constructor with no
            // parameters; a type that is not an IRangeProvider yields null from 'as', and the
            // range segments are left out.
            IRangeProvider rangeProvider = Activator.CreateInstance(providerAttribute.ProviderType) as IRangeProvider;
            if (rangeProvider == null)
            {
                return;
            }

            double min;
            // Each of the three range segments is written only when the provider's method returns
            // true for this property, so a provider can report a minimum without a maximum.
            if (rangeProvider.GetMin(VisionSystem, visionTool, property.Name, out min))
            {
                builder.Append(" MinValue[" + StringUtils.ToString(min) + "]");
            }

            double max;
            if (rangeProvider.GetMax(VisionSystem, visionTool, property.Name, out max))
            {
                builder.Append(" MaxValue[" + StringUtils.ToString(max) + "]");
            }

            bool canAutoSet;
            if (rangeProvider.GetAutoSet(VisionSystem, visionTool, property.Name, out canAutoSet))
            {
                builder.Append(" CanAutoSet[" + StringUtils.ToString(canAutoSet) + "]");
            }
        }

        private void AddReadOnlyInformation(PropertyInfo property, StringBuilder builder)
        {
            ReadOnlyAttribute roa = property.GetCustomAttribute<ReadOnlyAttribute>(true);
            // Without a ReadOnlyAttribute no ReadOnly segment is written at all; its absence is
            // not reported as False.
            if (roa == null)
            {
                return;
            }

            builder.Append(" ReadOnly[" + StringUtils.ToString(roa.IsReadOnly) + "]");
        }

        private void AddDescriptionInformation(PropertyInfo property, StringBuilder builder)
        {
            DescriptionAttribute descriptionAttribute = property.GetCustomAttribute<DescriptionAttribute>(true);
            if (descriptionAttribute != null)
            {
                // The description text is inserted as is, so any spaces or brackets it contains
                // appear inside the brackets.
                builder.Append(" Description[" + descriptionAttribute.Description + "]");
            }

            CategoryAttribute categoryAttribute = property.GetCustomAttribute<CategoryAttribute>(true);
            if (categoryAttribute != null)
            {
                builder.Append(" Category[" + categoryAttribute.Category + "]");
            }
        }
    }
}

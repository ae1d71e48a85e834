/*
 * Walks the graph of tools linked through RelativeToolList. vsCheckCircularLink searches
 * depth-first for a tool with a given name and runtime type, and GetReferences collects the tools
 * reachable from a starting set, breadth-first.
 */
namespace ObmeRel.Utils
{
    using ObmeRel.Tools;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Text;

    internal static class ReferenceUtils
    {
        /// <summary>
        /// Returns true when vsTool, or any tool reached recursively through RelativeToolList, has
        /// the given name and exactly the given runtime type; a null name counts as empty, and a
        /// derived type does not match. It returns at the first match.
        /// </summary>
        public static bool vsCheckCircularLink(ref IVisionTool vsTool, string toolName, Type toolType)
        {
            if ((vsTool.Name ?? "") == (toolName ?? "") && vsTool.GetType() == toolType)
                return true;
            else
            {
                foreach (IVisionTool relativeTool in vsTool.RelativeToolList)
                {
                    IVisionTool relative = relativeTool;
                    if (vsCheckCircularLink(ref relative, toolName, toolType))
                        return true;  // found circular referencing
                }
            }
            return false;    // not found circular referencing
        }

        public static IVisionTool[] GetReferences(IVisionTool visionTool)
        {
            return GetReferences(new IVisionTool[] { visionTool });
        }

        /// <summary>
        /// Results list the starting tools first, then their relatives level by level; entries that
        /// are not IVisionTool are skipped.
        /// </summary>
        public static IVisionTool[] GetReferences(IEnumerable<IVisionTool> visionTools)
        {
            List<IVisionTool> results = new List<IVisionTool>();
            Queue<IVisionTool> tempQueue = new Queue<IVisionTool>();
            
            foreach (IVisionTool visionTool in visionTools)
            {
                tempQueue.Enqueue(visionTool);
            }

            while (tempQueue.Count > 0)
            {
                IVisionTool visionTool = tempQueue.Dequeue();

                // Contains uses the tools' equality, so a tool reached by two paths is listed
                // once, at its first position.
                if(results.Contains(visionTool) == false)
                {
                    results.Add(visionTool);
                }

                foreach(object child in visionTool.RelativeToolList)
                {
                    IVisionTool childTool = child as IVisionTool;
                    if (childTool != null)
                    {
                        tempQueue.Enqueue(childTool);
                    }
                }
            }

            return results.ToArray();
        }
    }
}

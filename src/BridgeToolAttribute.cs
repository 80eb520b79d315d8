using System;

namespace ValPerfMonitor
{
    /// <summary>Marks a method offered as a tool, with its name and what it does.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class BridgeToolAttribute : Attribute
    {
        public BridgeToolAttribute(string name, string description)
        {
            Name = name;
            Description = description;
        }

        /// <summary>
        /// Set once by the constructor and kept exactly as given.
        /// </summary>
        public string Name { get; }
        public string Description { get; }
    }
}

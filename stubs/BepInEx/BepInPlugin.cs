// Stand-in for BepInEx's BepInPlugin attribute and PluginInfo: a plug-in class's GUID, name and
// version, and what the chainloader knows of a plug-in it found (metadata, DLL, instance).
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        /// <param name="GUID">unique id of the plug-in, e.g. "author.ModName"</param>
        /// <param name="Name">its display name</param>
        /// <param name="Version">its version, e.g. "1.2.3"</param>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version parsed;
            this.Version = System.Version.TryParse(Version, out parsed) ? parsed : null;
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        /// <summary>The version; null when the text given is not a version.</summary>
        public Version Version { get; protected set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        /// <summary>The created plug-in; null until the chainloader has created it (or when that failed).</summary>
        public BaseUnityPlugin Instance { get; internal set; }
        /// <summary>Full path of the DLL the plug-in came from.</summary>
        public string Location { get; internal set; }
        internal Type Type { get; set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }
}

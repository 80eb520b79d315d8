// Stand-in for BepInEx's BaseUnityPlugin: the MonoBehaviour every plug-in derives from. When created
// it takes its [BepInPlugin] metadata, a log source named after the plug-in and its config file
// BepInEx/config/<GUID>.cfg.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin), false);
            if (metadata == null)
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it has no [BepInPlugin] attribute");

            // The chainloader filled in the plug-in's info before creating it; a plug-in made another
            // way gets its own.
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out info) || info.Type != GetType())
            {
                string location = null;
                try { location = GetType().Assembly.Location; } catch { }
                info = new PluginInfo { Metadata = metadata, Location = location, Type = GetType() };
            }
            info.Instance = this;
            Info = info;

            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        /// <summary>What the chainloader knows of this plug-in (metadata, DLL, instance).</summary>
        public PluginInfo Info { get; }

        /// <summary>The plug-in's log source, named after the plug-in.</summary>
        protected ManualLogSource Logger { get; }

        /// <summary>The plug-in's settings, BepInEx/config/&lt;GUID&gt;.cfg.</summary>
        public ConfigFile Config { get; }
    }
}

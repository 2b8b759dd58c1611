// Stand-in for BepInEx 5 (BepInEx.Bootstrap): the table of loaded plugins by GUID, and the chainloader's loading of
// one plugin: its PluginInfo enters the table, then the plugin is added to the manager GameObject (Awake runs there).
using System;
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static BaseUnityPlugin LoadPlugin(Type pluginType, UnityEngine.GameObject manager)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            var info = new PluginInfo { Metadata = metadata, Location = pluginType.Assembly.Location };
            PluginInfos[metadata.GUID] = info;
            info.Instance = (BaseUnityPlugin)manager.AddComponent(pluginType);
            return info.Instance;
        }
    }
}

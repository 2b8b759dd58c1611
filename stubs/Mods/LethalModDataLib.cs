// Stand-in for LethalModDataLib (MaxWasUnavailable.LethalModDataLib): ModDataAttributeCollector. The 4-argument
// RegisterModDataAttributes registers one type of a plugin (kept in Registered as "guid/type"); the one without
// arguments registers every type of every loaded plugin's assembly, reading each PluginInfo's Instance, so an entry
// without one throws NullReferenceException.
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;

namespace LethalModDataLib.Features
{
    public static class ModDataAttributeCollector
    {
        public static readonly List<string> Registered = new List<string>();

        public static void RegisterModDataAttributes()
        {
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                foreach (var type in info.Instance.GetType().Assembly.GetTypes())
                    RegisterModDataAttributes(info.Metadata.GUID, type, null, null);
            }
        }

        public static void RegisterModDataAttributes(string guid, Type type, object instance, string keySuffix)
        {
            Registered.Add(guid + "/" + type.FullName);
        }
    }
}

// Stand-in for BepInEx's chainloader: loads the plug-in assemblies and adds each [BepInPlugin] class on its own GameObject.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource _log = new ManualLogSource("BepInEx");

        public static void Start(string pluginFolder)
        {
            if (!Directory.Exists(pluginFolder)) return;
            // This stub loads only the folder's top-level DLLs, whereas BepInEx also searches
            // subfolders.
            foreach (string dll in Directory.GetFiles(pluginFolder, "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(dll).GetTypes();
                }
                catch (Exception e)
                {
                    _log.LogWarning($"Não foi possível ler {Path.GetFileName(dll)}: {e.Message}");
                    continue;
                }
                foreach (Type type in types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                {
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                    if (meta == null) continue;
                    _log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                    try
                    {
                        // This stub gives each plug-in its own GameObject, whereas BepInEx adds
                        // all plug-ins to one shared manager object.
                        var go = new GameObject(meta.Name);
                        UnityEngine.Object.DontDestroyOnLoad(go);
                        go.AddComponent(type);
                    }
                    catch (Exception e)
                    {
                        _log.LogError($"Error loading [{meta.Name} {meta.Version}]: {e}");
                    }
                }
            }
        }
    }
}

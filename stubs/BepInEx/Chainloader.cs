// Stand-in for the loader's start-up: finds the plug-in classes in an assembly and adds each to a
// manager object that survives scene loads, as the loader does when the game starts.
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    // The config goes under BepInEx/config beside the plug-in unless the host names a folder.
    public static BaseUnityPlugin Load(string dllPath, string configPath = null)
    {
        Paths.ConfigPath = configPath ?? Path.Combine(Path.GetDirectoryName(dllPath), "BepInEx", "config");
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        BaseUnityPlugin first = null;
        foreach (var t in Assembly.LoadFrom(dllPath).GetTypes())
            if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                first ??= (BaseUnityPlugin)manager.AddComponent(t);
        return first;
    }
}

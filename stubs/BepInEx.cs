// Stand-in for the BepInEx 5 loader's plug-in API, and for HarmonyX's Harmony.PatchAll(Type), which
// the real Lib.Harmony lacks.
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace BepInEx
{
[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public string GUID, Name, Version;
    public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
}

public class BaseUnityPlugin : UnityEngine.MonoBehaviour
{
    protected ManualLogSource Logger { get; }
    protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
}
}

namespace BepInEx.Logging
{
public class ManualLogSource
{
    public string SourceName;
    public ManualLogSource(string sourceName) => SourceName = sourceName;
    public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
}
}

namespace HarmonyLib
{
public static class HarmonyXExtensions
{
    /// <summary>
    /// Applies each [HarmonyPatch] target of each method of the type as a patch of its own: a
    /// prefix where [HarmonyPrefix] says so, else a postfix. Lib.Harmony's own class processor would
    /// merge a method's several targets into one.
    /// </summary>
    public static void PatchAll(this Harmony harmony, Type type)
    {
        foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            foreach (var patch in method.GetCustomAttributes<HarmonyPatch>())
            {
                var target = AccessTools.Method(patch.info.declaringType, patch.info.methodName);
                var hook = new HarmonyMethod(method);
                if (method.IsDefined(typeof(HarmonyPrefix))) harmony.Patch(target, prefix: hook);
                else harmony.Patch(target, postfix: hook);
            }
    }
}
}

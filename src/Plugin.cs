/*
 * Registers the mod with BepInEx and, on load, applies the Harmony patches declared in three
 * classes, then logs that loading finished.
 */
using BepInEx;
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace RealisticBloomAndFlares
{
[BepInPlugin("com.bradano.RealisticBloomAndFlares", "RealisticBloomAndFlares", "3.1.0")]
public class Plugin : BaseUnityPlugin
{
    private void Awake()
    {
        var harmony = new Harmony("com.bradano.RealisticBloomAndFlares");
        // PatchAll with a type applies only that class's patches, so a new patch class must be
        // listed here.
        harmony.PatchAll(typeof(AtmosphereAndFX));
        harmony.PatchAll(typeof(RagdollManager));
        harmony.PatchAll(typeof(TerminalLiveScreen));
        Logger.LogInfo("RealisticBloomAndFlares (v3.1.0 Live Terminal Screen) загружен!");
    }
}
}

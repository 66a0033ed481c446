using HarmonyLib;
using UnityEngine;

namespace RealisticBloomAndFlares
{
/// <summary>
/// Keeps the ship terminal's screen live while nobody uses it, so it goes on showing its last text
/// instead of going dark. All state is static and lives across scenes.
/// </summary>
public class TerminalLiveScreen
{
    private static Terminal terminal;

    [HarmonyPatch(typeof(Terminal), "Start")]
    [HarmonyPostfix]
    private static void OnTerminalStart(Terminal __instance)
    {
        terminal = __instance;
    }

    /// <summary>
    /// Called every frame of a round. The game switches the screen's canvas object off when the
    /// player leaves the terminal; it is switched on again while the terminal is idle.
    /// </summary>
    public static void Tick()
    {
        if (terminal == null || terminal.terminalInUse) return;
        GameObject screen = terminal.terminalUIScreen.gameObject;
        if (!screen.activeSelf) screen.SetActive(true);
    }
}
}

using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace RealisticBloomAndFlares
{
/// <summary>
/// Puts far-off ragdolls to sleep, so bodies out of the local player's sight stop simulating. All
/// state is static and lives across scenes.
/// </summary>
public class RagdollManager
{
    private static readonly List<DeadBodyInfo> Ragdolls = new List<DeadBodyInfo>();

    [HarmonyPatch(typeof(DeadBodyInfo), "Start")]
    [HarmonyPostfix]
    private static void OnRagdollStart(DeadBodyInfo __instance)
    {
        Ragdolls.Add(__instance);
    }

    /// <summary>
    /// Called every frame of a round. Destroyed ragdolls are dropped; the parts of one more than 40
    /// units from the player, the spot glare's reach, are put to sleep, and nearer ones are left to
    /// physics.
    /// </summary>
    public static void Tick(PlayerControllerB localPlayer)
    {
        Ragdolls.RemoveAll(r => r == null);
        Vector3 playerPos = localPlayer.transform.position;
        foreach (var ragdoll in Ragdolls)
        {
            if ((ragdoll.transform.position - playerPos).sqrMagnitude <= 40f * 40f) continue;
            foreach (var part in ragdoll.bodyParts) part.Sleep();
        }
    }
}
}

/*
 * Harmony prefixes that freeze parts of the game around the open minigame. A prefix that returns
 * false skips the original method. While the manager reports IsOpen, local player input and camera
 * updates stop; menu updates stop while SuppressMenu is set; and losing the local player closes
 * the manager.
 */
using HarmonyLib;
using UnityEngine;

namespace BoozeVasya.Integration;

[HarmonyPatch(typeof(PlayerController), "TakeInput")]
internal static class ControllerInputPatch
{
    private static bool Prefix(PlayerController __instance, ref bool __result)
    {
        // Controllers that belong to other players run normally, and so does every controller
        // while the minigame is closed.
        if (BoozeVasyaPlugin.Manager?.IsOpen != true || __instance.GetComponent<Player>() != Player.m_localPlayer)
        {
            return true;
        }

        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
internal static class CameraInputPatch
{
    private static bool Prefix() => BoozeVasyaPlugin.Manager?.IsOpen != true;
}

[HarmonyPatch(typeof(Menu), "Update")]
internal static class EscapeMenuPatch
{
    private static bool Prefix() => BoozeVasyaPlugin.Manager?.SuppressMenu != true;
}

[HarmonyPatch(typeof(Player), "OnDestroy")]
internal static class PlayerDestroyedPatch
{
    private static void Prefix(Player __instance)
    {
        if (__instance == Player.m_localPlayer)
        {
            BoozeVasyaPlugin.Manager?.Close();
        }
    }
}

using HarmonyLib;
using UnityEngine;

namespace OdinsLatch
{
    /// <summary>
    /// The one hook there is: a player using a door. The prefix records the door's state before the use, the postfix hands it to the latch.
    ///
    /// Hold-to-use, a failed use, a door someone else used, and a use from the mod's own hand are ignored.
    /// </summary>
    [HarmonyPatch(typeof(Door), "Interact")]
    internal static class DoorInteractPatch
    {
        /// <summary>
        /// Read before the original runs, since Interact changes the state.
        /// </summary>
        private static void Prefix(Door __instance, out int __state)
        {
            __state = Latch.StateOf(__instance);
        }

        private static void Postfix(Door __instance, Humanoid character, bool hold, bool __result, int __state)
        {
            // Only a completed tap by the local player counts.
            if (!__result || hold || character == null || character != Player.m_localPlayer)
            {
                return;
            }
            // Uses made by the latch itself must not start watching the door again.
            if (Latch.Instance == null || Latch.Instance.Closing)
            {
                return;
            }
            Latch.Instance.OnUsed(__instance, __state);
        }
    }
}

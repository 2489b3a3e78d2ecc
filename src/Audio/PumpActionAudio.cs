/*
 * Adds pump-action audio to shotgun reloads by patching the player's minor-action queue. After a
 * reload is queued, reload actions for shotguns that have not started get the pump-open start
 * effect. Before each queue update, the finish patch records the head action if it is a shotgun
 * reload. Afterwards it plays the pump-close effect if that action ran to completion.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicGuns;

[HarmonyPatch(typeof(Player), nameof(Player.QueueReloadAction))]
internal static class PumpReloadStartPatch
{
    private static void Postfix(List<Player.MinorActionData> ___m_actionQueue)
    {
        foreach (Player.MinorActionData action in ___m_actionQueue)
            if (action.m_type == Player.MinorActionData.ActionType.Reload && action.m_time == 0f && LongGuns.IsShotgun(action.m_item))
            { action.m_startEffect = FirearmAudio.PumpOpenEffect; action.m_doneAnimation = string.Empty; }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.UpdateActionQueue))]
internal static class PumpReloadFinishPatch
{
    private static void Prefix(List<Player.MinorActionData> ___m_actionQueue, out Player.MinorActionData? __state)
    {
        __state = ___m_actionQueue.Count > 0 ? ___m_actionQueue[0] : null;
        // Anything other than a shotgun reload at the queue head clears the state, so the postfix
        // does nothing.
        if (__state is not null && (__state.m_type != Player.MinorActionData.ActionType.Reload || !LongGuns.IsShotgun(__state.m_item))) __state = null;
    }
    private static void Postfix(Player __instance, Player.MinorActionData? __state, List<Player.MinorActionData> ___m_actionQueue)
    {
        // The close sound also needs the same weapon still in hand and loaded, so switching
        // weapons mid-reload stays silent.
        if (__state is not null && Completed(__state.m_time, __state.m_duration, ___m_actionQueue.Contains(__state))
            && __instance.GetCurrentWeapon() == __state.m_item && __instance.IsWeaponLoaded())
            FirearmAudio.PumpCloseEffect?.Create(__instance.GetCenterPoint(), Quaternion.identity);
    }
    /// <summary>
    /// For example, elapsed 1.9 s against a duration of 1.8 s with the action gone gives true. An
    /// action removed at 0.5 s, as when a reload is cancelled, gives false.
    /// </summary>
    internal static bool Completed(float elapsed, float duration, bool stillQueued) => elapsed > duration && !stillQueued;
}

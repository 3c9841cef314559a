/*
 * Runs after the game collects the new item ids from a crafted use and sends the furniture
 * packages that no open order needs to the entryway. Apply installs AfterCollect as a Harmony
 * postfix. AfterCollect checks its inputs and catches errors. Deliver filters the result into Crafted, lets
 * CraftedToDoor.Pick fill Send using IsWantedByCommission, calls the game's entrance unpack, and
 * removes from the result the ids that left the bag. Crafted and Send are static and cleared at
 * the start of each Deliver, so their contents are only meaningful within one call.
 */
using System;
using System.Collections.Generic;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.SLM;
using HarmonyLib;
using UnpackAll.Core;

namespace UnpackAll.Adapters;

/// <summary>
/// Sends crafted furniture packages that no open order asks for straight to the entryway.
///
/// After the tool table's <c>CollectNewItemIds</c>, the furniture packages among the new items are
/// picked by <see cref="UnpackAll.Core.CraftedToDoor"/>, handed to the game's
/// <c>UnpackPackagesToEntrance</c>, and the ones that left the bag are taken out of the result.
/// Anything that is not a furniture package is never touched.
/// </summary>
internal static class CraftedDelivery
{
    /// <summary>Where an order is once everything has been handed over.</summary>
    private const int DoneState = 3;

    /// <summary>
    /// Reused for every craft: the furniture packages found, and the ids picked to send.
    /// </summary>
    private static readonly List<CraftedPackage> Crafted = [];
    /// <summary>
    /// Filled by CraftedToDoor.Pick; after that, Deliver only reads it.
    /// </summary>
    private static readonly List<long> Send = [];

    // One delegate, made once, rather than one per craft.
    private static readonly Func<int, bool> IsWanted = IsWantedByCommission;

    /// <summary>
    /// Both start as no-ops, so calling them before Apply has run does nothing.
    /// </summary>
    private static Action<string> _log = _ => { };
    private static Action<string> _detail = _ => { };

    /// <summary>
    /// Whether crafted furniture is sent to the entryway at all.
    /// </summary>
    /// <remarks>
    /// Volatile because it is set by the settings and read in the Harmony postfix.
    /// </remarks>
    public static volatile bool IsOn = true;

    /// <summary>
    /// Installs the patch on <c>ToolTableManager.CollectNewItemIds</c>.
    /// </summary>
    /// <param name="harmony">The mod's open harmony instance.</param>
    /// <param name="log">Receives the one-time statement that delivery is on.</param>
    /// <param name="detail">The mod's own log file; receives a line per craft while on.</param>
    public static void Apply(Harmony harmony, Action<string> log, Action<string> detail)
    {
        _log = log;
        _detail = detail;
        // A failed method lookup or patch is logged and swallowed, so the mod keeps running and
        // crafted furniture stays in the bag.
        try
        {
            _ = harmony.Patch(AccessTools.Method(typeof(ToolTableManager), nameof(ToolTableManager.CollectNewItemIds)),
                postfix: new HarmonyMethod(typeof(CraftedDelivery), nameof(AfterCollect)));
            log("crafted furniture packages can go to the entryway");
        }
        catch (Exception error)
        {
            log("could not hook ToolTableManager.CollectNewItemIds, crafted furniture stays in your bag: " + error.Message);
        }
    }

    /// <summary>
    /// Crafted packages the mod has sent to the entryway since the session last looked, counted from
    /// the ones that left the bag.
    /// </summary>
    private static int _sentSinceLastLook;

    /// <summary>
    /// Takes and zeroes the count built up since the last look.
    /// </summary>
    public static int TakeSent()
    {
        // Returns the count and restarts it from zero, so two looks in a row might give 3 and then
        // 0.
        int sent = _sentSinceLastLook;
        _sentSinceLastLook = 0;
        return sent;
    }

    /// <summary>
    /// Set on the first exception and never cleared, so only the session's first failure is logged
    /// and later ones return silently.
    /// </summary>
    private static bool _hasReportedFailure;

    /// <summary>
    /// Postfix on <c>CollectNewItemIds(itemConfigId, result)</c>: hands the crafted furniture packages
    /// to <see cref="Deliver"/> while delivery is on, and reports a failure once.
    ///
    /// <c>result</c> is the same collection the game fills and returns, so removing from it stops the
    /// game from handling what the mod sent.
    /// </summary>
    /// <param name="itemConfigId">The config id the crafted use was for.</param>
    /// <param name="result">The new item ids the game collected; sent packages are removed from it.</param>
    private static void AfterCollect(int itemConfigId, Il2CppSystem.Collections.Generic.List<long>? result)
    {
        // Skips all work when delivery is off or nothing was collected, before any game singleton
        // is touched.
        if (!IsOn || result == null || result.Count == 0)
            return;
        try
        {
            Deliver(itemConfigId, result);
        }
        catch (Exception error)
        {
            if (_hasReportedFailure)
                return;
            _hasReportedFailure = true;
            _log("sending crafted furniture to the entryway failed, the packages stay in the bag (reported once): " + error);
        }
    }

    /// <summary>
    /// Picks the furniture packages in one crafted-use result to send to the entryway, sends them, and
    /// removes the ones that left the bag from the result.
    /// </summary>
    /// <param name="itemConfigId">The config id the crafted use was for.</param>
    /// <param name="result">The new item ids the game collected; sent packages are removed from it.</param>
    private static void Deliver(int itemConfigId, Il2CppSystem.Collections.Generic.List<long> result)
    {
        // Both managers come from the battle world. If the world or either manager is missing, the
        // result is left untouched.
        BattleLogicWorld? world = GameSingleton.Existing<BattleLogicWorld>();
        ItemManager? items = world?._ItemManager;
        ToolTableManager? tables = world?._ToolTableManager;
        if (items == null || tables == null)
            return;
        // Cleared first because both lists are static and still hold the previous craft's entries.
        Crafted.Clear();
        Send.Clear();
        for (int i = 0; i < result.Count; i++)
        {
            long itemId = result[i];
            ItemData? data = items.GetItemData(itemId);
            // Only ids that have item data and whose config is a furniture package are kept. Any
            // other id stays in the result for the game.
            if (data != null && ToolTableManager.IsFurniturePackageItem(data.ItemConfigId))
                Crafted.Add(new CraftedPackage(itemId, data.ItemConfigId));
        }
        // The entryway's free room goes to Pick and into the diagnostic line.
        int room = tables.GetEntranceRoom();
        CraftedToDoor.Pick(
            IsOn,
            Crafted,
            IsWanted,
            room,
            Send);
        // When nothing is picked, this logs and returns without calling the game, so the result
        // stays exactly as collected.
        if (Send.Count == 0)
        {
            _detail($"crafted config {itemConfigId}: {Crafted.Count} package(s), entryway room {room}, none sent");
            return;
        }
        // Copied into a new game-side list because the game's method takes its own list type
        // rather than the managed Send.
        var onlySent = new Il2CppSystem.Collections.Generic.List<long>();
        foreach (long id in Send)
            onlySent.Add(id);
        // taken is only logged. What counts as sent is decided below, by which ids lost their item
        // data.
        int taken = tables.UnpackPackagesToEntrance(onlySent);
        int removed = 0;
        // An id whose item data is gone has left the bag, so only those ids are removed from the
        // result and counted. Ids the game did not take stay for its normal handling. For example,
        // if Send holds 3 ids and two vanish, removed is 2.
        foreach (long id in Send)
            if (items.GetItemData(id) == null)
            {
                _ = result.Remove(id);
                removed++;
            }
        _sentSinceLastLook += removed;
        _detail($"crafted config {itemConfigId}: {Crafted.Count} package(s), entryway room {room}, sent {Send.Count}, game delivered {taken}, {removed} left the bag");
    }

    /// <summary>
    /// Whether an unfinished order asks for furniture of this config.
    /// </summary>
    /// <param name="itemConfigId">The crafted package's own config id.</param>
    private static bool IsWantedByCommission(int itemConfigId)
    {
        // Any missing link from the world down to the requests means no order wants the package.
        Il2CppSystem.Collections.Generic.List<AidRequestSave>? requests = GameSingleton.Existing<BattleLogicWorld>()?._AidPlatformManager?.data?.Requests;
        if (requests == null)
            return false;
        for (int r = 0; r < requests.Count; r++)
        {
            AidRequestSave? request = requests[r];
            // Skips empty slots, finished orders and orders without demands.
            if (request == null || request.State == DoneState || request.Demands == null)
                continue;
            Il2CppSystem.Collections.Generic.List<AidDemandSave> demands = request.Demands;
            for (int d = 0; d < demands.Count; d++)
            {
                AidDemandSave? demand = demands[d];
                // A demand counts only if it names an item, is not yet fully paid (for example
                // Paid 1 of Need 3), and the game's matcher accepts this config.
                if (demand != null && demand.ItemId > 0 && demand.Paid < demand.Need &&
                    AidPlatformManager.IsDemandItemMatch(demand.ItemId, itemConfigId))
                {
                    // The first match is enough; the remaining requests are not scanned.
                    return true;
                }
            }
        }
        return false;
    }
}

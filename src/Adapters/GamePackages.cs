/*
 * Reads, moves and queues the game's unpackable packages for the leading character. Every game
 * call becomes a plain result, so a fault turns into a zero, a null, a false or a NotReady value
 * and is logged once per kind. Read builds the round's stock from the bag, the home floor and,
 * when the open windows allow, home storages, and it resets the per-round state: the storage owner
 * map, the lined-up configs and the cached press point. PickUp and TakeFromStorage then bring
 * packages into the bag; TakeFromStorage relies on the owner map that the last Read filled, so
 * Read must come first. TryQueue lines each package up at the nearest package point, TryStart runs
 * the queue, and UsesInQueue, LookAtStarted and QueueLine read back what the game holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnpackAll.Core;

namespace UnpackAll.Adapters;

/// <summary>
/// The reading and queueing behind <see cref="IPackageGame"/>.
/// </summary>
internal sealed partial class GamePackages : IPackageGame
{
    /// <summary>
    /// Receives the summaries, mismatches and once-only fault reports; _detail receives one line
    /// per package handled.
    /// </summary>
    private readonly Action<string> _log;
    private readonly Action<string> _detail;

    /// <summary>
    /// Keys of fault kinds and notices already logged. ReportOnce, LogOnce and PickupId add to it
    /// and skip logging when the key is already there, so each kind is logged at most once for the
    /// life of this instance; nothing clears it.
    /// </summary>
    private readonly HashSet<string> _reportedFailures = new();
    /// <summary>
    /// Maps a storage package's item id to the instance id of the furniture holding it.
    /// ReadStorages fills it and every read clears it first, so TakeFromStorage only acts on
    /// packages from the most recent read.
    /// </summary>
    private readonly Dictionary<long, long> _storageOwners = new();
    /// <summary>
    /// Config id to its use action, or null for a config that is not an unpackable package; null
    /// results are cached too, so a non-package config is looked up only once.
    /// </summary>
    private readonly Dictionary<int, int?> _unpackActions = new();
    /// <summary>
    /// Config ids sent by TryQueue since the last read; a set, so queuing two stacks of one config
    /// records it once.
    /// </summary>
    private readonly HashSet<int> _linedUpConfigs = new();

    // The window system's types to ask about, built on the first call.
    private static Il2CppSystem.Type[] _otherPanels;
    private static Il2CppSystem.Type _bagPanel;
    private static Il2CppSystem.Type _bagScreenState;

    // The config the unpack-action cache was built against, and the press point resolved for
    // this round: the cache is dropped the moment the config instance changes.
    private nint _knownConfig;
    private Vector3? _pressPoint;
    /// <summary>
    /// Kept apart from _pressPoint because null is a valid resolved result (no package point at
    /// all); the flag tells "not resolved yet" from "resolved to nothing".
    /// </summary>
    private bool _hasPressPoint;

    public GamePackages(Action<string> log, Action<string> detail)
    {
        _log = log;
        _detail = detail;
    }

    /// <summary>
    /// When false, ReadStorageAccess returns Off without touching the window system, and the read
    /// holds no storage packages.
    /// </summary>
    public bool IncludeStorages { get; set; }

    /// <summary>Reads the packages the game would unpack right now; faults survive as text.</summary>
    public PackageRead Read()
    {
        // Any throw from the whole read, including the per-source reads, ends as NotReady with the
        // read-failed text; the state ReadStock reset before the throw stays reset.
        try
        {
            return ReadStock();
        }
        catch (Exception ex)
        {
            ReportOnce("read", ex);
            return new PackageRead.NotReady(Texts.ReadFailed);
        }
    }

    /// <summary>
    /// Takes a package off the floor. Reads back what the game kept rather than what it returned.
    /// </summary>
    public int PickUp(Package floorPackage)
    {
        try
        {
            // Any missing piece of the world means nothing was picked up, reported as 0.
            var world = GameSingleton.Existing<BattleLogicWorld>();
            var drops = world?._DropItemManager;
            var character = world?._AgentManager?.GetLeadingRole();
            if (drops is null || character is null)
                return 0;

            // picked is the game's own count; it is only compared below and never becomes the
            // result.
            var accepted = drops.TryPickupItem(floorPackage.ItemId, character.InstanceId, out int picked, false);
            var drop = drops.FindDropItem(floorPackage.ItemId);
            var inBag = drop is not null && drop.HasItem ? drop.Item.ItemCount : 0;
            // The drop is looked up again by the same id after the pickup, and what still sits in
            // it is subtracted from the count the read saw. A package read with 5 units that now
            // holds 2 gives 3 taken; a drop that is gone gives all 5; a drop that grew past 5
            // gives 0 by the clamp.
            var taken = Math.Max(0, floorPackage.Count - inBag);

            // Logged, because the count this command reports would otherwise disagree quietly
            // with what the game says it picked up.
            if (taken != picked || !accepted && taken != 0)
                _log($"PICKUP MISMATCH floor package {floorPackage.ItemId}: taken {taken}, picked {picked}, accepted {accepted}");

            _detail($"picked up floor package {floorPackage.ItemId} (config {floorPackage.ConfigId}): {taken} of {floorPackage.Count}");
            return taken;
        }
        catch (Exception ex)
        {
            ReportOnce("floor pickup", ex);
            return 0;
        }
    }

    /// <summary>
    /// Moves a package from its storage into the bag.
    /// </summary>
    /// <param name="storagePackage">
    /// One entry, not a count: the move carries the package's id, which is per stack, so a storage
    /// with two stacks is two packages here and two calls to this.
    /// </param>
    /// <remarks>
    /// The move is <c>ItemManager.TryQuickMoveItem(id, storageId, bagId, true, false)</c>.
    /// </remarks>
    public int TakeFromStorage(Package storagePackage)
    {
        try
        {
            var world = GameSingleton.Existing<BattleLogicWorld>();
            var items = world?._ItemManager;
            var character = world?._AgentManager?.GetLeadingRole();
            // A package whose item id is not in the owner map, such as a bag or floor package or
            // one not seen by the last read, is skipped with 0.
            if (items is null || character is null
                || !_storageOwners.TryGetValue(storagePackage.ItemId, out var storageId))
                return 0;

            // Read before the move so the units that actually moved can be reported, and only for
            // a stack still in this storage.
            var stack = items.GetItemData(storagePackage.ItemId);
            if (stack is null || stack.OwnerId != storageId || stack.ItemCount <= 0)
                return 0;

            var before = stack.ItemCount;
            // The character's instance id serves as the bag id, the same id ReadBag is given for
            // the bag.
            var accepted = QuickMoveToBag(items, storagePackage.ItemId, storageId, character.InstanceId);

            // Read back rather than trusting the return. A vanished stack reads as fully moved,
            // which is what removal means.
            var now = items.GetItemData(storagePackage.ItemId);
            // A stack that is now owned elsewhere, such as the bag after a whole move, counts as
            // nothing remaining. With 10 units before and 4 still in the storage after a partial
            // move, 6 moved; a stack still in the storage that grew gives 0 by the clamp.
            var remaining = now is not null && now.OwnerId == storageId
                ? Math.Max(0, now.ItemCount)
                : 0;
            var moved = Math.Max(0, before - remaining);

            // The accepted value reads "threw" when QuickMoveToBag caught an exception; the
            // read-back count is returned either way.
            _detail($"took storage package {storagePackage.ItemId} (config {storagePackage.ConfigId}) from storage {storageId}: {moved} of {before}, accepted {(accepted is { } a ? a.ToString() : "threw")}");
            return moved;
        }
        catch (Exception ex)
        {
            ReportOnce("storage move", ex);
            return 0;
        }
    }

    /// <returns>
    /// The boolean on a normal return, null on a throw, so a faulted attempt can be told from a
    /// refused one. The count still decides everything that matters.
    /// </returns>
    private bool? QuickMoveToBag(ItemManager items, long itemId, long storageId, long bagId)
    {
        try
        {
            return items.TryQuickMoveItem(itemId, storageId, bagId, true, lockItems: false);
        }
        catch (Exception ex)
        {
            // Shares the "storage move" key with TakeFromStorage, so a throw here and one in the
            // caller are reported together, once.
            ReportOnce("storage move", ex);
            return null;
        }
    }

    /// <summary>
    /// The unpackable packages directly in the character's bag.
    /// </summary>
    public IReadOnlyList<Package> BagPackages()
    {
        try
        {
            var world = GameSingleton.Existing<BattleLogicWorld>();
            var config = GameSingleton.Existing<ConfigManager>();
            var items = world?._ItemManager;
            var character = world?._AgentManager?.GetLeadingRole();
            // Without the world, the config manager or the character, the bag reads as empty
            // rather than as a fault.
            return items is not null && config is not null && character is not null
                ? ReadBag(items, config, character.InstanceId)
                : Array.Empty<Package>();
        }
        catch (Exception ex)
        {
            ReportOnce("bag read", ex);
            return Array.Empty<Package>();
        }
    }

    /// <summary>
    /// Asks the game whether the character can use this package right now, by the game's own use
    /// check. Returns why it cannot, or null when it can.
    /// </summary>
    public Phrase? WhyUnusable(Package package)
    {
        try
        {
            // Only the item manager is needed; without it the answer is the no-world text, which
            // the caller sees as a reason the package cannot be used.
            var items = GameSingleton.Existing<BattleLogicWorld>()?._ItemManager;
            if (items is null)
                return Texts.NoWorld;

            // The check is given both the stack id and its config; the game fills reason when it
            // refuses.
            if (items.VerifyItemUse(package.ItemId, package.ConfigId, out var reason))
                return null;

            _detail($"package {package.ItemId} (config {package.ConfigId}) refused by the use check: {reason}");
            // A blank reason gets the mod's own text; any other is shown as the game gave it.
            return string.IsNullOrWhiteSpace(reason) ? Texts.NoReasonGiven : Phrase.FromGame(reason);
        }
        catch (Exception ex)
        {
            // A throw returns the check-failed text, so a faulted check never lets a package
            // through.
            ReportOnce("use check", ex);
            return Texts.CheckFailed;
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Goes through <c>AddLeadingRoleAction(action, itemId, pressPoint, Quaternion.identity)</c>,
    /// with the package point nearest the character as the press point.
    /// </remarks>
    public bool TryQueue(Package package)
    {
        try
        {
            var character = GameSingleton.Existing<BattleLogicWorld>()?._AgentManager?.GetLeadingRole();
            var config = GameSingleton.Existing<ConfigManager>();
            // A config that is not an unpackable package has no action and is not queued;
            // UnpackAction answers from the same cache the read filled.
            if (character is null || config is null || UnpackAction(config, package.ConfigId) is not int action)
                return false;

            // With no point at all there is nothing to send, and nothing is lined up.
            if (PressPoint(config, character) is not { } point)
            {
                LogOnce("no package point", "the game has no package point to send an unpack to, so nothing is lined up (reported once)");
                return false;
            }

            // The stack id rides with the action; the rotation is always identity.
            character.AddLeadingRoleAction(action, package.ItemId, point, Quaternion.identity);
            // Recorded only after the game call returned without throwing, so LinedUpConfigs lists
            // only configs actually sent.
            _linedUpConfigs.Add(package.ConfigId);
            _detail($"lined up package {package.ItemId} (config {package.ConfigId}, action {action}) to unpack at package point {point}");
            return true;
        }
        catch (Exception ex)
        {
            ReportOnce("queue", ex);
            return false;
        }
    }

    /// <summary>
    /// Starts the character's queued actions through the game's own <c>DoLeadingRoleActionCache</c>.
    /// </summary>
    /// <returns>
    /// False when there is no character or the start threw; after a throw the character's queued
    /// actions are cleared, so the caller must forget the whole attempt rather than count it.
    /// </returns>
    public bool TryStart()
    {
        // Declared outside the try so the catch can clear this character's line after a throw from
        // the start itself.
        LeadingRole role = null;
        try
        {
            role = GameSingleton.Existing<BattleLogicWorld>()?._AgentManager?.GetLeadingRole();
            if (role is null)
                return false;

            role.DoLeadingRoleActionCache();
            return true;
        }
        catch (Exception ex)
        {
            ReportOnce("start", ex);
            // When the character lookup itself threw, role is still null and nothing is cleared.
            if (role is not null)
                ClearLine(role);
            return false;
        }
    }

    /// <summary>How many uses of the given configs the game's action queue holds for the character.</summary>
    /// <remarks>
    /// Duplicate configs are counted once.
    /// </remarks>
    public int? UsesInQueue(IReadOnlyList<Package> packages)
    {
        try
        {
            var world = GameSingleton.Existing<BattleLogicWorld>();
            var role = world?._AgentManager?.GetLeadingRole();
            var actions = world?._ActionManager;
            if (role is null || actions is null)
                return null;

            // Distinct config ids, so two stacks of one config do not count that config's pending
            // uses twice: stacks of configs 7, 7 and 9 ask the game twice, once for 7 and once for
            // 9.
            var configs = packages.Select(package => package.ConfigId).Distinct().ToArray();
            // The character's instance id is passed as the owner, matching how uses are counted in
            // ReadStock and LookAtStarted.
            var uses = configs.Sum(configId => actions.CountPendingItemUses(role.InstanceId, configId));
            // Logged on every call with the queue's shape added; DescribeQueue catches its own
            // faults, so this line is written even when the queue cannot be described.
            _log($"after start: {uses} use(s) of config {string.Join(",", configs)} with the character; {DescribeQueue(actions, role.InstanceId)}");
            return uses;
        }
        catch (Exception ex)
        {
            ReportOnce("queue count", ex);
            return null;
        }
    }

    /// <summary>The configs lined up since the last read.</summary>
    public IReadOnlyCollection<int> LinedUpConfigs => _linedUpConfigs;

    /// <summary>
    /// What the game's queue holds for the given configs, and how many units of them sit directly
    /// in the bag, taken after <see cref="TryStart"/>. Null on a fault.
    /// </summary>
    public StartedLook? LookAtStarted(int[] configIds)
    {
        try
        {
            var world = GameSingleton.Existing<BattleLogicWorld>();
            var role = world?._AgentManager?.GetLeadingRole();
            var actions = world?._ActionManager;
            var items = world?._ItemManager;
            if (role is null || actions is null || items is null)
                return null;

            // The character's id stands for both the queue owner and the bag.
            var bagId = role.InstanceId;
            int queued = 0;
            // Each entry of configIds is asked separately, repeats included.
            for (int i = 0; i < configIds.Length; i++)
                queued += actions.CountPendingItemUses(bagId, configIds[i]);
            return new StartedLook(queued, BagUnits(items, bagId, configIds));
        }
        catch (Exception ex)
        {
            ReportOnce("watch", ex);
            return null;
        }
    }

    /// <summary>Units of the given configs directly in the bag, counted with <c>ReadBag</c>'s rules.</summary>
    private static int BagUnits(ItemManager items, long bagId, int[] configIds)
    {
        // Same stack filter as ReadBag (present, positive count, still owned by the bag), then
        // kept when its config is in the list; it does not ask whether the config is a package, so
        // it counts whatever configs are passed.
        var list = items.GetItemDataList(bagId);
        int units = 0;
        // A null list gives 0.
        for (int i = 0; list is not null && i < list.Count; i++)
            if (list[i] is { } item && item.ItemCount > 0 && item.OwnerId == bagId
                && Array.IndexOf(configIds, item.ItemConfigId) >= 0)
                units += item.ItemCount;
        return units;
    }

    /// <summary>The queue's current shape, for the log.</summary>
    public string QueueLine()
    {
        try
        {
            var world = GameSingleton.Existing<BattleLogicWorld>();
            var role = world?._AgentManager?.GetLeadingRole();
            var actions = world?._ActionManager;
            // A missing character or action manager reads the same as a fault.
            return role is not null && actions is not null ? DescribeQueue(actions, role.InstanceId) : "queue: unreadable";
        }
        catch (Exception ex)
        {
            ReportOnce("queue description", ex);
            return "queue: unreadable";
        }
    }

    private PackageRead ReadStock()
    {
        var world = GameSingleton.Existing<BattleLogicWorld>();
        var config = GameSingleton.Existing<ConfigManager>();
        var agents = world?._AgentManager;
        var character = agents?.GetLeadingRole();

        // Each read starts from scratch.
        _linedUpConfigs.Clear();
        _storageOwners.Clear();
        _hasPressPoint = false; // Re-read next queue, against whatever the world is this round.
        _pressPoint = null;

        // Before the disaster, or with no world, config or character, there is nothing to read and
        // the result is NoGame rather than NotReady; the reset above has already happened.
        if (world is null || config is null || agents is null || character is null || !IsAfterDisaster(world))
            return new PackageRead.NoGame();

        var items = world._ItemManager;
        var actions = world._ActionManager;
        var drops = world._DropItemManager;
        // A world that exists but lacks one of these managers is NotReady with the no-world text,
        // as distinct from NoGame.
        if (items is null || actions is null || drops is null)
            return new PackageRead.NotReady(Texts.NoWorld);

        // The character's build component supplies the purchase count, capacity and free package
        // point count used for the free spots below.
        var build = character.GetAgentComponent<BuildComponent>();
        if (build is null)
            return new PackageRead.NotReady(Texts.NoHome);

        // The character's instance id is also the owner id of its bag.
        var bag = ReadBag(items, config, character.InstanceId);
        var floor = ReadFloor(drops, config);
        // Only Off skips the storage read; any other state reads them, and the state travels in
        // the stock with them.
        var storageAccess = ReadStorageAccess();
        var storages = storageAccess == StorageAccess.Off ? Array.Empty<Package>() : ReadStorages(agents, items, config);

        var freeSpots = PackageRules.FreeSpots(build.GetPurchaseCount(), build.GetMaxCapacity(), build.GetFreePackagePointCount());
        // Pending uses already in the character's queue, summed over the distinct configs of bag
        // and storage packages; floor packages are not included.
        var alreadyQueued = bag.Concat(storages).Select(package => package.ConfigId).Distinct()
            .Sum(configId => actions.CountPendingItemUses(character.InstanceId, configId));
        var queue = ReadQueueOnStart(character, actions);
        var atHome = IsHome(agents);
        // The storage count is the number of distinct storage ids holding at least one package,
        // taken from the owner map just filled.
        _log($"stock: {Units(bag)} in the bag, {Units(floor)} on the floor at home, {Units(storages)} in {_storageOwners.Values.Distinct().Count()} storage(s) ({storageAccess}), {freeSpots} free spots, {alreadyQueued} already lined up, start {queue}, at home {atHome}");
        return new PackageRead.Ready(new PackageStock(freeSpots, alreadyQueued, atHome, bag, floor, queue, storages, storageAccess));
    }

    /// <summary>
    /// False when the time manager is missing, so a world without one reads as no game.
    /// </summary>
    internal static bool IsAfterDisaster(BattleLogicWorld world) =>
        world._GameTimeManager is { } time && time.WorldStateType == WorldStateType.AfterDisaster;

    /// <summary>Unpackable packages directly in the given bag; every other config excluded.</summary>
    private IReadOnlyList<Package> ReadBag(ItemManager items, ConfigManager config, long bagId)
    {
        // The item list is looked up by owner id, so the same method reads the bag (the
        // character's id) and a storage (the furniture's id).
        var list = items.GetItemDataList(bagId);
        var packages = new List<Package>();
        if (list is null)
            return packages;

        for (int i = 0; i < list.Count; i++)
        {
            // Null entries, empty stacks and stacks whose owner differs from the asked id are
            // skipped.
            if (list[i] is not { } item || item.ItemCount <= 0 || item.OwnerId != bagId)
                continue;

            // Each stack becomes its own Package, so two stacks of one config are two entries.
            if (UnpackAction(config, item.ItemConfigId) is not null)
                packages.Add(new Package(item.InstanceId, item.ItemConfigId, item.ItemCount));
        }

        return packages;
    }

    /// <summary>
    /// Unpackable packages dropped at home, wave loot excluded.
    /// </summary>
    private IReadOnlyList<Package> ReadFloor(DropItemManager drops, ConfigManager config)
    {
        // The game fills a list the caller provides.
        var homeDrops = new Il2CppSystem.Collections.Generic.List<DropItem>();
        var packages = new List<Package>();
        drops.GetDropItemsInHome(homeDrops);

        for (int i = 0; i < homeDrops.Count; i++)
        {
            // Drops without an item and wave loot are skipped.
            if (homeDrops[i] is not { } spawned || !spawned.HasItem || spawned.IsWaveLoot)
                continue;

            var item = spawned.Item;
            // Packages whose id PickupId cannot confirm are left out.
            if (item.ItemCount > 0 && UnpackAction(config, item.ItemConfigId) is not null
                && PickupId(drops, spawned) is long floorId)
                packages.Add(new Package(floorId, item.ItemConfigId, item.ItemCount));
        }

        return packages;
    }

    /// <summary>
    /// A floor package's id under which the drop manager finds this very drop: the drop's own id
    /// first, then its item's. Null when neither finds it, because pressing a stale id would do
    /// worse than skip one package.
    /// </summary>
    private long? PickupId(DropItemManager drops, DropItem drop)
    {
        // Accepted only when the lookup by the drop's own id returns this same native object.
        if (IsSameDrop(drops.FindDropItem(drop.InstanceId), drop))
            return drop.InstanceId;

        var item = drop.Item;
        if (IsSameDrop(drops.FindDropItem(item.InstanceId), drop))
            return item.InstanceId;

        // Shares the failure set with ReportOnce under its own key, so the message appears once
        // however many drops miss.
        if (_reportedFailures.Add("floor id"))
            _log($"floor package {drop.InstanceId} (item {item.InstanceId}) is not found by either id; such packages are skipped (reported once)");
        return null;
    }

    // Il2Cpp wraps hand back fresh managed instances per access, so drop identity is
    // pointer equality.
    private static bool IsSameDrop(DropItem found, DropItem drop) =>
        found is not null && found.Pointer == drop.Pointer;

    private IReadOnlyList<Package> ReadStorages(AgentManager agents, ItemManager items, ConfigManager config)
    {
        // A null list from the furniture query reads as no storages.
        var furnitures = agents.GetFurnituresWithBag(agents.GetHomeMapId(), true, true, false);
        var packages = new List<Package>();

        for (int i = 0; furnitures is not null && i < furnitures.Count; i++)
        {
            // Skipped: null entries, furniture the item manager excludes from its cost pool, drone
            // bays, and set-apart furniture.
            if (furnitures[i] is not { } furniture
                || ItemManager.IsExcludedFromCostPool(furniture.InstanceId) || IsDroneBay(furniture) || IsSetApart(furniture))
                continue;

            // Each package remembers the storage it sits in, for the move into the bag.
            foreach (var package in ReadBag(items, config, furniture.InstanceId))
            {
                // The indexer, not Add, so an id seen twice keeps its last storage instead of
                // throwing.
                _storageOwners[package.ItemId] = furniture.InstanceId;
                packages.Add(package);
            }
        }

        return packages;
    }

    /// <summary>
    /// Drone hubs and furniture on a trade trip are not storages to take from.
    /// </summary>
    private static bool IsDroneBay(Furniture furniture) =>
        StrangerTradeActiveManager.IsDroneHub(furniture.AgentConfigId)
        || StrangerTradeActiveManager.TripOf(furniture) is not null;

    /// <summary>
    /// The basket furniture and boxes owned by a vehicle are left alone.
    /// </summary>
    private static bool IsSetApart(Furniture furniture)
    {
        // A basket id of zero or less matches no furniture, so only the vehicle box check applies
        // then.
        var basketId = NeighborRules.GetBasketFurnitureId();
        return basketId > 0 && furniture.AgentConfigId == basketId
            || VehicleConfig.IsBoxOwner(furniture.InstanceId);
    }

    /// <summary>
    /// Whether storages may be read now, judged by which of the game's windows are open
    /// (see <c>StorageAccess</c>).
    /// </summary>
    private StorageAccess ReadStorageAccess()
    {
        // Checked before the window system, so turning storages off never depends on the UI.
        if (!IncludeStorages)
            return StorageAccess.Off;

        try
        {
            var ui = GameSingleton.Existing<ReduxUISystem>();
            if (ui is null)
            {
                LogOnce("window check ui", "the game's window system is not found, so storages are left alone (reported once)");
                return StorageAccess.Unknown;
            }

            // The types are looked up once and kept in static fields shared by every instance.
            var bagPanel = _bagPanel ??= Il2CppType.Of<WebUI_BackpackUI>();
            var others = _otherPanels ??= OtherPanels();

            // Any modal window other than the bag keeps storages alone.
            if (ui.HasModalUIOpenExcept(bagPanel))
                return StorageAccess.PanelOpen;

            for (int i = 0; i < others.Length; i++)
                if (ui.IsUIActive(others[i]))
                    return StorageAccess.PanelOpen;

            // With no blocking window and no bag window open, storages may be read.
            if (!ui.IsUIActive(bagPanel))
                return StorageAccess.Allowed;

            // With the bag window open, its own state tells a second bag shown beside it from the
            // bag alone.
            var state = ui.GetState<State_Web_BackpackUI>(_bagScreenState ??= Il2CppType.Of<State_Web_BackpackUI>());
            if (state is null)
            {
                LogOnce("window check bag", "the open bag screen's state is not found, so storages are left alone (reported once)");
                return StorageAccess.Unknown;
            }

            return state.IsDualBag ? StorageAccess.DualBag : StorageAccess.BagOnly;
        }
        catch (Exception ex)
        {
            // A fault in the window check reads as Unknown, the same as a missing window system.
            ReportOnce("window check", ex);
            return StorageAccess.Unknown;
        }
    }

    // The game's other windows whose being open keeps storages alone.
    private static Il2CppSystem.Type[] OtherPanels() => new[]
    {
        Il2CppType.Of<WebUI_Brew>(),
        Il2CppType.Of<WebUI_Compressor>(),
        Il2CppType.Of<WebUI_Cooking>(),
        Il2CppType.Of<WebUI_DroneHub>(),
        Il2CppType.Of<WebUI_Dye>(),
        Il2CppType.Of<WebUI_GreenhouseBuild>(),
        Il2CppType.Of<WebUI_MaterialRack>(),
        Il2CppType.Of<WebUI_RatCage>(),
        Il2CppType.Of<WebUI_ShopUI>(),
        Il2CppType.Of<WebUI_Shredder>(),
        Il2CppType.Of<WebUI_ToolTable>(),
        Il2CppType.Of<WebUI_TradeUI>(),
    };

    private bool IsHome(AgentManager agents)
    {
        try
        {
            // A throw reads as not at home.
            return agents.IsHomeMap(ExploreSearchStateManager.GetCurrentMapId());
        }
        catch (Exception ex)
        {
            ReportOnce("home check", ex);
            return false;
        }
    }

    /// <returns>The config's use action when the config is an unpackable package, else null.</returns>
    /// <remarks>
    /// Results are memoized per config, against the config manager they were read from.
    /// </remarks>
    private int? UnpackAction(ConfigManager config, int configId)
    {
        // Runs before the cache is used, so results from a replaced config manager are never
        // returned.
        ForgetActionsOfOtherConfig(config);
        if (_unpackActions.TryGetValue(configId, out var action))
            return action;

        // A config id the manager does not know gives null and is cached as not a package.
        var item = config.Get_Config_Item(configId);
        // PackageRules.IsPackage decides from the item's category, its target furniture and the
        // name of the effect its use action applies; when it agrees, the use action is the result.
        int? chosen = item is not null
            && PackageRules.IsPackage(item.Category, item.TargetFurnitureID, EffectName(config, item.UseAction)) ? item.UseAction : null;
        _unpackActions[configId] = chosen;
        return chosen;
    }

    /// <summary>
    /// Null when the action id is not positive, the action is unknown, it has no positive effect
    /// id, or the effect is unknown; IsPackage then receives that null.
    /// </summary>
    private static string? EffectName(ConfigManager config, int actionId) =>
        actionId > 0 && config.Get_Config_Action(actionId) is { EffectConfigID: > 0 } action
            ? config.Get_Config_Effect(action.EffectConfigID)?.ConfigName : null;

    /// <summary>Drops the memoized unpack actions when the config manager is a different instance.</summary>
    private void ForgetActionsOfOtherConfig(ConfigManager config)
    {
        // Compared by pointer, since wrappers differ per access; the default zero held before the
        // first call differs from any live object's pointer, so the first call always starts a
        // fresh cache.
        if (config.Pointer == _knownConfig)
            return;

        _unpackActions.Clear();
        _knownConfig = config.Pointer;
    }

    /// <returns>
    /// The point packages are sent to unpack at: the package point nearest the character.
    /// </returns>
    /// <remarks>
    /// Resolved once per read and kept, null included, until the next read clears it.
    /// </remarks>
    private Vector3? PressPoint(ConfigManager config, LeadingRole role)
    {
        // A null nearest point is kept too, so with no package points every queue after the first
        // in a round skips the search and fails at once.
        if (!_hasPressPoint)
        {
            _pressPoint = NearestPackagePoint(config, role);
            _hasPressPoint = true;
        }

        return _pressPoint;
    }

    private static Vector3? NearestPackagePoint(ConfigManager config, LeadingRole role)
    {
        var map = config.GetPackageNodeMap();
        if (map is null || map.Count == 0)
            return null;

        // A character without a transform component is measured from the origin.
        var position = role.GetAgentComponent<TransformComponent>()?.Position ?? Vector3.zero;
        Vector3? nearest = null;
        // Starting at the largest float, the first point always becomes the nearest; only a
        // strictly smaller distance replaces it, so on ties the earlier point in the map's order
        // wins.
        float nearestSquared = float.MaxValue;
        foreach (var point in map.Values)
        {
            // Squared distances keep the comparison exact without a square root: a point 3 units
            // away gives 9 and one 2 units away gives 4, so the latter wins.
            var squared = (point - position).sqrMagnitude;
            if (squared >= nearestSquared)
                continue;

            nearest = point;
            nearestSquared = squared;
        }

        return nearest;
    }

    private string DescribeQueue(ActionManager actions, long roleId)
    {
        try
        {
            // Asks the game's GM queries for the running action, the queue length, and whether the
            // next pending action is a move.
            return $"queue: running action {actions.GetCurrentActionIdForGm(roleId)}, {actions.GetQueueLengthForGm(roleId)} action list(s), next is a walk {actions.IsNextPendingActionMove(roleId)}";
        }
        catch (Exception ex)
        {
            ReportOnce("queue description", ex);
            return "queue: unreadable";
        }
    }

    /// <summary>Clears the character's queued actions after a failed start.</summary>
    private void ClearLine(LeadingRole role)
    {
        try
        {
            // A throw while clearing is logged once and swallowed, so TryStart still returns
            // false.
            role.ClearLeadingRoleActionCache();
        }
        catch (Exception ex)
        {
            ReportOnce("clear line", ex);
        }
    }

    /// <summary>
    /// Sums units, not stacks: two stacks of 3 give 6.
    /// </summary>
    private static int Units(IEnumerable<Package> packages) => packages.Sum(package => package.Count);

    private void ReportOnce(string operation, Exception ex)
    {
        // HashSet.Add returns false for a key already present, so only the first fault of each
        // operation name is logged with its exception; later ones are dropped silently.
        if (_reportedFailures.Add(operation))
            _log($"{operation} failed (each kind reported once): {ex}");
    }

    private void LogOnce(string key, string message)
    {
        // The same once-only rule, for messages that carry no exception.
        if (_reportedFailures.Add(key))
            _log(message);
    }
}

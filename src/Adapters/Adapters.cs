/*
 * Connects the mod's pick-up logic to the running game. The pick-up class reads a package on a
 * home yard spot through the game's singletons and managers, then adds its item to the bag or to
 * one of the two door box shopping bags, removes the package, and can later take that one added
 * unit back; every game call is wrapped so a failure returns a neutral result and each kind of
 * failure is logged once. Two Harmony hooks pass game events on: the click menu opening goes
 * straight to a callback, while web screen messages the mod recognises are queued and later
 * drained with TryTake on the main thread. Each hook's callbacks are stored before its patch is
 * applied, so the first event already reaches them. Log lines go to BepInEx and to the mod's own
 * file, and settings are applied once or re-applied live depending on whether Toolkit can be
 * loaded.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using ExiledToolkit;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using UnityEngine;
using UnpackAll.Core;
using Vuplex.WebView.Internal;
using HotUpdateConfigManager = GameCore.HotUpdate.ConfigManager;

namespace UnpackAll.Adapters;

internal readonly record struct StartedLook(int Pending, int BagUnits);

/// <summary>
/// The pick-up done through the game's own managers: it reads a package on its yard spot,
/// removes it, and adds its item to the bag or to a shopping bag.
/// </summary>
internal sealed class GamePickUp(Action<string> log) : IPickUpGame
{
    /// <summary>The game's shopping bag furniture id, the door box bags sit in.</summary>
    const int ShoppingBagFurnitureId = 1024;

    /// <summary>The two door boxes, 0 and 1.</summary>
    const int ShoppingBagCount = 2;

    /// <summary>Hours in a day, the unit an item life is counted in.</summary>
    const int HoursPerDay = 24;

    /// <summary>
    /// Keyed by operation name, so only the first failure of each kind is logged; the set is never
    /// cleared, so a kind that failed once stays silent for the life of this instance.
    /// </summary>
    private readonly HashSet<string> _reportedFailures = [];

    public YardRead Read(long furnitureId)
    {
        try
        {
            return ReadYard(furnitureId);
        }
        catch (Exception ex)
        {
            // Any exception while reading game state makes the package look like one the mod does
            // not handle, so the game's own menu behaviour is left alone.
            ReportOnce("yard read", ex);
            return new YardRead.NotOurs();
        }
    }

    public PlacedItem? AddToBag(int itemConfigId)
    {
        try
        {
            // No world, agent manager or leading role gives null without logging anything; the bag
            // owner is the role's own instance id.
            return Role() is { } role
                ? Add(PickUpPlace.Bag, role.InstanceId, itemConfigId)
                : null;
        }
        catch (Exception ex)
        {
            ReportOnce("add to the bag", ex);
            return null;
        }
    }

    public PlacedItem? AddToShoppingBag(int itemConfigId)
    {
        try
        {
            var agents = World()?._AgentManager;
            if (agents?.GetLeadingRole() is not { } role)
            {
                return null;
            }
            // Tries box 0, then box 1. A missing box is created first, and if that fails the next
            // box is tried; if a box exists but refuses the add, the next box is tried too, so
            // null means neither box took the item.
            for (var box = 0; box < ShoppingBagCount; box++)
            {
                if (agents.FindDoorBoxFurniture(box) == null && !CreateShoppingBag(role, box))
                {
                    continue;
                }
                // Shopping bag items are owned by the box's owner id from VehicleConfig, not by
                // the role, and TakeBack later uses the same owner id.
                if (Add(PickUpPlace.ShoppingBag, VehicleConfig.GetBoxOwnerId(box), itemConfigId) is { } item)
                {
                    // Pushes the door box state so the new stack shows.
                    role.PushDoorBoxToRedux();
                    return item;
                }
            }
            return null;
        }
        catch (Exception ex)
        {
            ReportOnce("add to a shopping bag", ex);
            return null;
        }
    }

    public bool RemoveFromYard(YardPackage package)
    {
        if (Role() is not { } role
            || role.GetAgentComponent<BuildComponent>() is not { } build)
        {
            return false;
        }
        try
        {
            // The three steps run in this order; if one throws, the later ones are skipped and the
            // catch decides the result from whether the package is still listed on its spot.
            build.DestroyBagFurniture(package.Id);
            build.RemovePurchased(package.Id);
            BagFurniture.RevokePreDisasterFurnitureLedger(package.FurnitureId);
            return true;
        }
        catch (Exception ex)
        {
            ReportOnce("remove from the yard", ex);
            // Counts as removed only when the package is no longer on its spot.
            return !IsStillInYard(build, package.Id);
        }
    }

    public bool TakeBack(PlacedItem item)
    {
        // Zero is the id Add records when it could not find the stack it added to, so there is
        // nothing that can be taken back.
        if (item.ItemId == 0)
        {
            return false;
        }
        try
        {
            var world = World();
            if (world?._ItemManager is not { } items)
            {
                return false;
            }
            // Removes exactly one unit from the stack named by owner and instance id, matching the
            // single unit Add put in.
            items.CostItem(item.OwnerId, item.ItemId, 1);
            // The door box list only repaints when the box is pushed again.
            if (item.Place == PickUpPlace.ShoppingBag)
            {
                world._AgentManager?.GetLeadingRole()?.PushDoorBoxToRedux();
            }
            return true;
        }
        catch (Exception ex)
        {
            ReportOnce("take back", ex);
            return false;
        }
    }

    YardRead ReadYard(long furnitureId)
    {
        // Any missing manager, a missing leading role, or a world not yet after the disaster gives
        // NotOurs, so the game handles the click as usual.
        if (World() is not { } world
            || GameSingleton.Existing<HotUpdateConfigManager>() is not { } config
            || world._AgentManager is not { } agents
            || agents.GetLeadingRole() is not { } role
            || !GamePackages.IsAfterDisaster(world))
        {
            return new YardRead.NotOurs();
        }
        var build = role.GetAgentComponent<BuildComponent>();
        // Only ids found in the package point map whose point YardRules accepts as a home package
        // spot go on; a null map counts as not found.
        if (build == null
            || !(build._PackagePointMap_k__BackingField?.TryGetValue(furnitureId, out var point) ?? false)
            || !YardRules.IsHomePackageSpot(point))
        {
            return new YardRead.NotOurs();
        }
        // Door boxes are bag furniture too, so they are excluded here before any refusal can be
        // shown for them.
        if (agents.GetAgent(furnitureId)?.TryCast<BagFurniture>() is not { } furniture || furniture._IsDoorBox_k__BackingField)
        {
            return new YardRead.NotOurs();
        }
        // Refusals come only after every NotOurs check, so a refusal text is shown only for
        // packages the mod would otherwise pick up.
        if (world.GameModeKey != GameMode.SinglePlayer
            || !agents.IsHomeMap(ExploreSearchStateManager.GetCurrentMapId()))
        {
            return new YardRead.Refused(Texts.NoHome);
        }
        // Furniture that is not shown is refused as being moved.
        if (!furniture._IsShow_k__BackingField)
        {
            return new YardRead.Refused(Texts.BeingMoved);
        }
        var configId = furniture._FurnitureConfigId_k__BackingField;
        if (BagFurniture.DismantleBlockedPackages?.Contains(configId) ?? false)
        {
            return new YardRead.Refused(Texts.NoBagForm);
        }
        // YardRules picks the item from the package's item ids and the furniture's dye slot; a
        // result of zero means the package has no bag form.
        var item = YardRules.ItemFor(PackageItems(config, configId), config.GetDyedPackageSlot,
            furniture._DyeSlot_k__BackingField);
        if (item == 0)
        {
            return new YardRead.Refused(Texts.NoBagForm);
        }
        // Read before anything is removed, since removing clears the purchase source.
        var purchased = build._PurchaseSourceMap_k__BackingField?.ContainsKey(furnitureId) ?? false;
        return new YardRead.Ready(new YardPackage(furnitureId, configId, item, purchased));
    }

    private static List<int> PackageItems(HotUpdateConfigManager config, int furnitureConfigId)
    {
        // The game's list is copied into a managed list so YardRules works on an ordinary
        // collection; a null list gives an empty one.
        var products = config.GetFurniturePackageItemIds(furnitureConfigId);
        var result = new List<int>();
        if (products == null)
        {
            return result;
        }
        for (var i = 0; i < products.Count; i++)
        {
            result.Add(products[i]);
        }
        return result;
    }

    /// <summary>The item manager's own add path. The stack that was added to is found by
    /// comparing the owner's stacks before and after, matched by instance id.</summary>
    private PlacedItem? Add(PickUpPlace place, long ownerId, int itemConfigId)
    {
        var world = World();
        var items = world?._ItemManager;
        // Read before the null checks; a missing config manager or item config leaves it at 0.
        var lifeDays = GameSingleton.Existing<HotUpdateConfigManager>()?.Get_Config_Item(itemConfigId)?.Life ?? 0;
        if (world == null || items == null)
        {
            return null;
        }
        var before = Stacks(items, ownerId, itemConfigId);
        // The current hour is passed as the add time; with no time manager it is 0.
        var hour = world._GameTimeManager?.GetHour() ?? 0;
        // Item life is converted from days to hours, for example Life 3 gives 3 * 24 = 72; a Life
        // of 0 or less is passed as -1.
        var lifeHours = lifeDays <= 0 ? -1 : lifeDays * HoursPerDay;
        if (!items.TryAddItemToBag(ownerId, itemConfigId, 1, hour, lifeHours))
        {
            return null;
        }
        // Example: before {A: 2}, after {A: 3} gives A; before {A: 5}, after {A: 5, B: 1} gives
        // the new stack B.
        var added = GrownStack(Stacks(items, ownerId, itemConfigId), before);
        if (added == 0)
        {
            // The item is still returned, with id 0, so the pick-up counts as done but TakeBack
            // will refuse it.
            log($"added item {itemConfigId} to {ownerId} but could not find its stack, so it could not be taken back");
        }
        return new PlacedItem(place, ownerId, added);
    }

    private static Dictionary<long, int> Stacks(ItemManager items, long ownerId, int itemConfigId)
    {
        var result = new Dictionary<long, int>();
        var list = items.GetItemsByConfigId(itemConfigId);
        if (list == null)
        {
            return result;
        }
        for (var i = 0; i < list.Count; i++)
        {
            var data = list[i];
            if (data != null && data.OwnerId == ownerId)
            {
                // Only the given owner's stacks are kept, keyed by instance id with each stack's
                // count.
                result[data.InstanceId] = data.ItemCount;
            }
        }
        return result;
    }

    /// <summary>The stack that grew; a brand new stack also counts. Zero when none is told apart.</summary>
    private static long GrownStack(Dictionary<long, int> after, Dictionary<long, int> before)
    {
        // Returns the first grown or new stack in dictionary order, so if several changed at once,
        // which one is reported depends on enumeration order.
        foreach (var (id, count) in after)
        {
            if (!before.TryGetValue(id, out var was) || count > was)
            {
                return id;
            }
        }
        return 0;
    }

    /// <summary>The game's own way to make a shopping bag exist, placed at the role's position,
    /// or at zero when the role has no position.</summary>
    private static bool CreateShoppingBag(LeadingRole role, int box)
    {
        var build = role.GetAgentComponent<BuildComponent>();
        var position = role.GetAgentComponent<TransformComponent>()?.Position ?? Vector3.zero;
        // A nonzero id returned from CreateBagFurniture counts as success; a missing build
        // component fails without calling it.
        return build != null && build.CreateBagFurniture(ShoppingBagFurnitureId, position, true, box) != 0;
    }

    /// <summary>
    /// Whether the package is still on its yard spot. A failed check counts as gone.
    /// </summary>
    private bool IsStillInYard(BuildComponent build, long id)
    {
        try
        {
            // A missing map answers false, so the package counts as gone.
            return build._PackagePointMap_k__BackingField?.ContainsKey(id) ?? false;
        }
        catch (Exception ex)
        {
            ReportOnce("yard check", ex);
            return false;
        }
    }

    /// <summary>
    /// Null when the battle world singleton has not been created; it is never created here.
    /// </summary>
    private static BattleLogicWorld? World() => GameSingleton.Existing<BattleLogicWorld>();

    /// <summary>
    /// Null whenever any link from the world to the leading role is missing.
    /// </summary>
    private static LeadingRole? Role() => World()?._AgentManager?.GetLeadingRole();

    /// <summary>Each kind of failure is reported once.</summary>
    private void ReportOnce(string operation, Exception ex)
    {
        if (_reportedFailures.Add(operation))
        {
            log($"pick up: {operation} failed (each kind reported once): {ex}");
        }
    }
}

/// <summary>An existing singleton, without creating it as a side effect.</summary>
internal static class GameSingleton
{
    /// <summary>
    /// IsInstanceCreated is checked first, so reading Instance never runs for an absent object.
    /// </summary>
    public static T? Existing<T>()
        where T : BaseSingleton<T>, new()
    {
        // Asks the flag first instead of touching Instance when the object is absent.
        return BaseSingleton<T>.IsInstanceCreated ? BaseSingleton<T>.Instance : null;
    }
}

/// <summary>
/// The game's own click menu at the moment it opens, through a postfix on
/// Ac_SelectMenu_Open.SendAction.
/// </summary>
internal static class MenuOpening
{
    static Action<string> _log = _ => { };
    static Action<long> _onOpened = _ => { };
    static bool _hasReportedFailure;

    public static void Apply(Harmony harmony, Action<long> onOpened, Action<string> log)
    {
        // Both callbacks are set before the patch goes in, so the first postfix call already uses
        // them; until Apply runs they do nothing.
        _onOpened = onOpened;
        _log = log;
        try
        {
            harmony.Patch(AccessTools.Method(typeof(Ac_SelectMenu_Open), nameof(Ac_SelectMenu_Open.SendAction)),
                postfix: new HarmonyMethod(typeof(MenuOpening), nameof(Opened)));
            log("the Pick up entry is sent as the click menu opens");
        }
        catch (Exception ex)
        {
            log("could not hook Ac_SelectMenu_Open.SendAction, so the click menu has no Pick up entry: " + ex.Message);
        }
    }

    /// <summary>
    /// Harmony fills this parameter by name, so it must keep the name of the patched method's
    /// parameter.
    /// </summary>
    static void Opened(long FurnitureLogicId)
    {
        try
        {
            _onOpened(FurnitureLogicId);
        }
        catch (Exception ex)
        {
            // The exception is swallowed so the game's own menu still opens; only the first
            // failure is logged.
            if (!_hasReportedFailure)
            {
                _log("sending the Pick up entry as the menu opened failed (reported once): " + ex);
            }
            _hasReportedFailure = true;
        }
    }
}

/// <summary>
/// The Mods menu entry that unpacks all.
/// </summary>
internal static class MenuRow
{
    /// <summary>The package box glyph as an icon path.</summary>
    const string Icon = "M4 10h4v2H6v8h12v-8h-2v-2h4v12H4zM12 2l5 5h-3v8h-4V7H7z";
    const string Id = "unpackall.unpack";

    /// <summary>
    /// Hotkey may be null; labels and titles come from Texts in English and Chinese.
    /// </summary>
    public static ModsMenuEntry Entry(string? hotkey, Action onClick) => new(Id, Texts.MenuLabel.En, onClick)
    {
        ChineseLabel = Texts.MenuLabel.Zh,
        Title = Texts.MenuTitle.En,
        ChineseTitle = Texts.MenuTitle.Zh,
        Icon = Icon,
        Order = 200,
        Stations = true,
        Hotkey = hotkey,
    };
}

/// <summary>
/// The screen's own messages, which arrive through Vuplex's HandleMessageEmitted. This takes
/// only the ones the mod recognises and queues them for the game's main thread; everything
/// else is left as it was.
/// </summary>
internal static class PageMessages
{
    /// <summary>
    /// A concurrent queue, so messages can be added from the thread that delivers them while the
    /// main thread drains them with TryTake.
    /// </summary>
    static readonly ConcurrentQueue<PageCommand> Queue = new();

    /// <summary>Stands in for anything unreadable; never dequeued as a real command.</summary>
    static readonly PageCommand Nothing = new PageCommand.Unknown("");

    static Action<string> _log = _ => { };
    static int _hasReportedFailure;

    public static void Apply(Harmony harmony, Action<string> log)
    {
        _log = log;
        try
        {
            harmony.Patch(AccessTools.Method(typeof(BaseWebView), nameof(BaseWebView.HandleMessageEmitted)),
                prefix: new HarmonyMethod(typeof(PageMessages), nameof(TakeOurs)));
            log("listening for inventory button messages");
        }
        catch (Exception ex)
        {
            log("could not hook inventory button messages, the button will do nothing (the hotkey still works): " + ex.Message);
        }
    }

    /// <summary>Oldest first; empty when there is nothing.</summary>
    public static bool TryTake(out PageCommand command)
    {
        if (Queue.TryDequeue(out command))
        {
            return true;
        }
        // The out parameter must hold a value, so it gets the placeholder; callers go by the
        // returned bool.
        command = Nothing;
        return false;
    }

    /// <returns>true to let the game see the message.</returns>
    static bool TakeOurs(string serializedMessage)
    {
        try
        {
            // Messages that are not ours return true, and the game handles them unchanged.
            if (!PageCommand.IsOurs(serializedMessage))
            {
                return true;
            }
            Queue.Enqueue(PageCommand.Parse(serializedMessage));
            // Returning false skips the original handler, so the game never sees a message the mod
            // has taken.
            return false;
        }
        catch (Exception ex)
        {
            // A failed check or parse passes the message on to the game rather than dropping it.
            ReportOnce(ex);
            return true;
        }
    }

    /// <summary>
    /// Reports a failed read once, from whichever thread hits it first.
    /// </summary>
    static void ReportOnce(Exception ex)
    {
        // Exchange returns the previous value, so only the first caller sees 0 and writes the log
        // line, even when threads race.
        if (Interlocked.Exchange(ref _hasReportedFailure, 1) == 0)
        {
            _log("reading a web UI message failed, it was passed on to the game (reported once): " + ex);
        }
    }
}

/// <summary>
/// Writes to the BepInEx log and to the mod's own log file.
/// </summary>
internal sealed class UnpackLog(ManualLogSource bepinex, string path)
{
    readonly ManualLogSource _bepinex = bepinex;
    readonly LineWriter _file = new(() => OpenFile(path));

    public void Write(string message)
    {
        try
        {
            // HookFailure decides which messages are logged as errors; everything else is logged
            // as info.
            if (HookFailure.Is(message))
            {
                _bepinex.LogError(message);
            }
            else
            {
                _bepinex.LogInfo(message);
            }
        }
        catch (Exception)
        {
            // The mod file below still gets it.
        }
        // Runs even when the BepInEx call threw, so the mod file gets every message.
        Detail(message);
    }

    /// <summary>Into the mod's own log file only.</summary>
    public void Detail(string message) => _file.Add(DateTime.UtcNow, message);

    /// <summary>
    /// Waits for pending file lines for at most QuitWait (three seconds), so it is meant for
    /// shutdown.
    /// </summary>
    public void Finish() => _file.WaitIdle(QuitWait);

    /// <summary>
    /// Append keeps lines from earlier runs, and ReadWrite sharing lets the file be opened by
    /// others while it is written.
    /// </summary>
    static TextWriter OpenFile(string path) => new StreamWriter(new FileStream(path,
        FileMode.Append, FileAccess.Write, FileShare.ReadWrite));

    static readonly TimeSpan QuitWait = TimeSpan.FromSeconds(3);
}

/// <summary>
/// Applies settings live through Exiled's Toolkit when it is installed, and once at start otherwise.
/// </summary>
internal static class OptionalLive
{
    public const string ToolkitGuid = "com.dev.survivallog.exiledtoolkit";

    public const string ToolkitVersion = ">=0.15.0";

    public const string MissingNote =
        "Exiled's Toolkit is not installed, so settings are read once at start. "
        + "Install Toolkit 0.4.0 or newer to change settings in game without a restart.";

    /// <summary>
    /// Checks the chainloader's loaded plugins by GUID.
    /// </summary>
    public static bool IsToolkitInstalled => IL2CPPChainloader.Instance.Plugins.ContainsKey(ToolkitGuid);

    /// <summary>Applies now, and on the game's main thread after a change, where Toolkit can see one.</summary>
    public static void Watch<T>(ConfigEntry<T> entry, Action<T> apply)
    {
        // entry.Value is read at each apply, so every call uses the current setting.
        Watch(() => apply(entry.Value), entry);
    }

    public static void Watch(Action apply, params ConfigEntryBase[] entries)
    {
        // If Toolkit is missing or cannot be loaded, the setting is applied once and never
        // re-applied.
        if (IsToolkitInstalled && TryWatchWithToolkit(apply, entries))
        {
            return;
        }
        ApplyOnce(apply);
    }

    /// <returns>false when the installed Toolkit lacks what this needs.</returns>
    static bool TryWatchWithToolkit(Action apply, ConfigEntryBase[] entries)
    {
        try
        {
            WatchWithToolkit(apply, entries);
            return true;
        }
        catch (Exception ex) when (ex is TypeLoadException or MissingMethodException
            or FileNotFoundException or FileLoadException)
        {
            Log.Value.LogWarning("Exiled's Toolkit is older than 0.4.0, so settings are read once at start: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Lazy, so the log source is created only when a warning or error is first written.
    /// </summary>
    static readonly Lazy<ManualLogSource> Log = new(() => BepInEx.Logging.Logger.CreateLogSource(typeof(OptionalLive).Assembly.GetName().Name ?? "Settings"));

    /// <summary>Kept out of the caller, which is the part that names the missing assembly.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsTyping() => Typing.IsActive;

    /// <summary>
    /// NoInlining keeps the LiveSettings reference inside this method, so a missing or older
    /// Toolkit fails when this call is made, inside the try in TryWatchWithToolkit, rather than
    /// when the caller is compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void WatchWithToolkit(Action apply, ConfigEntryBase[] entries) => LiveSettings.Watch(apply, entries);

    static void ApplyOnce(Action apply)
    {
        try
        {
            // An exception from apply is logged as an error and not rethrown, so one bad setting
            // does not stop the others.
            apply();
        }
        catch (Exception ex)
        {
            Log.Value.LogError("could not apply a setting: " + ex);
        }
    }
}

/*
 * Stand-in for the game's own code (GameCore.HotUpdate and the namespaces under it): the
 * singletons, managers and records that the mod names, holding plain in-memory state that the
 * host sets up. Each member does the plain thing its name says; no game rule is rebuilt here.
 * Members marked "host's side" are not the game's: they let a run set state up and read it.
 */
using System.Runtime.CompilerServices;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.SLM;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using Il2CppList = Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate
{
    public abstract class BaseSingleton<T> : Il2CppObjectBase where T : BaseSingleton<T>, new()
    {
        private static T? _instance;

        public static bool IsInstanceCreated => _instance is not null;

        public static T Instance
        {
            get => _instance ??= new T();
            set => _instance = value;
        }

        /* Host's side: as if the game had not made it yet. */
        public static void Forget() => _instance = null;
    }

    public sealed class SettingManager : BaseSingleton<SettingManager>
    {
        /* Host's side: the game's language is simplified Chinese. */
        public bool Chinese { get; set; }

        public bool IsChinese() => Chinese;
    }

    public sealed class Config_Item
    {
        public int Category;
        public int TargetFurnitureID;
        public int UseAction;
        public int Life;
    }

    public sealed class Config_Action
    {
        public int EffectConfigID;
    }

    public sealed class Config_Effect
    {
        public string ConfigName = "";
    }

    /* The game's config tables, filled by the host. */
    public sealed class ConfigManager : BaseSingleton<ConfigManager>
    {
        public readonly Dictionary<int, Config_Item> Items = [];
        public readonly Dictionary<int, Config_Action> Actions = [];
        public readonly Dictionary<int, Config_Effect> Effects = [];
        public readonly Dictionary<int, int> DyedPackageSlots = [];
        public readonly Dictionary<int, Il2CppList.List<int>> FurniturePackageItemIds = [];
        public readonly Il2CppList.Dictionary<string, Vector3> PackageNodes = new();

        public Config_Item? Get_Config_Item(int id) => Items.GetValueOrDefault(id);

        public Config_Action? Get_Config_Action(int id) => Actions.GetValueOrDefault(id);

        public Config_Effect? Get_Config_Effect(int id) => Effects.GetValueOrDefault(id);

        public int GetDyedPackageSlot(int itemConfigId) => DyedPackageSlots.GetValueOrDefault(itemConfigId);

        public Il2CppList.List<int>? GetFurniturePackageItemIds(int furnitureConfigId) =>
            FurniturePackageItemIds.GetValueOrDefault(furnitureConfigId);

        public Il2CppList.Dictionary<string, Vector3> GetPackageNodeMap() => PackageNodes;
    }
}

namespace GameCore.HotUpdate.SLM
{
    public sealed class AidDemandSave
    {
        public int ItemId;
        public int Paid;
        public int Need;
    }

    public sealed class AidRequestSave
    {
        public int State;
        public Il2CppList.List<AidDemandSave>? Demands = new();
    }

    public sealed class AidPlatformSave
    {
        public Il2CppList.List<AidRequestSave>? Requests = new();
    }

    public sealed class AidPlatformManager
    {
        public AidPlatformSave? data = new();

        /* A demand names the item config it wants. */
        public static bool IsDemandItemMatch(int demandItemId, int itemConfigId) => demandItemId == itemConfigId;
    }
}

namespace GameCore.HotUpdate.Battle.Logic
{
    public enum GameMode
    {
        SinglePlayer,
        MultiPlayer,
    }

    public enum WorldStateType
    {
        BeforeDisaster,
        AfterDisaster,
    }

    /* Ids for every new stack, drop and agent, unique across worlds. */
    internal static class Ids
    {
        private static long _last = 10_000;

        public static long Next() => Interlocked.Increment(ref _last);
    }

    /* The game's battle world; a new one is a new, empty world with all its managers. */
    public sealed class BattleLogicWorld : BaseSingleton<BattleLogicWorld>
    {
        public BattleLogicWorld()
        {
            _ItemManager = new ItemManager();
            _AgentManager = new AgentManager(this);
            _DropItemManager = new DropItemManager(_ItemManager);
            _ActionManager = new ActionManager(_ItemManager);
            _ToolTableManager = new ToolTableManager(_ItemManager);
            WorldLoop.Add();
        }

        public GameMode GameModeKey;
        public GameTimeManager? _GameTimeManager = new();
        public AgentManager? _AgentManager;
        public ItemManager? _ItemManager;
        public DropItemManager? _DropItemManager;
        public ActionManager? _ActionManager;
        public ToolTableManager? _ToolTableManager;
        public AidPlatformManager? _AidPlatformManager = new();
    }

    /* The game's own per-frame work: the current world carries out its started actions. */
    internal sealed class WorldLoop(IntPtr pointer) : MonoBehaviour(pointer)
    {
        private static bool _isAdded;

        public static void Add()
        {
            if (!_isAdded)
            {
                _isAdded = true;
                Engine.AddComponent<WorldLoop>();
            }
        }

        private void Update()
        {
            if (BattleLogicWorld.IsInstanceCreated)
            {
                BattleLogicWorld.Instance._ActionManager?.CarryOutOne();
            }
        }
    }

    public sealed class GameTimeManager
    {
        public WorldStateType WorldStateType = WorldStateType.AfterDisaster;

        /* Host's side: the hour of the game day. */
        public int Hour;

        public int GetHour() => Hour;
    }

    public static class ExploreSearchStateManager
    {
        /* Host's side: the map the character is on. */
        public static int CurrentMapId { get; set; }

        public static int GetCurrentMapId() => CurrentMapId;
    }

    public sealed class ItemData
    {
        public long InstanceId = Ids.Next();
        public long OwnerId;
        public int ItemConfigId;
        public int ItemCount;
    }

    /* Every stack of items in the world, each owned by a bag, a storage or a door box. */
    public sealed class ItemManager
    {
        /* Host's side: the stacks. */
        public readonly List<ItemData> Items = [];

        /* Host's side: owners whose items the game keeps out of its cost pool. */
        public static readonly HashSet<long> ExcludedFromCostPool = [];

        public static bool IsExcludedFromCostPool(long ownerId) => ExcludedFromCostPool.Contains(ownerId);

        /* Host's side: a new stack. */
        public ItemData Add(long ownerId, int itemConfigId, int count)
        {
            var item = new ItemData { OwnerId = ownerId, ItemConfigId = itemConfigId, ItemCount = count };
            Items.Add(item);
            return item;
        }

        public ItemData? GetItemData(long instanceId) => Items.Find(item => item.InstanceId == instanceId);

        public Il2CppList.List<ItemData> GetItemDataList(long ownerId) => Where(item => item.OwnerId == ownerId);

        public Il2CppList.List<ItemData> GetItemsByConfigId(int itemConfigId) =>
            Where(item => item.ItemConfigId == itemConfigId);

        /* Adds a stack of its own; the hour and the life in hours are not kept here. */
        public bool TryAddItemToBag(long ownerId, int itemConfigId, int count, int hour, int lifeHours)
        {
            Add(ownerId, itemConfigId, count);
            return true;
        }

        public void CostItem(long ownerId, long instanceId, int count)
        {
            if (GetItemData(instanceId) is { } item && item.OwnerId == ownerId)
            {
                Use(item, count);
            }
        }

        public bool TryQuickMoveItem(long instanceId, long fromId, long toId, bool isWhole, bool lockItems)
        {
            if (GetItemData(instanceId) is not { } item || item.OwnerId != fromId)
            {
                return false;
            }
            item.OwnerId = toId;
            return true;
        }

        /* An item can be used while its stack is there and holds that config. */
        public bool VerifyItemUse(long instanceId, int itemConfigId, out string reason)
        {
            var isThere = GetItemData(instanceId) is { ItemCount: > 0 } item && item.ItemConfigId == itemConfigId;
            reason = isThere ? "" : "The item is not there.";
            return isThere;
        }

        internal void Use(ItemData item, int count)
        {
            item.ItemCount -= count;
            if (item.ItemCount <= 0)
            {
                Items.Remove(item);
            }
        }

        private Il2CppList.List<ItemData> Where(Func<ItemData, bool> keep)
        {
            var list = new Il2CppList.List<ItemData>();
            list.AddRange(Items.Where(keep));
            return list;
        }
    }

    public sealed class DropItem : Il2CppObjectBase
    {
        public long InstanceId = Ids.Next();
        public ItemData? Item;
        public bool IsWaveLoot;

        /* Host's side: the drop lies at home. */
        public bool InHome = true;

        public bool HasItem => Item is not null;
    }

    /* Items lying on the ground. */
    public sealed class DropItemManager(ItemManager items)
    {
        /* Host's side: the drops. */
        public readonly List<DropItem> Drops = [];

        /* Host's side: a stack dropped at home. */
        public DropItem Drop(int itemConfigId, int count)
        {
            var drop = new DropItem { Item = new ItemData { ItemConfigId = itemConfigId, ItemCount = count } };
            Drops.Add(drop);
            return drop;
        }

        public void GetDropItemsInHome(Il2CppList.List<DropItem> into) => into.AddRange(Drops.Where(drop => drop.InHome));

        public DropItem? FindDropItem(long instanceId) => Drops.Find(drop => drop.InstanceId == instanceId);

        /* The drop's whole stack goes into the owner's bag and the drop is gone. */
        public bool TryPickupItem(long instanceId, long ownerId, out int picked, bool isAuto)
        {
            picked = 0;
            if (FindDropItem(instanceId) is not { Item: { } item } drop)
            {
                return false;
            }
            item.OwnerId = ownerId;
            items.Items.Add(item);
            Drops.Remove(drop);
            picked = item.ItemCount;
            return true;
        }
    }

    /* One action of a character: using an item, or a walk. */
    public sealed record RoleAction(int ActionId, long ItemId, int ItemConfigId, bool IsMove = false);

    /* Each character's started action lists, carried out one action a frame. */
    public sealed class ActionManager(ItemManager items)
    {
        /* Host's side: the lists by character. */
        public readonly Dictionary<long, List<List<RoleAction>>> Queues = [];

        public int CountPendingItemUses(long roleId, int itemConfigId) =>
            Lists(roleId).Sum(list => list.Count(action => !action.IsMove && action.ItemConfigId == itemConfigId));

        public int GetCurrentActionIdForGm(long roleId) => Lists(roleId).FirstOrDefault()?.FirstOrDefault()?.ActionId ?? 0;

        public int GetQueueLengthForGm(long roleId) => Lists(roleId).Count;

        public bool IsNextPendingActionMove(long roleId) =>
            Lists(roleId).SelectMany(list => list).Skip(1).FirstOrDefault()?.IsMove ?? false;

        internal void Start(long roleId, List<RoleAction> list)
        {
            if (!Queues.TryGetValue(roleId, out var lists))
            {
                Queues[roleId] = lists = [];
            }
            lists.Add(list);
        }

        /* The first started action is carried out: a use takes one unit of its item, if still there. */
        internal void CarryOutOne()
        {
            if (Queues.Values.FirstOrDefault(lists => lists.Count > 0) is not { } lists)
            {
                return;
            }
            var action = lists[0][0];
            lists[0].RemoveAt(0);
            if (lists[0].Count == 0)
            {
                lists.RemoveAt(0);
            }
            if (!action.IsMove && items.GetItemData(action.ItemId) is { } item)
            {
                items.Use(item, 1);
            }
        }

        private List<List<RoleAction>> Lists(long roleId) => Queues.GetValueOrDefault(roleId) ?? [];
    }

    public class Agent : Il2CppObjectBase
    {
        public long InstanceId = Ids.Next();
        public int AgentConfigId;

        internal BattleLogicWorld? World;
    }

    public class Furniture : Agent
    {
        public int MapId;

        /* Host's side: the furniture holds items, as a storage does. */
        public bool HasBag;
    }

    public sealed class BagFurniture : Furniture
    {
        /* Host's side: furniture configs that can't be packed back. */
        public static HashSet<int>? DismantleBlockedPackages = [];

        /* Host's side: furniture owned from before the disaster. */
        public static readonly HashSet<int> PreDisasterFurnitureLedger = [];

        public bool _IsDoorBox_k__BackingField;
        public bool _IsShow_k__BackingField = true;
        public int _FurnitureConfigId_k__BackingField;
        public int _DyeSlot_k__BackingField;

        /* Which door box this is, for a door box. */
        public int DoorBox;

        public static void RevokePreDisasterFurnitureLedger(int furnitureId) => PreDisasterFurnitureLedger.Remove(furnitureId);
    }

    public sealed class TransformComponent
    {
        public Vector3 Position;
    }

    /* The character's home building: its package spots, purchases and bag furniture. */
    public sealed class BuildComponent(AgentManager agents)
    {
        /* Furniture id to the name of the package point it stands on. */
        public Il2CppList.Dictionary<long, string>? _PackagePointMap_k__BackingField = new();

        /* Furniture id to the shop it was bought from. */
        public Il2CppList.Dictionary<long, int>? _PurchaseSourceMap_k__BackingField = new();

        /* Host's side: the counts the component answers with. */
        public int PurchaseCount;
        public int MaxCapacity = 20;
        public int FreePackagePoints;

        public int GetPurchaseCount() => PurchaseCount;

        public int GetMaxCapacity() => MaxCapacity;

        public int GetFreePackagePointCount() => FreePackagePoints;

        public void DestroyBagFurniture(long instanceId)
        {
            agents.Agents.RemoveAll(agent => agent.InstanceId == instanceId);
            _PackagePointMap_k__BackingField?.Remove(instanceId);
        }

        public void RemovePurchased(long instanceId) => _PurchaseSourceMap_k__BackingField?.Remove(instanceId);

        public long CreateBagFurniture(int furnitureConfigId, Vector3 position, bool isDoorBox, int doorBox) =>
            agents.Add(new BagFurniture
            {
                AgentConfigId = furnitureConfigId,
                _FurnitureConfigId_k__BackingField = furnitureConfigId,
                _IsDoorBox_k__BackingField = isDoorBox,
                DoorBox = doorBox,
            }).InstanceId;
    }

    public sealed class LeadingRole : Agent
    {
        private readonly List<RoleAction> _actionCache = [];

        /* Host's side: the character's components. */
        public readonly List<object> Components = [];

        public T? GetAgentComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        /* Lines an action up; nothing starts until DoLeadingRoleActionCache. */
        public void AddLeadingRoleAction(int actionId, long itemId, Vector3 point, Quaternion rotation) =>
            _actionCache.Add(new RoleAction(actionId, itemId,
                World?._ItemManager?.GetItemData(itemId)?.ItemConfigId ?? 0));

        public void DoLeadingRoleActionCache()
        {
            if (_actionCache.Count > 0)
            {
                World?._ActionManager?.Start(InstanceId, [.. _actionCache]);
                _actionCache.Clear();
            }
        }

        public void ClearLeadingRoleActionCache() => _actionCache.Clear();

        /* The door box screen is redrawn from the items; nothing renders here. */
        public void PushDoorBoxToRedux()
        {
        }
    }

    /* The characters and furniture of the world. */
    public sealed class AgentManager(BattleLogicWorld world)
    {
        /* Host's side: the agents. */
        public readonly List<Agent> Agents = [];

        /* Host's side: the home map. */
        public int HomeMapId = 1;

        /* Host's side, and the game's own way to add furniture. */
        public T Add<T>(T agent) where T : Agent
        {
            agent.World = world;
            Agents.Add(agent);
            return agent;
        }

        public LeadingRole? GetLeadingRole() => Agents.OfType<LeadingRole>().FirstOrDefault();

        public Agent? GetAgent(long instanceId) => Agents.Find(agent => agent.InstanceId == instanceId);

        public BagFurniture? FindDoorBoxFurniture(int doorBox) =>
            Agents.OfType<BagFurniture>().FirstOrDefault(furniture => furniture._IsDoorBox_k__BackingField && furniture.DoorBox == doorBox);

        public bool IsHomeMap(int mapId) => mapId == HomeMapId;

        public int GetHomeMapId() => HomeMapId;

        /* Furniture on the map that holds items. */
        public Il2CppList.List<Furniture> GetFurnituresWithBag(int mapId, bool includeHidden, bool includeLocked, bool includeVehicles)
        {
            var list = new Il2CppList.List<Furniture>();
            list.AddRange(Agents.OfType<Furniture>().Where(furniture => furniture.MapId == mapId && furniture.HasBag));
            return list;
        }
    }

    public static class VehicleConfig
    {
        /* The owner ids of the two door boxes, fixed by the config. */
        private const long FirstBoxOwnerId = 900_000_000;
        private const int BoxCount = 2;

        public static long GetBoxOwnerId(int box) => FirstBoxOwnerId + box;

        public static bool IsBoxOwner(long ownerId) => ownerId >= FirstBoxOwnerId && ownerId < FirstBoxOwnerId + BoxCount;
    }

    public static class StrangerTradeActiveManager
    {
        /* Host's side: drone hub configs, and furniture away on a trade trip. */
        public static readonly HashSet<int> DroneHubConfigIds = [];
        public static readonly Dictionary<long, object> Trips = [];

        public static bool IsDroneHub(int agentConfigId) => DroneHubConfigIds.Contains(agentConfigId);

        public static object? TripOf(Furniture furniture) => Trips.GetValueOrDefault(furniture.InstanceId);
    }

    public static class NeighborRules
    {
        /* Host's side: the basket furniture's config id, 0 for none. */
        public static int BasketFurnitureId { get; set; }

        public static int GetBasketFurnitureId() => BasketFurnitureId;
    }

    /* The workbenches, and the entryway that crafted furniture can be unpacked to. */
    public sealed class ToolTableManager(ItemManager items)
    {
        /* Host's side: the ids of the items a finished craft made, and the entryway's free spots. */
        public readonly List<long> NewItemIds = [];
        public int EntranceRoom;

        /* Host's side: the item configs that are furniture packages. */
        public static readonly HashSet<int> FurniturePackageItems = [];

        public static bool IsFurniturePackageItem(int itemConfigId) => FurniturePackageItems.Contains(itemConfigId);

        /* Fills result with the new items of the craft, once. */
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppList.List<long> CollectNewItemIds(int itemConfigId, Il2CppList.List<long> result)
        {
            result.AddRange(NewItemIds);
            NewItemIds.Clear();
            return result;
        }

        public int GetEntranceRoom() => EntranceRoom;

        /* Takes the packages out of the bag, up to the entryway's room; returns how many went. */
        public int UnpackPackagesToEntrance(Il2CppList.List<long> itemIds)
        {
            var sent = 0;
            foreach (var itemId in itemIds)
            {
                if (sent < EntranceRoom && items.GetItemData(itemId) is { } item)
                {
                    items.Items.Remove(item);
                    sent++;
                }
            }
            EntranceRoom -= sent;
            return sent;
        }
    }
}

/*
 * The host's part of a run: a stand-in world with the character at home after the disaster, its
 * home building with free package spots, and package configs as the game's tables hold them.
 * The tests build their worlds with it too.
 */
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using UnityEngine;
using UnpackAll.Core;

namespace UnpackAll.Example;

public sealed class HomeWorld
{
    private const int UnpackAction = 501;
    private const int UnpackEffectId = 601;

    public HomeWorld(int freeSpots)
    {
        World = BattleLogicWorld.Instance = new BattleLogicWorld();
        Config = ConfigManager.Instance = new ConfigManager();
        Config.Actions[UnpackAction] = new Config_Action { EffectConfigID = UnpackEffectId };
        Config.Effects[UnpackEffectId] = new Config_Effect { ConfigName = PackageRules.UnpackEffect };
        Config.PackageNodes["HomePackage1"] = new Vector3(4, 0, 2);
        SettingManager.Instance = new SettingManager();
        ReduxUISystem.Instance = new ReduxUISystem();
        Agents = World._AgentManager!;
        Items = World._ItemManager!;
        Role = Agents.Add(new LeadingRole());
        Build = new BuildComponent(Agents) { FreePackagePoints = freeSpots };
        Role.Components.Add(Build);
        Role.Components.Add(new TransformComponent());
        ExploreSearchStateManager.CurrentMapId = Agents.HomeMapId;
    }

    public BattleLogicWorld World { get; }
    public ConfigManager Config { get; }
    public AgentManager Agents { get; }
    public ItemManager Items { get; }
    public LeadingRole Role { get; }
    public BuildComponent Build { get; }

    /* A furniture package config, unpacked by the game's unpack effect. */
    public int Package(int configId)
    {
        Config.Items[configId] = new Config_Item
        {
            Category = PackageRules.PackageCategory,
            TargetFurnitureID = configId + 1000,
            UseAction = UnpackAction,
        };
        return configId;
    }

    public ItemData InBag(int configId, int count) => Items.Add(Role.InstanceId, Package(configId), count);
}

/*
 * Each job of the mod, run from Plugin.Load() in the stand-in host: the game's own calls and the
 * player's key, clicks and page messages go in, and what the screen, the page, the game's state
 * and the log show comes out.
 */
using ExiledToolkit;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using GameCore.HotUpdate.SLM;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnpackAll.Core;
using UnpackAll.Example;

namespace UnpackAll.Tests;

/// <summary>
/// Shares the one Host fixture, so the mod is loaded once, and each test starts with host.Fresh to
/// reset the screen lines, the typing flag, the scene and the web view.
/// </summary>
[Collection(HostCollection.Name)]
public sealed class JobTests(Host host)
{
    [Fact]
    public void Load_logs_the_start_and_each_hook_and_frames_reach_the_session()
    {
        // The fresh home has nothing in the bag or on the floor, so the key press ends in the
        // no-packages line.
        host.Fresh();

        Host.Press(KeyCode.U);
        // Quit delivers OnApplicationQuit to each added component before the log file is read from
        // disk.
        Engine.Quit();

        Assert.Contains("No packages in your bag or on the floor at home.", Host.Shown());
        var log = File.ReadAllText(host.LogPath);
        Assert.Contains("===== Unpack All 0.9.0 started", log);
        Assert.Contains("listening for inventory button messages", log);
        Assert.Contains("crafted furniture packages can go to the entryway", log);
        Assert.Contains("the Pick up entry is sent as the click menu opens", log);
    }

    [Fact]
    public void The_key_unpacks_the_bag_then_the_floor_up_to_the_free_spots()
    {
        // Four free spots cap the run: the three bag packages (two of 301, one of 302) come first,
        // then one of the two 303s from the floor fills the fourth spot, and the other floor one
        // is picked up to wait in the bag.
        var home = host.Fresh(freeSpots: 4);
        home.InBag(301, 2);
        home.InBag(302, 1);
        home.World._DropItemManager!.Drop(home.Package(303), 2);

        Host.Press(KeyCode.U);

        Assert.Equal(("Unpack All", "Unpacking 4 packages. Picked up 2 from the floor, 1 waiting in your bag."),
            Assert.Single(ScreenLines.Shown));
        var actions = home.World._ActionManager!;
        // Pending uses per config follow that order: 2 of 301, 1 of 302 and only 1 of 303.
        Assert.Equal([2, 1, 1], new[] { 301, 302, 303 }.Select(config => actions.CountPendingItemUses(home.Role.InstanceId, config)));
        // An empty drop list shows both floor packages were picked up, even though only one had a
        // spot.
        Assert.Empty(home.World._DropItemManager.Drops);
    }

    [Fact]
    public void The_mods_menu_entry_unpacks_and_takes_from_storages_with_the_bag_open()
    {
        var home = host.Fresh(freeSpots: 2);
        home.InBag(301, 1);
        // The storage is placed on the home map and has a bag, and it holds package 304.
        var storage = home.Agents.Add(new Furniture { MapId = home.Agents.HomeMapId, HasBag = true });
        var stored = home.Items.Add(storage.InstanceId, home.Package(304), 1);
        // Opening the backpack window sets up the open bag the test name refers to.
        ReduxUISystem.Instance.Show<WebUI_BackpackUI>(new State_Web_BackpackUI());
        var includeStorages = host.Setting("Unpack", "IncludeStorages", false);
        includeStorages.Value = true;
        // The finally puts the setting back, because the Host and its config outlive this test.
        try
        {
            var entry = Assert.Single(ModsMenu.Entries);
            Assert.Equal(("Unpack all", "U"), (entry.Label, entry.Hotkey));
            // The two free spots take the bag's 301 and the stored 304, which is why the line
            // reads 2 packages and 1 from storages.
            ModsMenu.Click(entry.Id);
        }
        finally
        {
            includeStorages.Value = false;
        }

        Assert.Contains("Unpacking 2 packages. Took 1 from storages.", Host.Shown());
        // The stored item's owner becoming the role is how the take from the storage shows.
        Assert.Equal(home.Role.InstanceId, stored.OwnerId);
    }

    [Fact]
    public void The_key_does_nothing_while_the_player_types()
    {
        var home = host.Fresh();
        home.InBag(301, 1);
        // With typing active, the press must neither show a line nor queue any action for the
        // role.
        Typing.IsActive = true;

        Host.Press(KeyCode.U);

        Assert.Empty(ScreenLines.Shown);
        Assert.Equal(0, home.World._ActionManager!.GetQueueLengthForGm(home.Role.InstanceId));
    }

    [Fact]
    public void The_watch_tells_of_a_started_unpack_that_never_opened_its_package()
    {
        var home = host.Fresh();
        home.InBag(301, 2);
        Host.Press(KeyCode.U);
        // The second press comes while the first run is still pending, so it only gets the
        // already-unpacking line.
        Host.Press(KeyCode.U);
        Assert.Contains("Already unpacking 1 package. Press again once it is done.", Host.Shown());
        // The game drops the second unpack before it runs.
        home.World._ActionManager!.Queues[home.Role.InstanceId].Clear();

        var line = "1 of 2 unpacks ended without opening its package, see BepInEx/unpack-all.log.";
        // The loop steps a frame every 20 ms for the watch's settle time plus three seconds, and
        // stops early once the line shows up.
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(UnpackWatch.SettleSeconds + 3);
        while (!Host.Shown().Contains(line) && DateTime.UtcNow < until)
        {
            Engine.Step();
            Thread.Sleep(20);
        }

        // Clearing the queue leaves 1 of the 2 started unpacks with its package unopened, and that
        // is what the watch reports.
        Assert.Contains(line, Host.Shown());
    }

    [Fact]
    public void The_pick_up_entry_puts_a_yard_package_back_in_the_bag()
    {
        var home = host.Fresh();
        var package = YardPackage(home);

        Ac_SelectMenu_Open.SendAction(package.InstanceId);
        // Opening the click menu sends the probe first, then the entry, enabled because its
        // refusal text is empty.
        Assert.Equal([PageCalls.Probe, PageCalls.PickMenu("", "Pick up", Texts.PickUpTip.En)], host.View.Scripts);
        // The step that follows gives the mod a frame to carry out the page's message.
        host.View.HandleMessageEmitted("slmod|unpackall|pickup");
        Engine.Step();

        // Item 701 is the bag form that YardPackage maps furniture config 700 to.
        Assert.Equal(701, Assert.Single(home.Items.GetItemDataList(home.Role.InstanceId)).ItemConfigId);
        Assert.Null(home.Agents.GetAgent(package.InstanceId));
        // Each check is one effect of the pick-up: the item is in the bag, the agent is gone, the
        // spot map is empty, the line is shown, the menu is closed and the page is answered.
        Assert.Empty(home.Build._PackagePointMap_k__BackingField!);
        Assert.Equal(["Package put back in your bag."], Host.Shown());
        Assert.False(ReduxUISystem.Instance.IsUIActive(Il2CppType.Of<WebUI_SelectMenu>()));
        Assert.Equal(PageCalls.Answered, host.View.Scripts[^1]);
    }

    [Fact]
    public void A_package_being_moved_gets_a_disabled_entry_in_the_games_language()
    {
        var home = host.Fresh();
        SettingManager.Instance.Chinese = true;
        var package = YardPackage(home);
        package._IsShow_k__BackingField = false;

        // With its show flag cleared the package counts as being moved, so the entry comes
        // disabled with the refusal in Chinese.
        Ac_SelectMenu_Open.SendAction(package.InstanceId);

        Assert.Equal(PageCalls.PickMenu("它正在搬动或安装", "拿起", Texts.PickUpTip.Zh), host.View.Scripts[^1]);
    }

    [Fact]
    public void A_page_without_the_script_gets_it_and_the_entry_again_once_ready()
    {
        var home = host.Fresh();
        var package = YardPackage(home);
        Ac_SelectMenu_Open.SendAction(package.InstanceId);
        // Kept so the entry sent again after the page reports ready can be compared with it.
        var entry = host.View.Scripts[^1];

        // A noscript message makes the mod send its page script, which is known by the
        // window.__slunpackall name in the last script.
        host.View.HandleMessageEmitted("slmod|unpackall|noscript");
        Engine.Step();
        Assert.Contains("window.__slunpackall", host.View.Scripts[^1]);
        host.View.HandleMessageEmitted("slmod|unpackall|ready");
        Engine.Step();

        // Once the page is ready, the identical entry call is sent again.
        Assert.Equal(entry, host.View.Scripts[^1]);
    }

    [Fact]
    public void Crafted_packages_go_to_the_entryway_unless_a_commission_wants_them_or_it_is_off()
    {
        var home = host.Fresh();
        var tables = home.World._ToolTableManager!;
        // The ids are made in the order 802, 801, 803, and each config is registered as a
        // furniture package item and added to the bag.
        var crafted = new[] { 802, 801, 803 }.Select(config =>
        {
            ToolTableManager.FurniturePackageItems.Add(config);
            return home.Items.Add(home.Role.InstanceId, config, 1).InstanceId;
        }).ToArray();
        var request = new AidRequestSave();
        request.Demands!.Add(new AidDemandSave { ItemId = 802, Need = 1 });
        home.World._AidPlatformManager!.data!.Requests!.Add(request);
        // Room 1 at the entryway and a commission wanting 802 mean 802 is skipped, 801 is sent and
        // 803 stays, so crafted[0] and crafted[2] come back.
        tables.EntranceRoom = 1;

        Assert.Equal([crafted[0], crafted[2]], Craft(tables, crafted));
        Engine.Step();
        Assert.Equal(["1 crafted furniture package sent to the entryway. Remember to install it."], Host.Shown());

        var craftedToDoor = host.Setting("Furniture", "CraftedToDoor", true);
        craftedToDoor.Value = false;
        try
        {
            // With the setting off, every crafted id comes back and none is sent.
            Assert.Equal(crafted, Craft(tables, crafted));
        }
        finally
        {
            craftedToDoor.Value = true;
        }
    }

    private static long[] Craft(ToolTableManager tables, long[] made)
    {
        // The made ids are queued as new, and the list CollectNewItemIds returns holds the ones
        // left where they are.
        tables.NewItemIds.AddRange(made);
        return [.. tables.CollectNewItemIds(800, new Il2CppSystem.Collections.Generic.List<long>())];
    }

    /* A bought package on a home package spot, whose bag form is item 701. */
    private static BagFurniture YardPackage(HomeWorld home)
    {
        var package = home.Agents.Add(new BagFurniture { _FurnitureConfigId_k__BackingField = 700 });
        // "HomePackage3" fits the home package spot form of the prefix followed by digits.
        home.Build._PackagePointMap_k__BackingField![package.InstanceId] = "HomePackage3";
        home.Config.FurniturePackageItemIds[700] = [701];
        return package;
    }
}

/*
 * Sets the add-on up once at load: it binds three config entries, builds one log whose Write and
 * Detail every other part reports through, and builds one UnpackSession that the menu hook, the
 * key watcher and the per-frame UnpackTicker share. Harmony patches are applied only after the
 * session exists, because the menu hook is handed session.MenuOpened. The ticker's static fields
 * are filled before AddComponent, so they are set when the component is created. Live config
 * changes reach the session, the package finder and the crafted-delivery hook through
 * OptionalLive.Watch handlers.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System;
using System.IO;
using System.Threading;
using UnityEngine;
using UnpackAll.Adapters;
using UnpackAll.Core;

namespace UnpackAll;

[BepInPlugin(Guid, "Unpack All", Version)]
[BepInDependency(OptionalLive.ToolkitGuid, OptionalLive.ToolkitVersion)]
public sealed class Plugin : BasePlugin
{
    private const string Guid = "com.dev.survivallog.unpackall";
    private const string Version = "0.9.0";

    public override void Load()
    {
        // The default comes from KeyGate.DefaultKeyName, so no key is bound out of the box;
        // Enum.Parse would throw here if that name were not a KeyCode name.
        ConfigEntry<KeyCode> hotkey = Config.Bind(
            "Controls",
            "UnpackKey",
            Enum.Parse<KeyCode>(KeyGate.DefaultKeyName),
            "Key that unpacks the packages in your bag first, then the ones on the floor at home, up to your free package spots. If IncludeStorages is true, packages in storages at home are unpacked last. Unbound by default: use Unpack all in the inventory's Mods menu, or set a key here. The key does nothing while you are typing in a text box.\n按下此键先拆封背包里的包裹，再拆封家里地上的包裹，数量以空余的包裹位为限。IncludeStorages 设为 true 时，最后还会拆封家里储物家具中的包裹。默认不绑定按键：请使用背包界面 Mods 菜单里的「全部拆封」，或在此设置一个按键。在文本框中输入文字时，此键不起作用。");
        ConfigEntry<bool> includeStorages = Config.Bind(
            "Unpack",
            "IncludeStorages",
            false,
            "When true, packages in storages at home are unpacked too, after the bag and the floor. A storage stack is moved into your bag only if all of it fits your free package spots, and nothing is taken while a storage, workbench, shop or trade window is open. False, the default, leaves storages alone.\n设为 true 时，拆完背包和家里地上的包裹后，还会拆封家里储物家具中的包裹。储物家具里的一组包裹只有能全部放进空余的包裹位时，才会整组移进背包；开着储物、工作台、商店或交易界面时不会取出任何东西。设为 false（默认）则不动储物家具。");
        ConfigEntry<bool> craftedToDoor = Config.Bind(
            "Furniture",
            "CraftedToDoor",
            true,
            "When true, every furniture package you craft at a workbench is sent to the entryway at once, as the result window's Unpack to Entryway button does. A package that an open Aid Platform commission asks for stays a package, and when the entryway is full the rest stay packages in your bag. False leaves crafted packages in your bag.\n设为 true 时，在工作台做好的家具包裹会立刻送到玄关，和结果界面的「拆到玄关」按钮一样。援助平台上未完成的委托需要的包裹会保留为包裹；玄关放满后，其余的包裹留在背包里。设为 false 则做好的包裹留在背包里。");
        UnpackLog log = new(Log, Path.Combine(BepInEx.Paths.BepInExRootPath, "unpack-all.log"));
        Harmony harmony = new(Guid);
        // Kept in a local because the storages handler below sets IncludeStorages on this same
        // instance, which the session also holds.
        GamePackages packages = new(log.Write, log.Detail);
        UnpackSession session = new(packages, new GamePickUp(log.Write),
            new WebPage(log.Write), log.Write, log.Detail);
        // Written before any hook is applied, so hook messages in the log come after this start
        // line.
        log.Write("===== Unpack All " + Version + " started");
        // Without Toolkit the settings below are applied this once, so the player is told here.
        if (!OptionalLive.IsToolkitInstalled)
        {
            log.Write(OptionalLive.MissingNote);
        }
        PageMessages.Apply(harmony, log.Write);
        CraftedDelivery.Apply(harmony, log.Write, log.Detail);
        MenuOpening.Apply(harmony, session.MenuOpened, log.Write);
        OptionalLive.Watch(hotkey, key =>
        {
            session.UseKey(key);
            log.Write($"unpack key {key}");
        });
        // Storage unpacking is switched on the shared finder, not on the session.
        OptionalLive.Watch(includeStorages, isOn =>
        {
            packages.IncludeStorages = isOn;
            log.Write("storages " + (isOn ? "on" : "off"));
        });
        OptionalLive.Watch(craftedToDoor, isOn =>
        {
            CraftedDelivery.IsOn = isOn;
            log.Write("crafted furniture to the entryway " + (isOn ? "on" : "off"));
        });
        UnpackTicker.Session = session;
        UnpackTicker.Log = log.Write;
        UnpackTicker.Quit = log.Finish;
        AddComponent<UnpackTicker>();
        StartWarmUp();
    }

    /*
     * Runs the one-time warm-up on a background thread while the game starts, so the
     * game's main thread does not pay for it. A failure is ignored.
     */
    private static void StartWarmUp()
    {
        // IsBackground keeps this thread from holding the process open at exit; the catch matters
        // because an unhandled exception on a thread ends the whole process.
        new Thread(() =>
        {
            try
            {
                WarmUp.Run();
            }
            catch (Exception)
            {
            }
        })
        { IsBackground = true, Name = "UnpackAll warm-up" }.Start();
    }
}

/*
 * The stand-in host the job tests share: the mod is loaded once per run, as Harmony's patches last
 * for the process, with Toolkit marked as loaded and the unpack key bound to U. Each test starts
 * from a new world, an empty screen and a fresh web view.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using ExiledToolkit;
using UnityEngine;
using UnpackAll.Example;
using Vuplex.WebView;
using Vuplex.WebView.Internal;

namespace UnpackAll.Tests;

public sealed class Host
{
    public Host()
    {
        IL2CPPChainloader.Instance.Plugins["com.dev.survivallog.exiledtoolkit"] = new PluginInfo();
        Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "unpack-all-tests-" + Guid.NewGuid().ToString("N"), "BepInEx");
        LogPath = Path.Combine(Paths.BepInExRootPath, "unpack-all.log");
        // The game runs before the mod loads, so its own frame work comes before the mod's.
        _ = new HomeWorld(freeSpots: 0);
        Plugin.Load();
        Setting("Controls", "UnpackKey", KeyCode.None).Value = KeyCode.U;
    }

    public Plugin Plugin { get; } = new();

    public string LogPath { get; }

    public BaseWebView View { get; private set; } = new();

    public ConfigEntry<T> Setting<T>(string section, string key, T value) => Plugin.Config.Bind(section, key, value, "");

    public HomeWorld Fresh(int freeSpots = 5)
    {
        ScreenLines.Shown.Clear();
        Typing.IsActive = false;
        UnityEngine.Object.Scene.Clear();
        View = new BaseWebView();
        UnityEngine.Object.Scene.Add(new CanvasWebViewPrefab { WebView = View });
        return new HomeWorld(freeSpots);
    }

    public static IEnumerable<string> Shown() => ScreenLines.Shown.Select(line => line.Text);

    public static void Press(KeyCode key)
    {
        Input.Press(key);
        Engine.Step();
    }
}

[CollectionDefinition(Name)]
public sealed class HostCollection : ICollectionFixture<Host>
{
    public const string Name = "host";
}

/*
 * Does the host's part and no more: sets up a stand-in world, marks Toolkit as loaded, loads the
 * mod as the mod loader does, binds the unpack key as the player does in the settings, presses it
 * for one frame, steps frames until the started unpack has been watched through, quits, and prints
 * what was shown on screen and the mod's log.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ExiledToolkit;
using UnityEngine;
using UnpackAll;
using UnpackAll.Core;
using UnpackAll.Example;

var home = new HomeWorld(freeSpots: 5);
home.InBag(301, 2);
home.InBag(302, 1);
IL2CPPChainloader.Instance.Plugins["com.dev.survivallog.exiledtoolkit"] = new PluginInfo();
Paths.BepInExRootPath = Path.Combine(AppContext.BaseDirectory, "BepInEx");
var logPath = Path.Combine(Paths.BepInExRootPath, "unpack-all.log");
File.Delete(logPath);

var plugin = new Plugin();
plugin.Load();
plugin.Config.Bind("Controls", "UnpackKey", KeyCode.None, "").Value = KeyCode.U;

Input.Press(KeyCode.U);
Engine.Step();
// The watch ends once the queue has stayed empty for its settling time.
var until = DateTime.UtcNow + TimeSpan.FromSeconds(UnpackWatch.SettleSeconds + 1);
while (DateTime.UtcNow < until)
{
    Engine.Step();
    Thread.Sleep(16);
}
Engine.Quit();

Console.WriteLine("== shown on screen");
foreach (var (source, text) in ScreenLines.Shown)
{
    Console.WriteLine($"[{source}] {text}");
}
Console.WriteLine("== " + logPath);
Console.Write(File.ReadAllText(logPath));

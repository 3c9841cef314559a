/*
 * Joins the mod's parts on the game's main thread. A key press or the Mods menu entry runs one
 * unpack and shows its line; a started unpack is then watched each frame until it settles. The
 * click menu opening sends the Pick up entry to the page, and the page's messages are drained each
 * frame. Crafted packages sent to the entryway are told once a frame.
 */
using System;
using System.Linq;
using ExiledToolkit;
using UnityEngine;
using UnpackAll.Core;

namespace UnpackAll.Adapters;

internal sealed class UnpackSession(GamePackages packages, GamePickUp pickUp, WebPage page,
    Action<string> log, Action<string> detail)
{
    private KeyCode _key = KeyCode.None;

    /// <summary>The last Pick up entry sent, sent again when the page script comes in.</summary>
    private string? _pickMenu;

    private UnpackWatch? _watch;

    /// <summary>
    /// Copied when the watch starts, because the next read clears the configs GamePackages keeps.
    /// </summary>
    private int[] _watchedConfigs = [];

    /// <summary>Binds the key, and puts the Mods menu entry in with the key's name on it.</summary>
    public void UseKey(KeyCode key)
    {
        _key = key;
        ModsMenu.Add(MenuRow.Entry(key == KeyCode.None ? null : key.ToString(), Unpack));
    }

    /// <summary>The click menu opens on an entry: the page gets the Pick up entry for it.</summary>
    public void MenuOpened(long id)
    {
        GameMenu.Opening(id);
        var isChinese = GameLanguage.IsChinese();
        _pickMenu = PageCalls.PickMenu(PickUpRun.EntryState(pickUp, id, isChinese),
            Texts.PickUpLabel.Pick(isChinese), Texts.PickUpTip.Pick(isChinese));
        page.Run(PageCalls.Probe);
        page.Run(_pickMenu);
    }

    /// <summary>One frame: the key, the page's messages, the watch and crafted deliveries.</summary>
    public void Tick()
    {
        if (KeyGate.Fires(_key != KeyCode.None, Input.GetKeyDown(_key), OptionalLive.IsTyping))
        {
            Unpack();
        }
        while (PageMessages.TryTake(out var command))
        {
            Handle(command);
        }
        Watch();
        Show(CraftedToDoor.Message(CraftedDelivery.TakeSent(), GameLanguage.IsChinese()));
    }

    private void Unpack()
    {
        try
        {
            var outcome = UnpackRun.Run(packages);
            log("unpack: " + outcome);
            Show(OutcomeMessage.Describe(outcome, GameLanguage.IsChinese()));
            if (outcome is UnpackOutcome.Done { Tally.Queued: > 0 } done)
            {
                StartWatch(done.Tally.Queued);
            }
        }
        catch (Exception ex)
        {
            log("unpack failed: " + ex);
            Show(Texts.Failed.Pick(GameLanguage.IsChinese()));
        }
    }

    private void StartWatch(int queued)
    {
        _watchedConfigs = packages.LinedUpConfigs.ToArray();
        _watch = packages.LookAtStarted(_watchedConfigs) is { } look
            ? new UnpackWatch(queued, look.BagUnits)
            : null;
    }

    private void Watch()
    {
        // A frame whose look faults is skipped; the watch goes on with the next one.
        if (_watch is null || packages.LookAtStarted(_watchedConfigs) is not { } look)
        {
            return;
        }
        switch (_watch.Observe(look.Pending, look.BagUnits, Clock.Now))
        {
            case WatchStep.Changed changed:
                detail($"unpack watch: {changed.Pending} pending, {changed.Consumed} opened; {packages.QueueLine()}");
                break;
            case WatchStep.Finished finished:
                log($"unpack watch finished: {finished.Consumed} of {finished.Started} opened");
                Show(OutcomeMessage.Describe(finished, GameLanguage.IsChinese()));
                _watch = null;
                break;
        }
    }

    private void Handle(PageCommand command)
    {
        switch (command)
        {
            case PageCommand.NoScript:
                page.PutScriptIn();
                break;
            case PageCommand.Ready when _pickMenu is not null:
                page.Run(_pickMenu);
                break;
            case PageCommand.PickUp:
                PickUp();
                break;
            case PageCommand.Unknown unknown:
                log("unknown page message: " + unknown.Text);
                break;
        }
    }

    private void PickUp()
    {
        try
        {
            var id = GameMenu.OpenOn();
            var outcome = PickUpRun.Run(pickUp, id);
            log("pick up: " + outcome);
            Show(PickUpMessage.Describe(outcome, GameLanguage.IsChinese()));
            if (id is { } open)
            {
                GameMenu.CloseIfOn(open);
            }
            page.Run(PageCalls.Answered);
        }
        catch (Exception ex)
        {
            log("pick up failed: " + ex);
            Show(Texts.PickUpError.Pick(GameLanguage.IsChinese()));
        }
    }

    private static void Show(string? line)
    {
        if (line is not null)
        {
            ScreenLines.Show(Texts.Source.Pick(GameLanguage.IsChinese()), line);
        }
    }
}

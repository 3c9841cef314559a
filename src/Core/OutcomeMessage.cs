/*
 * Turns an UnpackOutcome, or a finished watch, into one English or Chinese line for the result
 * screen. Describe(UnpackOutcome) switches on the outcome kind, and Done tallies go to a builder
 * for each language. That builder adds a sentence only for each nonzero count, in a fixed order.
 * Reasons taken from the game are stripped of rich-text tags and closing punctuation before being
 * placed inside a sentence that adds its own ending.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnpackAll.Core;

/* The result screen's line for an outcome. */
public static class OutcomeMessage
{
    /* Where the log is, for lines that point to it. */
    private static readonly Phrase SeeLog = new("see BepInEx/unpack-all.log.",
        "详见 BepInEx/unpack-all.log。");

    /* Where a result line might end: a reason's own period is cut, a screen sentence
       gets a period. */
    private static readonly char[] ClosingPunctuation = ".!?。！？ \t\r\n".ToCharArray();

    /* Rich-text tags such as <b>, </size>, <size=60> and <#ff0000>: tags only, never a
       plain "3 < 5". */
    private static readonly Regex RichTextTag = new(@"</?[A-Za-z][^<>]*>|<#[0-9A-Fa-f]{3,8}>",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// NoGame gives null, meaning no screen line; any other unlisted outcome type throws rather
    /// than showing nothing.
    /// </summary>
    public static string? Describe(UnpackOutcome outcome, bool isChinese = false) =>
        outcome switch
        {
            UnpackOutcome.NoGame => null,
            UnpackOutcome.NotReady notReady =>
                isChinese ? $"现在无法拆封：{Reason(notReady.Reason, isChinese)}。"
                          : $"Can't unpack right now: {Reason(notReady.Reason, isChinese)}.",
            UnpackOutcome.AlreadyUnpacking busy =>
                isChinese ? $"正在拆封 {busy.Queued} 个包裹，拆完后再按一次。"
                          : $"Already unpacking {Packages(busy.Queued)}. Press again once {ItOrThey(busy.Queued)} {IsOrAre(busy.Queued)} done.",
            UnpackOutcome.NothingToUnpack nothing => NothingMessage(nothing.HasLookedInStorages,
                isChinese),
            UnpackOutcome.QueueBusy =>
                isChinese ? "请先完成或取消排队中的行动。" : "Finish or cancel your queued actions first.",
            UnpackOutcome.StartFailed failed => StartFailedMessage(failed.PickedUp, failed.FromStorage,
                isChinese),
            UnpackOutcome.Done done => isChinese ? DescribeChinese(done.Tally) : Describe(done.Tally),
            _ => throw new InvalidOperationException("unknown unpack outcome " + outcome),
        };

    private static string Describe(UnpackTally tally)
    {
        var note = SeeLog.En;
        // The first sentence is always there; the rest appear only for nonzero counts and are
        // joined with single spaces.
        var lines = new List<string> { tally.Queued > 0 ? $"Unpacking {Packages(tally.Queued)}." : "Nothing unpacked." };
        if (tally.Dropped > 0)
        {
            lines.Add($"{tally.Dropped} dropped by the game before {ItOrThey(tally.Dropped)} started, {note}");
        }
        // PickedUp and FromStorage share one sentence, shown when either is nonzero.
        if (tally.PickedUp + tally.FromStorage > 0)
        {
            lines.Add(BroughtLine(tally.PickedUp, tally.FromStorage, tally.WaitingInBag, isChinese: false));
        }
        if (tally.NoSpot > 0)
        {
            lines.Add($"{tally.NoSpot} left: no free package spot at home.");
        }
        if (tally.FloorRefused > 0)
        {
            lines.Add($"{tally.FloorRefused} left on the floor: your bag could not carry {ItOrThem(tally.FloorRefused)}.");
        }
        if (tally.StorageRefused > 0)
        {
            lines.Add($"{tally.StorageRefused} left in storages: your bag could not carry {ItOrThem(tally.StorageRefused)}.");
        }
        if (tally.FloorAway > 0)
        {
            lines.Add($"{tally.FloorAway} on the floor at home: go home to pick {ItOrThem(tally.FloorAway)} up.");
        }
        if (tally.StorageAway > 0)
        {
            lines.Add($"{tally.StorageAway} in storages at home: go home to unpack {ItOrThem(tally.StorageAway)}.");
        }
        if (tally.StorageBehindPanel > 0)
        {
            lines.Add($"{tally.StorageBehindPanel} left in storages: close the open window and press again.");
        }
        if (tally.StorageUnchecked > 0)
        {
            lines.Add($"{tally.StorageUnchecked} left in storages: could not check for open windows, {note}");
        }
        if (tally.StorageTooBig > 0)
        {
            lines.Add($"{tally.StorageTooBig} left in storages: a stack is bigger than the free package spots.");
        }
        if (tally.Unusable > 0)
        {
            lines.Add(UnusableLine(tally.Unusable, tally.UnusableReason, isChinese: false));
        }
        return string.Join(" ", lines);
    }

    private static string DescribeChinese(UnpackTally tally)
    {
        var note = SeeLog.Zh;
        // Each Chinese sentence ends in full-width punctuation, so the parts are concatenated with
        // no separator.
        var lines = new List<string> { tally.Queued > 0 ? $"正在拆封 {tally.Queued} 个包裹。" : "没有拆封任何包裹。" };
        if (tally.Dropped > 0)
        {
            lines.Add($"{tally.Dropped} 个在开始前被游戏移出了队列，{note}");
        }
        if (tally.PickedUp + tally.FromStorage > 0)
        {
            lines.Add(BroughtLine(tally.PickedUp, tally.FromStorage, tally.WaitingInBag, isChinese: true));
        }
        if (tally.NoSpot > 0)
        {
            lines.Add($"{tally.NoSpot} 个未拆：家里没有空余的包裹位。");
        }
        if (tally.FloorRefused > 0)
        {
            lines.Add($"{tally.FloorRefused} 个留在地上：背包装不下。");
        }
        if (tally.StorageRefused > 0)
        {
            lines.Add($"{tally.StorageRefused} 个留在储物家具中：背包装不下。");
        }
        if (tally.FloorAway > 0)
        {
            lines.Add($"{tally.FloorAway} 个在家里地上：回家后才能捡起。");
        }
        if (tally.StorageAway > 0)
        {
            lines.Add($"{tally.StorageAway} 个在家里的储物家具中：回家后才能拆封。");
        }
        if (tally.StorageBehindPanel > 0)
        {
            lines.Add($"{tally.StorageBehindPanel} 个留在储物家具中：请关闭打开的界面后再按一次。");
        }
        if (tally.StorageUnchecked > 0)
        {
            lines.Add($"{tally.StorageUnchecked} 个留在储物家具中：无法检查是否有打开的界面，{note}");
        }
        if (tally.StorageTooBig > 0)
        {
            lines.Add($"{tally.StorageTooBig} 个留在储物家具中：一组包裹超过了空余的包裹位。");
        }
        if (tally.Unusable > 0)
        {
            lines.Add(UnusableLine(tally.Unusable, tally.UnusableReason, isChinese: true));
        }
        return string.Concat(lines);
    }

    /* The screen line for a watch that ended before the package opened: null when every
       started unpack was seen through. */
    public static string? Describe(WatchStep.Finished finished, bool isChinese = false)
    {
        // Started 3 and Consumed 1 give "2 of 3 unpacks ended without opening their packages, see
        // BepInEx/unpack-all.log."; Started 1 and Consumed 0 give "1 unpack ended without opening
        // its package".
        var missed = finished.Started - finished.Consumed;
        if (missed <= 0)
        {
            return null;
        }
        if (isChinese)
        {
            // When every started unpack was missed, only the missed count is shown; otherwise both
            // counts are.
            var countChinese = missed == finished.Started ? $"{missed} 次拆封" : $"{finished.Started} 次拆封中有 {missed} 次";
            return $"{countChinese}结束时没有打开包裹，{SeeLog.Zh}";
        }
        var count = missed == finished.Started ? $"{missed}" : $"{missed} of {finished.Started}";
        // "its package" or "their packages" follows missed, while "unpack" or "unpacks" follows
        // Started.
        var packages = missed == 1 ? "its package" : "their packages";
        return $"{count} {(finished.Started == 1 ? "unpack" : "unpacks")} ended without opening {packages}, {SeeLog.En}";
    }

    private static string NothingMessage(bool hasLookedInStorages, bool isChinese)
    {
        // The storages flag only widens the wording to say storages were searched too.
        if (hasLookedInStorages)
        {
            return isChinese ? "背包、家里地上和储物家具中都没有包裹。"
                             : "No packages in your bag, on the floor or in storages at home.";
        }
        return isChinese ? "背包和家里地上都没有包裹。" : "No packages in your bag or on the floor at home.";
    }

    private static string StartFailedMessage(int pickedUp, int fromStorage, bool isChinese)
    {
        var opening = isChinese ? "无法开始拆封，" + SeeLog.Zh : "Could not start unpacking, " + SeeLog.En;
        // Nothing was brought home, so only the opening sentence is shown.
        if (pickedUp + fromStorage == 0)
        {
            return opening;
        }
        // Every brought package is reported as waiting in the bag: pickedUp 2 and fromStorage 1
        // give "Could not start unpacking, see BepInEx/unpack-all.log. Picked up 2 from the floor
        // and took 1 from storages, 3 waiting in your bag."
        var brought = BroughtLine(pickedUp, fromStorage, pickedUp + fromStorage, isChinese);
        return isChinese ? opening + brought : $"{opening} {brought}";
    }

    // How the matching packages came home before the unpacking could start.
    private static string BroughtLine(int pickedUp, int fromStorage, int waitingInBag, bool isChinese)
    {
        // Callers only reach this when pickedUp + fromStorage is above zero, so when pickedUp is 0
        // the storage count is the one to report.
        var comeHome = isChinese
            ? pickedUp > 0
                ? fromStorage > 0 ? $"从地上捡起 {pickedUp} 个，并从储物家具取出 {fromStorage} 个" : $"从地上捡起 {pickedUp} 个"
                : $"从储物家具取出 {fromStorage} 个"
            : pickedUp > 0
                ? fromStorage > 0 ? $"Picked up {pickedUp} from the floor and took {fromStorage} from storages" : $"Picked up {pickedUp} from the floor"
                : $"Took {fromStorage} from storages";
        // With no waiting count, the sentence ends with a period here.
        if (waitingInBag <= 0)
        {
            return comeHome + (isChinese ? "。" : ".");
        }
        return isChinese ? $"{comeHome}，{waitingInBag} 个在背包里等待拆封。" : $"{comeHome}, {waitingInBag} waiting in your bag.";
    }

    private static string UnusableLine(int count, Phrase? reason, bool isChinese)
    {
        // A null reason, or one that is only tags and punctuation, gives the line without a
        // reason; "<color=red>Too heavy!</color>" with count 3 gives "3 can't be unpacked right
        // now: Too heavy."
        var why = RichTextTag.Replace(reason?.Pick(isChinese) ?? "", "").Trim().TrimEnd(ClosingPunctuation);
        if (isChinese)
        {
            return why.Length == 0 ? $"{count} 个现在无法拆封。" : $"{count} 个现在无法拆封：{why}。";
        }
        return why.Length == 0 ? $"{count} can't be unpacked right now." : $"{count} can't be unpacked right now: {why}.";
    }

    /// <summary>
    /// The same cleaning as for unusable reasons, so the NotReady sentence can add its own colon
    /// and period.
    /// </summary>
    private static string Reason(Phrase reason, bool isChinese) =>
        RichTextTag.Replace(reason.Pick(isChinese), "").Trim().TrimEnd(ClosingPunctuation);

    /// <summary>
    /// These count helpers serve the English lines only; the Chinese lines need no plural forms.
    /// </summary>
    private static string Packages(int count) => count == 1 ? "1 package" : $"{count} packages";

    private static string ItOrThey(int count) => count == 1 ? "it" : "they";

    private static string ItOrThem(int count) => count == 1 ? "it" : "them";

    private static string IsOrAre(int count) => count == 1 ? "is" : "are";
}

/*
 * The rules crafted furniture rests on, and the log file every job writes through.
 */
using UnpackAll.Core;

namespace UnpackAll.Tests;

/// <summary>
/// Checks the crafted-furniture rules and the log writer on their own, without the shared host, so
/// these tests take no fixture.
/// </summary>
public sealed class CraftedRulesTests
{
    [Fact]
    public void Crafted_packages_go_in_order_up_to_the_room_past_the_wanted_ones_and_none_when_off()
    {
        CraftedPackage[] crafted = [new(1, 80), new(2, 81), new(3, 82), new(4, 83)];
        // The 99 put in beforehand shows that Pick replaces the list's contents rather than adding
        // to them.
        var send = new List<long> { 99 };

        // Config 80 is wanted, so package 1 is skipped, and with room for 2 the ids 2 and 3 are
        // taken in order while 4 falls past the room.
        CraftedToDoor.Pick(true, crafted, config => config == 80, 2, send);
        Assert.Equal([2, 3], send);
        // Turned off, Pick leaves the list empty even though there is still room for 2.
        CraftedToDoor.Pick(false, crafted, _ => false, 2, send);
        Assert.Empty(send);
    }

    [Fact]
    public void The_entryway_line_counts_the_packages_sent_in_either_language()
    {
        // Zero packages sent gives no line at all, not a sentence saying "0".
        Assert.Null(CraftedToDoor.Message(0, false));
        Assert.Equal("1 crafted furniture package sent to the entryway. Remember to install it.", CraftedToDoor.Message(1, false));
        Assert.Equal("3 件做好的家具包裹已送到玄关，记得去安装。", CraftedToDoor.Message(3, true));
    }

    [Fact]
    public void Log_lines_are_written_in_the_order_they_came()
    {
        var file = new StringWriter();
        // The factory always returns the same StringWriter, so every batch lands in one buffer the
        // test can read back.
        var writer = new LineWriter(() => file);
        var at = new DateTime(2026, 12, 16, 8, 0, 0, DateTimeKind.Utc);

        writer.Add(at, "one");
        writer.Add(at, "two");
        writer.Add(at, "three");

        // WaitIdle returning true means the background writing finished within five seconds, so
        // the buffer is complete when it is read.
        Assert.True(writer.WaitIdle(TimeSpan.FromSeconds(5)));
        Assert.Equal(new[] { "one", "two", "three" }.Select(text => LineWriter.Format(at, text)), Lines(file));
    }

    [Fact]
    public void A_failed_write_loses_its_batch_and_the_next_batch_reopens_the_file()
    {
        var files = new List<TextWriter> { new FailingWriter(), new StringWriter() };
        var opened = 0;
        // Each call to the factory hands out the next writer in the list, so opened counts how
        // many times the file was opened.
        var writer = new LineWriter(() => files[opened++]);

        writer.Add(DateTime.UtcNow, "lost");
        Assert.True(writer.WaitIdle(TimeSpan.FromSeconds(5)));
        writer.Add(DateTime.UtcNow, "kept");
        Assert.True(writer.WaitIdle(TimeSpan.FromSeconds(5)));

        // Two opens show the writer that threw was not used again for the second batch.
        Assert.Equal(2, opened);
        Assert.EndsWith(" kept" + Environment.NewLine, files[1].ToString());
    }

    private static string[] Lines(StringWriter file) =>
        file.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

    private sealed class FailingWriter : StringWriter
    {
        /// <summary>
        /// Every line write throws, which stands in for a file whose write fails.
        /// </summary>
        public override void WriteLine(string? value) => throw new IOException("disk full");
    }
}

/*
 * Stand-in for Exiled's Toolkit, the shared mod library: the inventory's Mods menu (an entry's
 * click calls its action), settings re-applied live as their entries change, whether the player
 * is typing, and lines shown on screen under a source name, recorded for the host to read.
 */
using BepInEx.Configuration;

namespace ExiledToolkit
{
    public sealed class ModsMenuEntry(string id, string label, Action onClick)
    {
        public string Id { get; } = id;
        public string Label { get; } = label;
        public Action OnClick { get; } = onClick;
        public string? ChineseLabel { get; init; }
        public string? Title { get; init; }
        public string? ChineseTitle { get; init; }
        public string? Icon { get; init; }
        public int Order { get; init; }
        public bool Stations { get; init; }
        public string? Hotkey { get; init; }
    }

    public static class ModsMenu
    {
        /* Host's side: the menu as it stands. */
        public static readonly List<ModsMenuEntry> Entries = [];

        /* An entry with the same id is replaced. */
        public static void Add(ModsMenuEntry entry)
        {
            Entries.RemoveAll(old => old.Id == entry.Id);
            Entries.Add(entry);
        }

        /* Host's side: the player clicking an entry. */
        public static void Click(string id) => Entries.Single(entry => entry.Id == id).OnClick();
    }

    public static class LiveSettings
    {
        /* Applies now, and again whenever one of the entries changes. */
        public static void Watch(Action apply, params ConfigEntryBase[] entries)
        {
            apply();
            foreach (var entry in entries)
            {
                entry.SettingChanged += (_, _) => apply();
            }
        }
    }

    public static class Typing
    {
        /* Host's side: whether a text box has the keyboard. */
        public static bool IsActive { get; set; }
    }

    public static class ScreenLines
    {
        /* Host's side: every line shown, oldest first. */
        public static readonly List<(string Source, string Text)> Shown = [];

        public static void Show(string source, string text) => Shown.Add((source, text));
    }
}

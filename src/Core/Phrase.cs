/*
 * Holds one piece of text in English and Chinese and returns one of them by the player's language
 * flag.
 */
namespace UnpackAll.Core
{
    public readonly record struct Phrase(string En, string Zh)
    {
        public string Pick(bool isChinese) => isChinese ? Zh : En;

        // For text the player read in the game rather than one of ours, which
        // shows the same in both languages.
        public static Phrase FromGame(string line) => new(line, line);
    }
}

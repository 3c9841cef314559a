/*
 * Models a stock read as exactly one of three outcomes: ready with stock, not ready with a reason,
 * or no game.
 */
namespace UnpackAll.Core;

/// <summary>
/// Either the package stock could be read, or it could not and the reason is
/// carried in the type rather than in a bool somebody has to remember to check.
/// </summary>
public abstract record PackageRead
{
    /// <summary>
    /// Private, so only the nested records can derive from it.
    /// </summary>
    private PackageRead() { }

    public sealed record Ready(PackageStock Stock) : PackageRead;
    public sealed record NotReady(Phrase Reason) : PackageRead;

    /// <summary>
    /// No game loaded at all.
    /// </summary>
    public sealed record NoGame : PackageRead;
}

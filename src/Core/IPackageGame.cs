/*
 * The game as UnpackRun sees it: one read of the stock, then moves into the bag, the use check
 * and the queue. GamePackages is the game's own; WarmUp's throwaway game and the tests stand in
 * for it.
 */
namespace UnpackAll.Core;

public interface IPackageGame
{
    PackageRead Read();

    /* Units of a floor package that reached the bag. */
    int PickUp(Package floorPackage);

    /* Units of a storage stack that reached the bag. */
    int TakeFromStorage(Package storagePackage);

    IReadOnlyList<Package> BagPackages();

    /* Why the package can't be used now, or null when it can. */
    Phrase? WhyUnusable(Package package);

    /* Lines up one use of the package. */
    bool TryQueue(Package package);

    bool TryStart();

    /* How many uses of these packages the game's queue holds, or null when it can't tell. */
    int? UsesInQueue(IReadOnlyList<Package> packages);
}

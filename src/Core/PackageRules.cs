/*
 * Decides what counts as a furniture package and how many free package spots there are: 5 of 5
 * purchases gives 0, and 3 of 5 with -2 points also gives 0.
 */
namespace UnpackAll.Core;

/// <summary>
/// What a package is, and how many free package spots there are.
/// </summary>
public static class PackageRules
{
    public const int PackageCategory = 14;

    /// <summary>
    /// The effect name an item's UseEffect carries when it unpacks furniture.
    /// </summary>
    public const string UnpackEffect = "Action/Item_Generate_BagFurniture";

    /// <summary>
    /// All three must hold: a target id of zero or less fails, and the effect name must match
    /// exactly, case included.
    /// </summary>
    public static bool IsPackage(int category, int targetFurnitureId, string useEffectName) =>
        category == PackageCategory && targetFurnitureId > 0 && useEffectName == UnpackEffect;

    /// <summary>
    /// No spots once purchases have reached capacity; otherwise the free package
    /// points, never below zero.
    /// </summary>
    public static int FreeSpots(int purchaseCount, int maxCapacity, int freePackagePoints) =>
        purchaseCount >= maxCapacity ? 0
        : Math.Max(0, freePackagePoints);
}

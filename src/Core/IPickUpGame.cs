/*
 * The game as PickUpRun sees it: what stands on a yard spot, the two places an item can go, and
 * the yard letting go of the package. GamePickUp is the game's own.
 */
namespace UnpackAll.Core;

public interface IPickUpGame
{
    YardRead Read(long furnitureId);

    /* Null when the bag takes nothing. */
    PlacedItem? AddToBag(int itemConfigId);

    /* Null when no shopping bag takes it. */
    PlacedItem? AddToShoppingBag(int itemConfigId);

    bool RemoveFromYard(YardPackage package);

    /* Takes the one added unit out again; false when it could not. */
    bool TakeBack(PlacedItem item);
}

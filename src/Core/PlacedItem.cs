/*
 * A record struct compared by value: placement, owner id and item id.
 */
namespace UnpackAll.Core
{
    public readonly record struct PlacedItem(PickUpPlace Place, long OwnerId, long ItemId);
}

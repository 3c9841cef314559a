namespace UnpackAll.Core;

/* Where a picked-up package's item went. */
public enum PickUpPlace
{
    Bag,
    ShoppingBag,
}

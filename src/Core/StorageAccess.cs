namespace UnpackAll.Core;

/* Whether storages may be taken from, judged by the game's open windows. */
public enum StorageAccess
{
    /* IncludeStorages is off. */
    Off,
    Allowed,

    /* The bag open by itself, where the Mods menu entry is pressed: taken as Allowed. */
    BagOnly = Allowed,

    /* A storage shown beside the bag. */
    DualBag,
    PanelOpen,

    /* The window check could not be made. */
    Unknown,
    Away,
}

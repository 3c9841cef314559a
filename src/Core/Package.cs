namespace UnpackAll.Core;

/* One package stack: its item id, config id and count. */
public readonly record struct Package(long ItemId, int ConfigId, int Count);

namespace UnpackAll.Core;

/// <summary>
/// The packages to unpack and the room for them, read once so that everything is
/// planned from one reading.
/// </summary>
public sealed record PackageStock(int FreeSpots, int AlreadyQueued, bool IsHome, IReadOnlyList<Package> Bag, IReadOnlyList<Package> Floor, QueueOnStart QueueOnStart, IReadOnlyList<Package> Storages, StorageAccess StorageAccess);

namespace UnpackAll.Core;

/// <summary>
/// What a page is worth packing onto, read once so that everything is planned
/// from one reading.
/// </summary>
public sealed record PackageStock(int FreeSpots, int AlreadyQueued, bool IsHome, IReadOnlyList<Package> Bag, IReadOnlyList<Package> Floor, QueueOnStart QueueOnStart, IReadOnlyList<Package> Storages, StorageAccess StorageAccess);

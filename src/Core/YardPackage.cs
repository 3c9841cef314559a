/*
 * Describes a package and the three results of checking whether it can be unpacked: NotOurs with
 * no data, Refused with a Phrase reason, or Ready with the package.
 */
namespace UnpackAll.Core
{
    /// <summary>An editable package.</summary>
    /// <param name="Id">The package's id.</param>
    /// <param name="FurnitureId">The item set this package contains.</param>
    /// <param name="ItemConfigId">The package's cost tag.</param>
    /// <param name="IsBought">True for a package the player paid for, false for one they crafted.</param>
    public sealed record YardPackage(long Id, int FurnitureId, int ItemConfigId, bool IsBought);

    public abstract record YardRead
    {
        /// <summary>
        /// The private constructor means only the three nested results can derive from this type.
        /// </summary>
        private YardRead() { }

        public sealed record NotOurs : YardRead;
        public sealed record Refused(Phrase Reason) : YardRead;
        public sealed record Ready(YardPackage Package) : YardRead;
    }
}

/*
 * Describes a package and the three results of checking whether it can be unpacked: NotOurs with
 * no data, Refused with a Phrase reason, or Ready with the package.
 */
namespace UnpackAll.Core
{
    /// <summary>A package standing on a home yard spot.</summary>
    /// <param name="Id">The package's id.</param>
    /// <param name="FurnitureId">The package furniture's config id.</param>
    /// <param name="ItemConfigId">The item it goes into a bag as.</param>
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

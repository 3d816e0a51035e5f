/*
 * Status values a subscription version carries, and its association kinds.
 */
namespace QuadaRoAgentCommon.datacontracts.enumerations
{
    public enum VersionStatus
    {
        Pending,
        Downloading,
        Downloaded,
        Extended,
        Active,
        Update
    }

    public enum AssociationType
    {
        Access
    }
}

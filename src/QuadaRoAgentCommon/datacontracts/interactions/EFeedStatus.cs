/*
 * Feed state as integers: zero means down, one means up.
 */
namespace QuadaRoAgentCommon.datacontracts.interactions
{
    public enum EFeedStatus
    {
        Down = 0,
        Up = 1
    }
}

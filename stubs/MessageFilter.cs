// Stand-in for the COM message filter (ole32's CoRegisterMessageFilter). There is no COM under
// Mono, so Register does nothing.
namespace QuadaRoNetworkLibrary
{
    public static class MessageFilter
    {
        public static void Register()
        {
        }
    }
}

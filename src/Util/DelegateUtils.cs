/*
 * Shared signatures for events that take no parameter or a single string.
 */
namespace Util
{
    public static class DelegateUtils
    {
        public delegate void NoParameter();

        public delegate void StringParameter(string value);
    }
}

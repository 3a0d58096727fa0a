/*
 * Holds the port the host listens on when none is given.
 */
namespace Common
{
    public static class Constants
    {
        public const int DefaultPort = 20401;
    }
}

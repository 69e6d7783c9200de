/*
 * Trace severities by rising value; TYPE_NUM equals the count of the four severities.
 */
namespace Shared
{
    public enum ETraceType
    {
        INFO = 0,
        WARNING = 1,
        ERROR = 2,
        FATAL_ERROR = 3,
        TYPE_NUM = 4,
    }
}

/*
 * Argument kinds; TYPES_NUM equals the count of the four kinds above it.
 */
namespace Shared
{
    public enum EArgType
    {
        CHAR = 0,
        NUMBER = 1,
        UNSIGNED_NUMBER = 2,
        STRING = 3,
        TYPES_NUM = 4,
    }
}

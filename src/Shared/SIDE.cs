/*
 * Device side; no member is zero, so default(SIDE) matches none of them.
 */
namespace Shared
{
    public enum SIDE
    {
        UNKNOWN = -1,
        TX = 1,
        RX = 2,
    }
}

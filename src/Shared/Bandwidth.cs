/*
 * Bandwidth choices; UNKNOWN and AUTO sit outside the sequential values 0 and 1.
 */
namespace Shared
{
    public enum Bandwidth
    {
        UNKNOWN     = -1,
        _40M        = 0,
        _20M        = 1,
        AUTO        = 255
    }
}

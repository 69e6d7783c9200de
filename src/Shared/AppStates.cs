/*
 * Names two app states; Online is zero, so it is the enum's default.
 */
namespace Shared
{
    public enum AppStates
    {
        Online = 0,
        Offline = 1,
    }
}

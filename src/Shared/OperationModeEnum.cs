/*
 * Two operation modes; Local is zero, so it is the default value.
 */
namespace Shared
{
    public enum OperationModeEnum
    {
        Local = 0,
        Online = 1,
    }
}

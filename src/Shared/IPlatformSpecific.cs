/*
 * Host-specific details: full and short version, app file name, uid path, operation mode, client
 * OS.
 */
namespace Shared
{
    public interface IPlatformSpecific
    {
        string GetFullVersionNumber();

        string GetShortVersionNumber();

        string GetAppFileName();

        string GetConnexUidPath();

        OperationModeEnum GetOperationMode();

        string ClientOS { get; }
    }
}

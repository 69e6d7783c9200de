/*
 * Carries one registered device's details; FillLogData formats its MacId as colon-separated hex
 * for the log.
 */
namespace Shared
{
    public class RegisteredDeviceInfo
    {
        public StatusAssociation State { get; set; }
        public SIDE BoardSide { get; set; }
        public byte[] MacId { get; set; }
        public string DeviceName { get; set; }
        public string Sn { get; set; }
    }
}

// Stand-in for Windows.Devices.Enumeration (WinRT), the members the helpers read: a device's name
// and where it sits on the PC. No device is found here, so none of these is ever made.
namespace Windows.Devices.Enumeration
{
    public enum Panel { Unknown = 0, Front = 1, Back = 2, Top = 3, Bottom = 4, Left = 5, Right = 6 }

    public sealed class EnclosureLocation
    {
        public Panel Panel { get; internal set; }
    }

    public sealed class DeviceInformation
    {
        internal DeviceInformation() { }
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public EnclosureLocation EnclosureLocation { get; internal set; }
    }
}

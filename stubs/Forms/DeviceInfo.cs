// Stand-in for Plugin.DeviceInfo: CrossDeviceInfo.Current.Id, a stable id for this device, made from the machine
// name and the device's personal folder (so two devices with their own data folders get different ids).
using System;
using System.Security.Cryptography;
using System.Text;
using Plugin.DeviceInfo.Abstractions;

namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        public static IDeviceInfo Current { get; } = new DeviceInfoImplementation();

        sealed class DeviceInfoImplementation : IDeviceInfo
        {
            public string Id
            {
                get
                {
                    var seed = Environment.MachineName + "|" + Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    var hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
                    return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
                }
            }
        }
    }
}

namespace Plugin.DeviceInfo.Abstractions
{
    public interface IDeviceInfo
    {
        string Id { get; }
    }
}

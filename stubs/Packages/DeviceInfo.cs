// Stand-in for Plugin.DeviceInfo: the device id is this machine's id (/etc/machine-id), or else
// a hash of the machine name, so it stays the same across runs.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Plugin.DeviceInfo
{
    public interface IDeviceInfo
    {
        string Id { get; }
    }

    public static class CrossDeviceInfo
    {
        static readonly Lazy<IDeviceInfo> current = new Lazy<IDeviceInfo>(() => new MachineDeviceInfo());

        public static IDeviceInfo Current => current.Value;
    }

    class MachineDeviceInfo : IDeviceInfo
    {
        readonly Lazy<string> id = new Lazy<string>(ReadId);

        public string Id => id.Value;

        static string ReadId()
        {
            try
            {
                var machineId = File.ReadAllText("/etc/machine-id").Trim();
                if (machineId.Length > 0)
                {
                    return machineId;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
                return BitConverter.ToString(hash, 0, 16).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}

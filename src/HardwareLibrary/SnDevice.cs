/*
 * Plain data holder for a device's serial number and its IP address, subnet, gateway and DNS
 * strings.
 */
using CipDevice.Interface;
using System.Net.NetworkInformation;

namespace HardwareLibrary
{
    public sealed class SnDevice : IsnDevice
    {
        public string IP { get; set; }
        public string SubNet { get; set; }
        public string Gateway { get; set; }
        public string DNS { get; set; }

        public string SerialNumber { get; set; }
    }
}

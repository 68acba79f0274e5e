// Stand-in for the HidLibrary package, which no registry reached here serves: only the members that
// WeldeVik calls. Every report goes to, and every answer comes from, the device stand-in in Device.cs.
using System.Collections.Generic;

namespace HidLibrary
{
    public static class HidDevices
    {
        public static IEnumerable<HidDevice> Enumerate(int vendorId, int productId)
        {
            if (Device.PluggedIn && vendorId == Device.VendorId && productId == Device.ProductId)
                yield return new HidDevice();
        }
    }

    public class HidDevice
    {
        public enum DeviceMode { Overlapped, NonOverlapped }

        public void OpenDevice(DeviceMode readMode, DeviceMode writeMode) { }

        public void CloseDevice() { }

        public bool IsConnected { get { return Device.PluggedIn; } }

        public void Write(byte[] report)
        {
            Device.Instance.Receive(report);
        }

        public HidDeviceData Read(int timeout)
        {
            byte[] report = Device.Instance.NextReport();
            return new HidDeviceData { Data = report, Status = report == null ? HidDeviceData.ReadStatus.WaitTimedOut : HidDeviceData.ReadStatus.Success };
        }
    }

    public class HidDeviceData
    {
        public enum ReadStatus { Success, WaitTimedOut }

        public byte[] Data;
        public ReadStatus Status;
    }
}

// Stand-in for the HidLibrary USB HID library, which no registry here serves. It holds only
// the members that the program calls, and talks to the device stand-in in Device.cs.
namespace HidLibrary
{
    public static class HidDevices
    {
        public static HidDevice[] Enumerate(int vendorId, int productId)
        {
            return Device.Enumerates(vendorId, productId) ? new[] { new HidDevice(vendorId, productId) } : new HidDevice[0];
        }
    }

    public class HidDevice
    {
        private readonly int vendorId;
        private readonly int productId;
        private bool opened;
        private byte[] reply = new byte[0];

        internal HidDevice(int vendorId, int productId)
        {
            this.vendorId = vendorId;
            this.productId = productId;
        }

        public bool IsConnected
        {
            get { return Device.Enumerates(vendorId, productId); }
        }

        public void Open()
        {
            opened = true;
        }

        public void Close()
        {
            opened = false;
        }

        /// <summary>Sends one report; the device's answer waits for Read.</summary>
        public bool Write(byte[] data)
        {
            if (!opened || !IsConnected)
            {
                return false;
            }
            reply = Device.Answer(data);
            return true;
        }

        public HidDeviceData Read()
        {
            var data = new HidDeviceData(reply);
            reply = new byte[0];
            return data;
        }
    }

    public class HidDeviceData
    {
        public HidDeviceData(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; private set; }
    }
}

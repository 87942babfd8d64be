// Stand-in for the fore-warning device, behind the HidLibrary stand-in. It is plugged in while
// the environment variable HID_DEVICE_DIR names an existing folder, which is its memory: a file
// for each kind of data it receives. It enumerates as 0x0417/0xA317 in normal mode and as
// 0x0416/0xA316 in update mode. Each 64-byte report is answered with its command and package
// number (bytes 0-7) and the sum of its bytes (8-11). Since Mono sends no WM_DEVICECHANGE (537),
// the stand-in delivers it to each open form whenever it vanishes or appears.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace HidLibrary
{
    internal static class Device
    {
        private const int CMD_SYNC_PACKNO = 0xA4;
        private const int CMD_READ_CHECKSUM = 0xC8;
        private const int CMD_UPDATE_APROM_EN = 0xD8;
        private const int CMD_UPDATE_APROM_ST = 0xE8;
        private const int CMD_READ_HANDLE_DATA = 0x3B1;

        private static readonly Dictionary<int, string> Files = new Dictionary<int, string>
        {
            { 0xA0, "aprom.bin" }, { 0x3A0, "data.bin" }, { 0x2A0, "voice.bin" }, { 0x3B0, "user.bin" }, { CMD_READ_HANDLE_DATA, "user.bin" }
        };

        private static readonly object Sync = new object();
        private static bool updateMode;
        private static bool switching;
        private static string file = "data.bin";
        // Length (4 bytes) and then the bytes of the file being received since CMD_SYNC_PACKNO.
        private static readonly List<byte> received = new List<byte>();

        private static string Folder
        {
            get { return Environment.GetEnvironmentVariable("HID_DEVICE_DIR"); }
        }

        internal static bool Enumerates(int vendorId, int productId)
        {
            lock (Sync)
            {
                if (string.IsNullOrEmpty(Folder) || !Directory.Exists(Folder) || switching)
                {
                    return false;
                }
                return updateMode ? vendorId == 0x0416 && productId == 0xA316 : vendorId == 0x0417 && productId == 0xA317;
            }
        }

        internal static byte[] Answer(byte[] report)
        {
            var reply = new byte[64];
            lock (Sync)
            {
                var cmd = BitConverter.ToInt32(report, 0);
                Array.Copy(report, reply, 8);
                BitConverter.GetBytes(Sum(report)).CopyTo(reply, 8);
                if (cmd == CMD_SYNC_PACKNO)
                {
                    received.Clear();
                }
                else if (cmd == CMD_READ_CHECKSUM)
                {
                    BitConverter.GetBytes(Sum(Stored())).CopyTo(reply, 12);
                }
                else if (cmd == CMD_UPDATE_APROM_EN || cmd == CMD_UPDATE_APROM_ST)
                {
                    Switch();
                }
                else if (cmd == CMD_READ_HANDLE_DATA)
                {
                    // Bytes 8-11 ask for an offset: the answer holds the length at 12-15 and
                    // the bytes from that offset at 16-63.
                    file = Files[cmd];
                    var stored = Stored();
                    var offset = Math.Min(BitConverter.ToInt32(report, 8), stored.Length);
                    BitConverter.GetBytes(stored.Length).CopyTo(reply, 12);
                    Array.Copy(stored, offset, reply, 16, Math.Min(48, stored.Length - offset));
                }
                else if (Files.ContainsKey(cmd))
                {
                    file = Files[cmd];
                    received.AddRange(report.Skip(8));
                    var length = BitConverter.ToInt32(received.GetRange(0, 4).ToArray(), 0);
                    if (received.Count >= 4 + length)
                    {
                        File.WriteAllBytes(Path.Combine(Folder, file), received.Skip(4).Take(length).ToArray());
                    }
                }
            }
            return reply;
        }

        private static byte[] Stored()
        {
            var path = Path.Combine(Folder, file);
            return File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
        }

        private static int Sum(byte[] data)
        {
            return data.Aggregate(0, (sum, b) => sum + b);
        }

        // Vanishes at once and comes back under the other mode's ids about a second later.
        private static void Switch()
        {
            switching = true;
            Notify();
            new Thread(() =>
            {
                Thread.Sleep(1000);
                lock (Sync)
                {
                    updateMode = !updateMode;
                    switching = false;
                }
                Notify();
            }) { IsBackground = true }.Start();
        }

        private static void Notify()
        {
            var wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.IsHandleCreated).ToArray())
            {
                form.BeginInvoke((MethodInvoker)(() => wndProc.Invoke(form, new object[] { Message.Create(form.Handle, 537, IntPtr.Zero, IntPtr.Zero) })));
            }
        }
    }
}

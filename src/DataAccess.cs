using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HidLibrary;
namespace GPS
{
    /// <summary>
    /// Sends files to the device and reads its user data, each transfer on a thread of its own.
    /// flag is 0 while a transfer runs, 100 when it is done, or one of these error codes:
    /// -1 no device found or opened, -2 a reply that doesn't match, -3 a checksum that doesn't
    /// match, -4 a file that can't be read or written, -5 stopped by exit_flag.
    /// current_index is the percent done.
    /// </summary>
    class DataAccess
    {
        public volatile int flag = 0;
        public volatile int current_index = 0;
        public volatile int exit_flag = 0;
        private HidDevice device;

        /// <summary>
        /// CMD_UPDATE_APROM sends firmware to the update-mode device (VID/PID); every other
        /// command sends to the normal device (AP_VID/AP_PID).
        /// </summary>
        public void UpdateAPdata(string path, int cmd = HIDControler.CMD_UPDATE_APROM)
        {
            start_transfer(() => send_file(path, cmd));
        }

        public void ReadUserData(string path)
        {
            start_transfer(() => read_file(path));
        }

        /// <summary>
        /// Switches the normal device into update mode, or else the update-mode device back to
        /// normal mode.
        /// </summary>
        public void SWITCH_MCU_UPDATE()
        {
            if (open(HIDControler.AP_VID, HIDControler.AP_PID))
            {
                send_report(HIDControler.CMD_UPDATE_APROM_EN, new byte[0], 0, 0);
            }
            else if (open(HIDControler.VID, HIDControler.PID))
            {
                send_report(HIDControler.CMD_UPDATE_APROM_ST, new byte[0], 0, 0);
            }
            device?.Close();
        }

        private void start_transfer(Func<int> transfer)
        {
            flag = 0;
            current_index = 0;
            new Thread(() =>
            {
                var result = transfer();
                device?.Close();
                flag = result;
            }) { IsBackground = true }.Start();
        }

        private bool open(int vid, int pid)
        {
            HIDControler.PACKNO = 0;
            var devices = HidDevices.Enumerate(vid, pid);
            if (devices.Length < 1)
            {
                return false;
            }
            device = devices[0];
            device.Open();
            if (device.IsConnected)
            {
                return true;
            }
            device.Close();
            return false;
        }

        /// <summary>
        /// Sends one report: the command at bytes 0-3, PACKNO at 4-7 and count bytes of data from
        /// start at 8. The reply goes to INPUT_DATA and must echo both and carry the report's
        /// checksum at 8-11.
        /// </summary>
        private bool send_report(int cmd, byte[] data, int start, int count)
        {
            var report = new byte[HIDControler.BUFFER_SIZE];
            var packno = HIDControler.PACKNO++;
            HIDControler.INT_TO_BYTE(cmd, ref report, 0);
            HIDControler.INT_TO_BYTE(packno, ref report, 4);
            Array.Copy(data, start, report, 8, count);
            HIDControler.OUTPUT_DATA = new List<byte>(report);
            if (!device.Write(report))
            {
                return false;
            }
            var reply = device.Read().Data;
            HIDControler.INPUT_DATA = new List<byte>(reply);
            return reply.Length == HIDControler.BUFFER_SIZE && HIDControler.INPUT_CMD == cmd && HIDControler.PACKAGE_NO == packno &&
                   HIDControler.BYTE_TO_INT(ref reply, 8) == HIDControler.check_sum_number(report, 0, HIDControler.BUFFER_SIZE);
        }

        /// <summary>
        /// The device's answer to CMD_READ_CHECKSUM (bytes 12-15) must equal CHECK_SUM_DATA.
        /// </summary>
        private int check_stored()
        {
            if (!send_report(HIDControler.CMD_READ_CHECKSUM, new byte[0], 0, 0))
            {
                return -2;
            }
            var reply = HIDControler.INPUT_DATA.ToArray();
            return HIDControler.BYTE_TO_INT(ref reply, 12) == HIDControler.CHECK_SUM_DATA ? 100 : -3;
        }

        // The file goes out behind its length, 56 bytes a report.
        private int send_file(string path, int cmd)
        {
            byte[] file;
            try
            {
                file = File.ReadAllBytes(path);
            }
            catch (Exception)
            {
                return -4;
            }
            var firmware = cmd == HIDControler.CMD_UPDATE_APROM;
            if (!open(firmware ? HIDControler.VID : HIDControler.AP_VID, firmware ? HIDControler.PID : HIDControler.AP_PID))
            {
                return -1;
            }
            HIDControler.CHECK_SUM_DATA = HIDControler.check_sum_number(file, 0, file.Length);
            var data = new byte[file.Length + 4];
            HIDControler.INT_TO_BYTE(file.Length, ref data, 0);
            file.CopyTo(data, 4);
            if (!send_report(HIDControler.CMD_SYNC_PACKNO, new byte[0], 0, 0))
            {
                return -2;
            }
            for (var sent = 0; sent < data.Length; sent += 56)
            {
                if (exit_flag == 1)
                {
                    return -5;
                }
                if (!send_report(cmd, data, sent, Math.Min(56, data.Length - sent)))
                {
                    return -2;
                }
                current_index = (int)(Math.Min(sent + 56, data.Length) * 100L / data.Length);
            }
            return check_stored();
        }

        // Each CMD_READ_HANDLE_DATA report asks for an offset (bytes 8-11); the reply holds the
        // length of the user data at 12-15 and up to 48 of its bytes from that offset at 16-63.
        private int read_file(string path)
        {
            if (!open(HIDControler.AP_VID, HIDControler.AP_PID))
            {
                return -1;
            }
            if (!send_report(HIDControler.CMD_SYNC_PACKNO, new byte[0], 0, 0))
            {
                return -2;
            }
            var received = new List<byte>();
            var length = 0;
            do
            {
                if (exit_flag == 1)
                {
                    return -5;
                }
                var offset = new byte[4];
                HIDControler.INT_TO_BYTE(received.Count, ref offset, 0);
                if (!send_report(HIDControler.CMD_READ_HANDLE_DATA, offset, 0, 4))
                {
                    return -2;
                }
                var reply = HIDControler.INPUT_DATA.ToArray();
                length = HIDControler.BYTE_TO_INT(ref reply, 12);
                received.AddRange(reply.Skip(16).Take(Math.Min(48, length - received.Count)));
                current_index = length == 0 ? 100 : (int)(received.Count * 100L / length);
            } while (received.Count < length);
            var file = received.ToArray();
            HIDControler.CHECK_SUM_DATA = HIDControler.check_sum_number(file, 0, file.Length);
            try
            {
                File.WriteAllBytes(path, file);
            }
            catch (Exception)
            {
                return -4;
            }
            return check_stored();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GPS.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void Update_sends_firmware_data_and_voice_to_the_device()
        {
            using (var app = new RunningProgram())
            {
                // Bytes seeds its random source with the count, so each file's content repeats
                // from run to run. With the 4-byte length in front, 1000 bytes go out as 1004: 17
                // reports of 56 and a last one of 52.
                var firmware = app.Lay("gps-test-v3/fw.BIN", RunningProgram.Bytes(1000));
                // 2001 bytes plus the length make 2005: 35 full reports and a last one of 45.
                var data = app.Lay("gps-test-v3/gps.MDB", RunningProgram.Bytes(2001));
                var voice = app.Lay("gps-test-v3/voice.VOE", RunningProgram.Bytes(777));
                app.Start();
                var messages = app.Texts("TXT_MSG");
                app.Click("btn_update");
                // The program is expected to end on its own after a full update; the longer wait
                // allows for the device's mode switches.
                Assert.True(RunningProgram.WaitFor(() => app.Ended, 60));
                Assert.Equal(File.ReadAllBytes(firmware), File.ReadAllBytes(Path.Combine(app.DeviceFolder, "aprom.bin")));
                Assert.Equal(File.ReadAllBytes(data), File.ReadAllBytes(Path.Combine(app.DeviceFolder, "data.bin")));
                Assert.Equal(File.ReadAllBytes(voice), File.ReadAllBytes(Path.Combine(app.DeviceFolder, "voice.bin")));
                Assert.Contains("begin to update", messages);
                // One "success" is expected for each of the three files, and "success!" as the
                // last message.
                Assert.Equal(3, messages.Count(m => m == "success"));
                Assert.Equal("success!", messages.Last());
            }
        }

        [Fact]
        public void Status_line_follows_the_device_through_a_firmware_update()
        {
            using (var app = new RunningProgram())
            {
                app.Lay("gps-test-v4/fw.BIN", RunningProgram.Bytes(300));
                app.Start();
                var status = app.Texts("TXT_STATUS");
                var button = app.Control<Button>("btn_update");
                var enabled = new List<bool>();
                app.Ui(() => button.EnabledChanged += (s, e) => enabled.Add(button.Enabled));
                var clock = Stopwatch.StartNew();
                app.Click("btn_update");
                Assert.True(RunningProgram.WaitFor(() => app.Ended, 60));
                Assert.Equal(new[] { "device disconnected", "mcu status", "device disconnected", "device connected" }, status);
                // The button is expected to be disabled once for the whole update and enabled once
                // after it.
                Assert.Equal(new[] { false, true }, enabled);
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), clock.Elapsed.ToString());
            }
        }

        [Fact]
        public void Update_reports_a_missing_file_or_device()
        {
            // No update file is laid, so the click is expected to report the missing file and end
            // the program.
            using (var app = new RunningProgram().Start())
            {
                app.Click("btn_update");
                Assert.True(RunningProgram.WaitFor(() => app.Ended));
                // The label is read directly because the UI thread has already ended.
                Assert.Equal("can't find file!", app.Control<Label>("TXT_MSG").Text);
            }
            using (var app = new RunningProgram(plugged: false))
            {
                app.Lay("gps-test-v5/gps.MDB", RunningProgram.Bytes(100));
                app.Start();
                var messages = app.Texts("TXT_MSG");
                app.Click("btn_update");
                Assert.True(RunningProgram.WaitFor(() => app.Ended));
                Assert.Contains("fault,flag=-1", messages);
                Assert.DoesNotContain("success!", messages);
                Assert.Empty(Directory.GetFiles(app.DeviceFolder));
            }
            using (var app = new RunningProgram())
            {
                app.Lay("gps-test-v6/fw.BIN", RunningProgram.Bytes(100));
                app.Start();
                var messages = app.Texts("TXT_MSG");
                var label = app.Control<Label>("TXT_MSG");
                // Unplugged while the firmware goes out, plugged in again once the fault shows.
                app.Ui(() => label.TextChanged += (s, e) =>
                {
                    if (label.Text == "begin to update" || label.Text == "fault,flag=-1")
                    {
                        Environment.SetEnvironmentVariable("HID_DEVICE_DIR", label.Text == "begin to update" ? null : app.DeviceFolder);
                    }
                });
                app.Click("btn_update");
                Assert.True(RunningProgram.WaitFor(() => app.Ended, 60));
                Assert.Contains("fault,flag=-1", messages);
                // Neither the per-file "success" nor the final "success!" may appear after the
                // fault.
                Assert.DoesNotContain(messages, m => m.StartsWith("success"));
            }
        }

        [Fact]
        public void User_data_goes_to_the_device_and_comes_back()
        {
            using (var app = new RunningProgram().Start())
            {
                var written = Path.Combine(app.DeviceFolder, "written.usr");
                var read = Path.Combine(app.DeviceFolder, "read.usr");
                File.WriteAllBytes(written, RunningProgram.Bytes(333));
                var messages = app.Texts("TXT_MSG");
                app.Click("btn_write_user");
                // Answer types the path into the file dialog's name box and then clicks Open.
                app.Answer("Open", written);
                RunningProgram.WaitFor(() => messages.Contains("success"));
                // Clearing the list makes the next wait see the read's own "success", not the
                // write's.
                messages.Clear();
                app.Click("btn_read_user");
                app.Answer("Save", read);
                RunningProgram.WaitFor(() => messages.Contains("success"));
                // 333 bytes come back in requests of up to 48: six full ones (288 bytes) and a
                // last one of 45.
                Assert.Equal(File.ReadAllBytes(written), File.ReadAllBytes(read));
                Assert.Equal(File.ReadAllBytes(written), File.ReadAllBytes(Path.Combine(app.DeviceFolder, "user.bin")));
            }
        }

        [Fact]
        public void Transfer_ends_with_its_error_code()
        {
            using (var app = new RunningProgram())
            {
                // DataAccess runs here without the window; flag is polled from the test thread.
                var da = new DataAccess();
                // none.MDB does not exist, so send_file fails to read it and returns -4 before it
                // opens any device.
                da.UpdateAPdata(Path.Combine(app.DeviceFolder, "none.MDB"), HIDControler.CMD_DOWN_DATA);
                // The lambda returns null until flag goes negative, because WaitFor treats null or
                // false as not found and a boxed 0 would count as found at once.
                Assert.Equal(-4, RunningProgram.WaitFor(() => da.flag < 0 ? (object)da.flag : null));
                // exit_flag is set before the start, so read_file opens the plugged device, syncs,
                // and returns -5 at its first loop check.
                da.exit_flag = 1;
                // start_transfer resets flag to 0 before the thread starts, so the wait below
                // cannot pick up the earlier -4.
                da.ReadUserData(Path.Combine(app.DeviceFolder, "user.usr"));
                Assert.Equal(-5, RunningProgram.WaitFor(() => da.flag < 0 ? (object)da.flag : null));
            }
        }

        [Fact]
        public void Reports_keep_their_numbers_and_checksums_within_the_array()
        {
            var report = new byte[8];
            HIDControler.INT_TO_BYTE(0x12345678, ref report, 4);
            // Values are laid out low byte first: 0x12345678 at offset 4 becomes 78 56 34 12.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0x78, 0x56, 0x34, 0x12 }, report);
            Assert.Equal(0x12345678, HIDControler.BYTE_TO_INT(ref report, 4));
            // An int that would run past the end of the 8-byte array is expected to be left
            // unwritten, so byte 4 keeps 0x78, and reading there is expected to give 0.
            HIDControler.INT_TO_BYTE(-1, ref report, 5);
            Assert.Equal(0x78, report[4]);
            Assert.Equal(0, HIDControler.BYTE_TO_INT(ref report, 5));
            var bytes = new byte[] { 1, 2, 4, 8, 16, 32 };
            // The range runs from the start index up to but not including the end index: indices 2
            // to 4 give 4 + 8 + 16 = 28.
            Assert.Equal(4 + 8 + 16, HIDControler.check_sum_number(bytes, 2, 5));
            // An end beyond the array is expected to stop at its last byte, so all six bytes sum
            // to 63.
            Assert.Equal(63, HIDControler.check_sum_number(bytes, 0, 100));
            // A start at the array's end leaves no bytes, so the sum is 0.
            Assert.Equal(0, HIDControler.check_sum_number(bytes, 6, 100));
        }
    }
}

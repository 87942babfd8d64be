using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GPS.Tests
{
    /// <summary>
    /// Runs the program's Main on a UI thread of its own, with the device stand-in plugged into a
    /// new folder or unplugged, and hands the test its window. Files that the test lays beside
    /// the executable (the test host) are removed at the end.
    /// </summary>
    internal sealed class RunningProgram : IDisposable
    {
        private readonly List<string> laid = new List<string>();
        private Thread thread;

        public RunningProgram(bool plugged = true)
        {
            DeviceFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(DeviceFolder);
            Environment.SetEnvironmentVariable("HID_DEVICE_DIR", plugged ? DeviceFolder : null);
            Lay("config.ini", File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini")));
        }

        public string DeviceFolder { get; private set; }

        public FrmMain Form { get; private set; }

        public bool Ended
        {
            get { return !thread.IsAlive; }
        }

        /// <summary>Lays a file beside the executable; a name such as "v1/a.MDB" makes a version folder.</summary>
        public string Lay(string name, byte[] content)
        {
            var path = Path.Combine(Application.StartupPath, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            laid.Add(Path.Combine(Application.StartupPath, name.Split('/')[0]));
            return path;
        }

        public static byte[] Bytes(int count)
        {
            var bytes = new byte[count];
            new Random(count).NextBytes(bytes);
            return bytes;
        }

        public RunningProgram Start()
        {
            thread = new Thread(() => typeof(FrmMain).Assembly.EntryPoint.Invoke(null, null));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Form = WaitFor(() => Application.OpenForms.OfType<FrmMain>().FirstOrDefault(f => f.Visible));
            WaitForMessageLoop();
            return this;
        }

        /// <summary>
        /// Waits until a call reaches the window's thread from its message loop, not from within
        /// Show or a modal dialog (before its handle exists, a call runs on the caller's thread).
        /// </summary>
        public void WaitForMessageLoop()
        {
            WaitFor(() => Ui(() => Thread.CurrentThread == thread && !Regex.IsMatch(new StackTrace().ToString(), "SetVisibleCore|ShowDialog")));
        }

        public T Control<T>(string name)
        {
            return (T)typeof(FrmMain).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
        }

        public T Ui<T>(Func<T> action)
        {
            return (T)Form.Invoke(action);
        }

        public void Ui(Action action)
        {
            Form.Invoke(action);
        }

        /// <summary>Every text that the label shows from now on.</summary>
        public List<string> Texts(string label)
        {
            var texts = new List<string>();
            var control = Control<Label>(label);
            Ui(() => control.TextChanged += (s, e) => { lock (texts) texts.Add(control.Text); });
            return texts;
        }

        /// <summary>Clicks a button of the window without waiting for what the click does.</summary>
        public void Click(string button)
        {
            Form.BeginInvoke((MethodInvoker)(() => Control<Button>(button).PerformClick()));
        }

        /// <summary>Waits for a modal dialog of the window, and clicks the button named.</summary>
        public void Answer(string button, string fileName = null)
        {
            var dialog = WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible));
            Thread.Sleep(300);
            dialog.Invoke((MethodInvoker)(() =>
            {
                if (fileName != null)
                {
                    dialog.Controls.OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.Text == "").Text = fileName;
                }
                dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
            }));
        }

        public static T WaitFor<T>(Func<T> found, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            T result;
            while ((result = found()) == null || result.Equals(false))
            {
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(50);
            }
            return result;
        }

        public void Dispose()
        {
            if (thread != null && !Ended)
            {
                Form.BeginInvoke((MethodInvoker)Form.Close);
            }
            var ended = thread == null || thread.Join(20000);
            foreach (var path in laid)
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                File.Delete(path);
            }
            Directory.Delete(DeviceFolder, true);
            Assert.True(ended);
        }
    }
}

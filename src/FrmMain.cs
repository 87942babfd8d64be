/*
 * Sends firmware, data and voice files to a USB HID device from a Windows Forms window. The
 * transfer itself is left to a DataAccess instance, whose progress this form polls. On load it
 * lists subfolders of the program folder that hold files with the configured extensions. The
 * Update button runs down_all_files on a worker thread: it picks one file of each kind from the
 * chosen folder and sends the MCU, data and voice files in that order. Each transfer is polled on
 * DataAccess, where a negative flag means failure, 100 means done, and current_index feeds the
 * percent bar. WndProc tracks whether the device is attached and gates the Update button through
 * the shared updating field.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using HidLibrary;





namespace GPS
{
	public class FrmMain : Form
	{
		/// <summary>
		/// All transfers share this instance, and its flag and current_index are the only progress
		/// channel. Each caller resets flag to 0 after a fault or a finish, so a stale 100 or
		/// negative value is not read by the next poll loop.
		/// </summary>
		private DataAccess da = new DataAccess();
		/// <summary>
		/// Full paths chosen by scan_files; an empty string means no file of that kind, and
		/// down_all_files then skips that step.
		/// </summary>
		private string FULL_MCU_DB_FILE = "";
		private string FULL_MCU_EXE_FILE = "";
		private string FULL_MCU_VOICE_FILE = "";
		/// <summary>
		/// Base names, without extension, that scan_files passes over when looking for a file of
		/// each kind.
		/// </summary>
		private string MCU_DB_FILE = "";
		private string MCU_EXE_FILE = "";
		private string MCU_VOICE_FILE = "";
		/// <summary>
		/// Extension names read from the config at load. They are compared, after a dot, against
		/// upper-cased file names, so they match only when stored in upper case.
		/// </summary>
		private GPS_FILE_TYPE GPS_EXT_NAME;
		// Set while down_all_files runs, so that WndProc leaves the Update button disabled.
		private volatile bool updating;
		// Set by a step of down_all_files that fails, so that it reports no success.
		private bool update_failed;

		private Button btn_exit;
		private Button btn_read_user;
		private Button btn_update;
		private Button btn_write_user;
		private ComboBox cmb_filepath;
		private IContainer components;
		private Label lab_filepath;
		private Label lab_title;
		private Label lab_ver;
		private Label label2;
		private PictureBox pictureBox1;
		private ProgressBar PSTATUS;
		private System.Windows.Forms.Timer timer3;
		private Label TXT_MSG;
		private Label TXT_STATUS;


		public FrmMain()
		{
			this.InitializeComponent();
			// Lets down_all_files, which runs on a worker thread, set label, bar and button
			// properties directly; only the ProgressBar style changes go through Invoke.
			CheckForIllegalCrossThreadCalls = false;
			// Under Mono such a write swaps a control's back buffer while the UI thread paints from
			// it, so the labels that down_all_files writes paint without one.
			foreach (var label in new[] { TXT_MSG, lab_filepath })
			{
				typeof(Control).GetMethod("SetStyle", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(label, new object[] { ControlStyles.OptimizedDoubleBuffer | ControlStyles.DoubleBuffer, false });
			}
		}
		/// <summary>
		/// Returns 0 if the first device enumerated for the AP VID/PID reports connected after a
		/// 300 ms pause, else 1. Every call, including those from WndProc, also resets
		/// HIDControler.PACKNO to 0 and MCU_MODE to 1.
		/// </summary>
		private int ap_conn_state()
		{
			HIDControler.PACKNO = 0;
			HIDControler.MCU_MODE = 1;
			var devices = HidDevices.Enumerate(HIDControler.AP_VID, HIDControler.AP_PID);
			if (devices == null)
			{
				return 1;
			}
			if (devices.Length < 1)
			{
				return 1;
			}
			var hidDevice = devices[0];
			hidDevice.Open();
			Thread.Sleep(300);
			if (!hidDevice.IsConnected)
			{
				hidDevice.Close();
				return 1;
			}
			hidDevice.Close();
			return 0;
		}

		private void btn_exit_Click(object sender, EventArgs e)
		{
			if (MessageBox.Show("Are you sure exit？", "Notes", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
			{
				return;
			}
			// Signals DataAccess to stop and gives it 400 ms. It then kills processes whose main
			// window title is exactly that string, trailing space included, and exits.
			this.da.exit_flag = 1;
			Thread.Sleep(400);
			foreach (var process in Process.GetProcesses())
			{
				if (process.MainWindowTitle != "update tool of fore-warning device ")
				{
					continue;
				}
				process.Kill();
			}
			Application.Exit();
		}

		private void btn_update_Click(object sender, EventArgs e)
		{
            // The transfer blocks for seconds at a time, so it runs off the UI thread; disabling
            // the button is left to down_all_files.
            new Thread(down_all_files).Start();
		}

		private void btn_read_user_Click(object sender, EventArgs e)
		{
			read_user_data();
		}

		private void btn_write_user_Click(object sender, EventArgs e)
		{
			update_user_data();
		}

		private void cmb_filepath_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Copies the chosen folder into the label; down_all_files overwrites this label with
			// step names and restores it afterwards.
			this.lab_filepath.Text = this.cmb_filepath.Text;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (this.components != null))
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Steps run in the fixed order MCU, data, voice, each only if scan_files found a file. A
		/// failing step sets update_failed, but the later steps still run. The final message is
		/// "can't find file!" when nothing was found and "success!" when no step failed; otherwise
		/// TXT_MSG keeps what the last step wrote. The form is closed at the end, also after a
		/// caught exception.
		/// </summary>
		private void down_all_files()
		{
			this.scan_files();
			// Saved before the step names overwrite the label, and written back once all steps
			// end.
			var selected_folder = this.lab_filepath.Text;
			// Set before the button is disabled, so a device message handled in WndProc after this
			// point keeps the button off.
			this.updating = true;
			this.btn_update.Enabled = false;
			try
			{
				if (this.FULL_MCU_EXE_FILE != "")
				{
					this.lab_filepath.Text = "upgrading mcu..";
					this.lab_filepath.Refresh();
					update_mcu(this.FULL_MCU_EXE_FILE);
				}
				if (this.FULL_MCU_DB_FILE != "")
				{
					this.lab_filepath.Text = "upgrading data..";
					this.lab_filepath.Refresh();
					update_db(this.FULL_MCU_DB_FILE);
				}
				if (this.FULL_MCU_VOICE_FILE != "")
				{
					this.lab_filepath.Text = "upgrading voice..";
					this.lab_filepath.Refresh();
					update_voice(this.FULL_MCU_VOICE_FILE);
				}
				this.lab_filepath.Text = selected_folder;
				this.lab_filepath.Refresh();
				if (this.FULL_MCU_DB_FILE == "" && this.FULL_MCU_EXE_FILE == "" && this.FULL_MCU_VOICE_FILE == "")
				{
					this.TXT_MSG.Text = "can't find file!";
				}
				else if (!this.update_failed)
				{
					this.TXT_MSG.Text = "success!";
				}
				// Clears the found paths and update_failed so a later scan starts empty; skipped
				// when a step throws.
				init_file_name();
			}
			catch (Exception exception)
			{
				TXT_MSG.Text = exception.Message;
			}
			updating = false;
			btn_update.Enabled = true;
            Close();
		}

		private void FrmMain_Load(object sender, EventArgs e)
		{
			var title = "";
            // Must come before the folder scan below, which builds its suffixes from these
            // extension names.
            this.GPS_EXT_NAME = gps_data.READ_CONFIG_INFO();
			HIDControler.read_ui_config(ref title);
			this.lab_title.Text = title;
			var picfile_path = Path.Combine(Application.StartupPath, "bk.jpg");
			if (File.Exists(picfile_path))
			{
				pictureBox1.Image = Image.FromFile(picfile_path);
			}
			cmb_filepath.Items.Clear();
			cmb_filepath.DropDownStyle = ComboBoxStyle.DropDownList;
			var has_update_file = 0;
			// A subfolder is listed when any upper-cased file path contains "." plus one of the
			// three extensions anywhere. This is looser than the exact extension compare in
			// scan_files, so a listed folder can still yield no file.
			foreach (var directory in Directory.GetDirectories(Application.StartupPath))
			{
				has_update_file = 0;
				foreach (var file in Directory.GetFiles(directory))
				{
                    if (file.ToUpper().IndexOf("." + this.GPS_EXT_NAME.MDB_EXT_NAME) >= 0 ||
                        file.ToUpper().IndexOf("." + this.GPS_EXT_NAME.MCU_EXT_NAME) >= 0 ||
                        file.ToUpper().IndexOf("." + this.GPS_EXT_NAME.VOE_EXT_NAME) >= 0)
					{
						has_update_file = 1;
						break;
					}
                    
				}
				if (has_update_file == 1)
				{
					this.cmb_filepath.Items.Add(directory);
				}
			}
			if (this.cmb_filepath.Items.Count <= 0)
			{
				this.lab_ver.Text = "can't fine data file";
				this.cmb_filepath.Visible = false;
				lab_filepath.Visible = false;
				return;
			}
			// Raises SelectedIndexChanged, which copies the folder into lab_filepath; with one
			// folder the combo is hidden, but its Text still feeds scan_files.
			this.cmb_filepath.SelectedIndex = 0;
			if (this.cmb_filepath.Items.Count == 1)
			{
				lab_ver.Visible = false;
				cmb_filepath.Visible = false;
				return;
			}
			lab_ver.Text = "Please select vertion，then click Update button";
		}

		private void init_file_name()
		{
			this.da.flag = 0;
			this.update_failed = false;
			this.FULL_MCU_VOICE_FILE = "";
			this.FULL_MCU_EXE_FILE = "";
			this.FULL_MCU_DB_FILE = "";
		}

		private void InitializeComponent()
		{
			this.components = new Container();
			ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(FrmMain));
			this.PSTATUS = new ProgressBar();
			this.TXT_MSG = new Label();
			this.btn_exit = new Button();
			this.TXT_STATUS = new Label();
			this.btn_update = new Button();
			this.lab_title = new Label();
			this.timer3 = new System.Windows.Forms.Timer(this.components);
			this.pictureBox1 = new PictureBox();
			this.label2 = new Label();
			this.lab_ver = new Label();
			this.cmb_filepath = new ComboBox();
			this.lab_filepath = new Label();
			this.btn_read_user = new Button();
			this.btn_write_user = new Button();
			((ISupportInitialize)this.pictureBox1).BeginInit();
			base.SuspendLayout();
			this.PSTATUS.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
			this.PSTATUS.BackColor = Color.WhiteSmoke;
			this.PSTATUS.Location = new Point(311, 359);
			this.PSTATUS.Name = "PSTATUS";
			this.PSTATUS.Size = new Size(264, 26);
			this.PSTATUS.TabIndex = 20;
			this.TXT_MSG.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			this.TXT_MSG.BackColor = Color.WhiteSmoke;
			this.TXT_MSG.BorderStyle = BorderStyle.Fixed3D;
			this.TXT_MSG.Location = new Point(115, 359);
			this.TXT_MSG.Name = "TXT_MSG";
			this.TXT_MSG.Size = new Size(190, 26);
			this.TXT_MSG.TabIndex = 19;
			this.btn_exit.BackColor = Color.Teal;
			this.btn_exit.Font = new Font("宋体", 10.5f, FontStyle.Regular, GraphicsUnit.Point, 134);
			this.btn_exit.ForeColor = Color.Black;
			this.btn_exit.Location = new Point(459, 314);
			this.btn_exit.Name = "btn_exit";
			this.btn_exit.Size = new Size(78, 30);
			this.btn_exit.TabIndex = 18;
			this.btn_exit.Text = "Cancel &Q";
			this.btn_exit.UseVisualStyleBackColor = true;
			this.btn_exit.Click += this.btn_exit_Click;
			this.TXT_STATUS.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left);
			this.TXT_STATUS.BackColor = Color.WhiteSmoke;
			this.TXT_STATUS.BorderStyle = BorderStyle.Fixed3D;
			this.TXT_STATUS.Location = new Point(0, 359);
			this.TXT_STATUS.Name = "TXT_STATUS";
			this.TXT_STATUS.Size = new Size(115, 26);
			this.TXT_STATUS.TabIndex = 32;
			this.btn_update.BackColor = Color.Teal;
			this.btn_update.Font = new Font("宋体", 10.5f, FontStyle.Regular, GraphicsUnit.Point, 134);
			this.btn_update.ForeColor = Color.Black;
			this.btn_update.Location = new Point(322, 314);
			this.btn_update.Name = "btn_update";
			this.btn_update.Size = new Size(99, 30);
			this.btn_update.TabIndex = 54;
			this.btn_update.Text = "Update";
			this.btn_update.UseVisualStyleBackColor = true;
			this.btn_update.Click += this.btn_update_Click;
			this.lab_title.BackColor = Color.Transparent;
			this.lab_title.Font = new Font("宋体", 10.5f, FontStyle.Regular, GraphicsUnit.Point, 134);
			this.lab_title.ForeColor = Color.Black;
			this.lab_title.Location = new Point(244, 15);
			this.lab_title.Name = "lab_title";
			this.lab_title.Size = new Size(261, 42);
			this.lab_title.TabIndex = 55;
			this.lab_title.Text = "welcome to use the upgrade programme2.1";
			this.lab_title.TextAlign = ContentAlignment.MiddleCenter;
			this.pictureBox1.BorderStyle = BorderStyle.FixedSingle;
			this.pictureBox1.Image = (Image)componentResourceManager.GetObject("pictureBox1.Image");
			this.pictureBox1.Location = new Point(12, 12);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new Size(184, 306);
			this.pictureBox1.TabIndex = 56;
			this.pictureBox1.TabStop = false;
			this.label2.BackColor = Color.Transparent;
			this.label2.Font = new Font("宋体", 10.5f, FontStyle.Regular, GraphicsUnit.Point, 134);
			this.label2.ForeColor = Color.Black;
			this.label2.Location = new Point(214, 257);
			this.label2.Name = "label2";
			this.label2.Size = new Size(341, 35);
			this.label2.TabIndex = 57;
			this.label2.Text = "Please confirm that fore-warning device is attached to computer,then click Update button";
			this.label2.TextAlign = ContentAlignment.MiddleCenter;
			this.lab_ver.BackColor = Color.Transparent;
			this.lab_ver.BorderStyle = BorderStyle.Fixed3D;
			this.lab_ver.Font = new Font("宋体", 10.5f, FontStyle.Regular, GraphicsUnit.Point, 134);
			this.lab_ver.ForeColor = Color.Black;
			this.lab_ver.Location = new Point(234, 71);
			this.lab_ver.Name = "lab_ver";
			this.lab_ver.Size = new Size(303, 26);
			this.lab_ver.TabIndex = 58;
			this.lab_ver.Text = "Please select updated version";
			this.lab_ver.TextAlign = ContentAlignment.MiddleCenter;
			this.cmb_filepath.Font = new Font("宋体", 10.5f, FontStyle.Regular, GraphicsUnit.Point, 134);
			this.cmb_filepath.FormattingEnabled = true;
			this.cmb_filepath.Location = new Point(234, 101);
			this.cmb_filepath.Name = "cmb_filepath";
			this.cmb_filepath.Size = new Size(303, 22);
			this.cmb_filepath.TabIndex = 59;
			this.cmb_filepath.SelectedIndexChanged += this.cmb_filepath_SelectedIndexChanged;
			this.lab_filepath.BackColor = Color.Transparent;
			this.lab_filepath.BorderStyle = BorderStyle.Fixed3D;
			this.lab_filepath.Font = new Font("宋体", 10.5f, FontStyle.Bold, GraphicsUnit.Point, 134);
			this.lab_filepath.ForeColor = Color.Black;
			this.lab_filepath.Location = new Point(234, 126);
			this.lab_filepath.Name = "lab_filepath";
			this.lab_filepath.Size = new Size(303, 131);
			this.lab_filepath.TabIndex = 60;
			this.btn_read_user.BackColor = Color.Teal;
			this.btn_read_user.Font = new Font("宋体", 10.5f, FontStyle.Regular, GraphicsUnit.Point, 134);
			this.btn_read_user.ForeColor = Color.Black;
			this.btn_read_user.Location = new Point(12, 323);
			this.btn_read_user.Name = "btn_read_user";
			this.btn_read_user.Size = new Size(88, 30);
			this.btn_read_user.TabIndex = 61;
			this.btn_read_user.Text = "Read user";
			this.btn_read_user.UseVisualStyleBackColor = true;
			this.btn_read_user.Click += this.btn_read_user_Click;
			this.btn_write_user.BackColor = Color.Teal;
			this.btn_write_user.Font = new Font("宋体", 10.5f, FontStyle.Regular, GraphicsUnit.Point, 134);
			this.btn_write_user.ForeColor = Color.Black;
			this.btn_write_user.Location = new Point(108, 323);
			this.btn_write_user.Name = "btn_write_user";
			this.btn_write_user.Size = new Size(88, 30);
			this.btn_write_user.TabIndex = 62;
			this.btn_write_user.Text = "Write user";
			this.btn_write_user.UseVisualStyleBackColor = true;
			this.btn_write_user.Click += this.btn_write_user_Click;
			base.AutoScaleDimensions = new SizeF(6.0f, 12.0f);
			this.BackColor = SystemColors.ButtonFace;
			base.ClientSize = new Size(583, 386);
			base.ControlBox = false;
			base.Controls.Add(this.lab_filepath);
			base.Controls.Add(this.cmb_filepath);
			base.Controls.Add(this.lab_ver);
			base.Controls.Add(this.label2);
			base.Controls.Add(this.pictureBox1);
			base.Controls.Add(this.lab_title);
			base.Controls.Add(this.btn_update);
			base.Controls.Add(this.TXT_STATUS);
			base.Controls.Add(this.PSTATUS);
			base.Controls.Add(this.btn_exit);
			base.Controls.Add(this.TXT_MSG);
			base.Controls.Add(this.btn_read_user);
			base.Controls.Add(this.btn_write_user);
			base.Icon = (Icon)componentResourceManager.GetObject("$this.Icon");
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			this.MinimumSize = new Size(6, 32);
			base.Name = "FrmMain";
			base.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "update tool of fore-warning device 2.2";
			base.Load += this.FrmMain_Load;
			((ISupportInitialize)this.pictureBox1).EndInit();
			base.ResumeLayout(false);
		}

		/// <summary>
		/// Same probe as ap_conn_state, but for HIDControler.VID/PID; update_mcu uses it to wait
		/// for the mode switch. A null enumeration also writes the VID in hex and the PID in
		/// decimal to TXT_MSG.
		/// </summary>
		private int mcu_conn_state()
		{
			HIDControler.PACKNO = 0;
			HIDControler.MCU_MODE = 1;
			var devices = HidDevices.Enumerate(HIDControler.VID, HIDControler.PID);
			if (devices == null)
			{
				TXT_MSG.Text = "Connection fault, VID:" + HIDControler.VID.ToString("X") + " PID:" +
				               HIDControler.PID.ToString();
				return 1;
			}
			if (devices.Length < 1)
			{
				return 1;
			}
			var hidDevice = devices[0];
			hidDevice.Open();
			Thread.Sleep(300);
			if (!hidDevice.IsConnected)
			{
				hidDevice.Close();
				return 1;
			}
			hidDevice.Close();
			return 0;
		}

		/// <summary>
		/// A save dialog is used, so the path may name a file that does not exist yet. The poll
		/// runs on the UI thread with Application.DoEvents and no sleep until flag reaches 100 or
		/// goes negative.
		/// </summary>
		private void read_user_data()
		{
			var user_data = new SaveFileDialog
			{
				Filter = "user data(*.usr)|*.usr"
			};
			user_data.ShowDialog();
			// Cancelling leaves FileName empty, so nothing is requested.
			if (user_data.FileName != "")
			{
				da.ReadUserData(user_data.FileName);
				var failed = false;
				do
				{
					Application.DoEvents();
					if (this.da.flag < 0)
					{
						TXT_MSG.Text = "fault,flag=" + da.flag;
						da.flag = 0;
						failed = true;
						break;
					}
					TXT_MSG.Text = this.da.current_index + "%";
					this.PSTATUS.Maximum = 100;
					this.PSTATUS.Value = this.da.current_index;
				} while (this.da.flag != 100);
				if (!failed)
				{
					this.PSTATUS.Value = 0;
					this.PSTATUS.Maximum = 1;
					TXT_MSG.Text = "success";
					da.flag = 0;
				}
			}
			user_data.Dispose();
		}

		/// <summary>
		/// For each of the three kinds, picks the first file in the selected folder whose extension
		/// equals the configured one and whose name differs from the matching stored base name. The
		/// field for a kind that is not found keeps its value. With no folder listed the path is
		/// empty, Directory.Exists fails, and nothing is set.
		/// </summary>
		private void scan_files()
		{
			var folder = "";
			if (this.cmb_filepath.Items.Count > 0)
			{
				folder = this.cmb_filepath.Text;
			}
			if (!Directory.Exists(folder))
			{
				return;
			}
			foreach (var file in Directory.GetFiles(folder))
			{
				// 扫描MCU升级文件
				var file_info = new FileInfo(file);
				if (file_info.Extension.ToUpper() == "." + this.GPS_EXT_NAME.MCU_EXT_NAME &&
				    file_info.Name.ToUpper() != (this.MCU_EXE_FILE + "." + this.GPS_EXT_NAME.MCU_EXT_NAME).ToUpper())
				{
					this.FULL_MCU_EXE_FILE = file_info.FullName;
					break;
				}
			}
			foreach (var file in Directory.GetFiles(folder))
			{
				// 扫描MDB升级文件
				var file_info = new FileInfo(file);
				if (file_info.Extension.ToUpper() == "." + this.GPS_EXT_NAME.MDB_EXT_NAME &&
				    file_info.Name.ToUpper() != (this.MCU_DB_FILE + "." + this.GPS_EXT_NAME.MDB_EXT_NAME).ToUpper())
				{
					this.FULL_MCU_DB_FILE = file_info.FullName;
					break;
				}
			}
			foreach (var file in Directory.GetFiles(folder))
			{
				// VOE升级文件
				var file_info = new FileInfo(file);
				if (file_info.Extension.ToUpper() == "." + this.GPS_EXT_NAME.VOE_EXT_NAME &&
				    file_info.Name.ToUpper() != (this.MCU_VOICE_FILE + "." + this.GPS_EXT_NAME.VOE_EXT_NAME).ToUpper())
				{
					this.FULL_MCU_VOICE_FILE = file_info.FullName;
					break;
				}
			}
		}

		/// <summary>
		/// Sends with CMD_DOWN_DATA and polls every 500 ms. On a negative flag it shows the fault,
		/// marks update_failed and returns, leaving the bar at its last percent. On 100 it resets
		/// the bar to 0 of 1 and clears flag.
		/// </summary>
		private void update_db(string DATA_PATH)
		{
			this.da.UpdateAPdata(DATA_PATH, HIDControler.CMD_DOWN_DATA);
			do
			{
				Thread.Sleep(500);
				if (this.da.flag < 0)
				{
					this.TXT_MSG.Text = "fault,flag=" + this.da.flag;
					this.da.flag = 0;
					this.update_failed = true;
					return;
				}
				this.TXT_MSG.Text = this.da.current_index + "%";
				this.PSTATUS.Maximum = 100;
				this.PSTATUS.Value = this.da.current_index;
			} while (this.da.flag != 100);
			PSTATUS.Value = 0;
			PSTATUS.Maximum = 1;
			TXT_MSG.Text = "success";
			da.flag = 0;
		}

		/// <summary>
		/// First it asks DataAccess to switch the device and waits up to 20 s for mcu_conn_state to
		/// see it. Each try costs about 10 ms plus the probe's 300 ms, and the bar shows elapsed
		/// milliseconds, e.g. 5000 of 20000 after 5 s. It then sends the file and polls as
		/// update_db does, holding a fault on screen for 3 s. Last, it switches back, waits 3 s,
		/// and then waits up to 15 s for the device.
		/// </summary>
		private void update_mcu(string MCU_PATH)
		{
			this.da.SWITCH_MCU_UPDATE();
			// Style is set on the UI thread: under Mono the marquee timer otherwise ticks on this
			// thread, in the Application.DoEvents below, while the UI thread paints the bar.
			this.Invoke((MethodInvoker)(() => this.PSTATUS.Style = ProgressBarStyle.Marquee));
			PSTATUS.Maximum = 20000;
			TXT_MSG.Text = "swiching mode，waitting";
			var now = DateTime.Now;
			var elapsed_ms = 0;
			var connected = false;
			while (now.AddSeconds(20.0) > DateTime.Now)
			{
				Thread.Sleep(10);
				elapsed_ms = (int) (DateTime.Now - now).TotalMilliseconds;
				// Clamped because the last pass can overshoot 20000 ms by the probe's 300 ms
				// sleep, and ProgressBar throws when Value exceeds Maximum.
				PSTATUS.Value = Math.Min(elapsed_ms, PSTATUS.Maximum);
				TXT_MSG.Text = "time:" + elapsed_ms + "ms";
				if (this.mcu_conn_state() == 0)
				{
					connected = true;
					break;
				}
			}
			if (!connected)
			{
					this.TXT_MSG.Text = "switch mode fault！";
					this.update_failed = true;
					return;
			}
			this.Invoke((MethodInvoker)(() => this.PSTATUS.Style = ProgressBarStyle.Blocks));
			this.TXT_MSG.Text = "begin to update";
			// Uses the overload without a command argument, unlike the data and voice steps.
			this.da.UpdateAPdata(MCU_PATH);
			var failed = false;
			do
			{
				Thread.Sleep(500);
				if (this.da.flag < 0)
				{
					this.TXT_MSG.Text = "fault,flag=" + this.da.flag;
					this.TXT_MSG.Refresh();
					Thread.Sleep(3000);
					this.da.flag = 0;
					failed = true;
					this.update_failed = true;
					break;
				}
				this.TXT_MSG.Text = this.da.current_index + "%";
				this.PSTATUS.Maximum = 100;
				this.PSTATUS.Value = this.da.current_index;
			} while (this.da.flag != 100);
			if (!failed)
			{
				PSTATUS.Value = 0;
				PSTATUS.Maximum = 1;
				TXT_MSG.Text = "success";
				da.flag = 0;
			}
			// Reached whether or not the send failed, so the device is asked to switch back in
			// both cases.
			da.SWITCH_MCU_UPDATE();
			this.Invoke((MethodInvoker)(() => this.PSTATUS.Style = ProgressBarStyle.Marquee));
			this.PSTATUS.Maximum = 15000;
			this.TXT_MSG.Text = "switching...";
			now = DateTime.Now;
			while (now.AddSeconds(3.0) > DateTime.Now)
			{
				Thread.Sleep(1);
				this.TXT_MSG.Text = "preparation time" + (DateTime.Now - now).TotalSeconds;
				Application.DoEvents();
			}
			now = DateTime.Now;
			connected = false;
			while (now.AddSeconds(15.0) > DateTime.Now)
			{
				Thread.Sleep(1);
				this.TXT_MSG.Text = "time:" + (DateTime.Now - now).TotalSeconds;
				if (mcu_conn_state() == 0)
				{
					connected = true;
					break;
				}
				// WndProc writes this text when ap_conn_state finds the device, so that also ends
				// the wait.
				if (this.TXT_STATUS.Text == "device connected")
				{
					connected = true;
					break;
				}
			}
			// Success text is written only when the switch back worked and the send did not fail;
			// in every other case update_failed is already set.
			if (!connected)
			{
				this.TXT_MSG.Text = "switch mode fault！";
				this.update_failed = true;
			}
			else if (!failed)
			{
				this.TXT_MSG.Text = "success！";
			}
		}

		private void update_user_data()
		{
			var user_data = new OpenFileDialog
			{
				Filter = "user data(*.usr)|*.usr"
			};
			user_data.ShowDialog();
			if (user_data.FileName != "")
			{
				// Sends with CMD_DOWN_HANDLE and polls with DoEvents on the UI thread, as
				// read_user_data does.
				this.da.UpdateAPdata(user_data.FileName, HIDControler.CMD_DOWN_HANDLE);
				var failed = false;
				do
				{
					Application.DoEvents();
					if (this.da.flag < 0)
					{
						this.TXT_MSG.Text = "fault,flag=" + this.da.flag;
						this.da.flag = 0;
						failed = true;
						break;
					}
					this.TXT_MSG.Text = this.da.current_index + "%";
					this.PSTATUS.Maximum = 100;
					this.PSTATUS.Value = this.da.current_index;
				} while (this.da.flag != 100);
				if (!failed)
				{
					this.PSTATUS.Value = 0;
					this.PSTATUS.Maximum = 1;
					this.TXT_MSG.Text = "success";
					this.da.flag = 0;
				}
			}
			user_data.Dispose();
		}

		private void update_voice(string WAVE_PATH)
		{
			// Same flow as update_db, but sends with CMD_DOWN_WAVE_DATA.
			da.UpdateAPdata(WAVE_PATH, HIDControler.CMD_DOWN_WAVE_DATA);
			do
			{
				Thread.Sleep(500);
				if (this.da.flag < 0)
				{
					this.TXT_MSG.Text = "fault,flag=" + this.da.flag;
					this.da.flag = 0;
					this.update_failed = true;
					return;
				}
				this.TXT_MSG.Text = this.da.current_index + "%";
				this.PSTATUS.Maximum = 100;
				this.PSTATUS.Value = this.da.current_index;
			} while (this.da.flag != 100);
			PSTATUS.Value = 0;
			PSTATUS.Maximum = 1;
			TXT_MSG.Text = "success";
			da.flag = 0;
		}

		protected override void WndProc(ref Message m)
		{
			// On message 537 it probes both ID pairs and shows which one answers. When the AP
			// device is present, ap_conn_state runs twice, each time pausing 300 ms on the UI
			// thread. The button is enabled here only while updating is false.
			if (m.Msg == 537)
			{
				if (ap_conn_state() == 1 && mcu_conn_state() == 1)
				{
					TXT_STATUS.Text = "device disconnected";
					btn_update.Enabled = false;
				}
				else if (ap_conn_state() == 0)
				{
					TXT_STATUS.Text = "device connected";
					btn_update.Enabled = !updating;
				}
				else
				{
					TXT_STATUS.Text = "mcu status";
					btn_update.Enabled = !updating;
				}
			}
			base.WndProc(ref m);
		}
	}
}

/*
 * Checks what the main window shows at start and how it answers its controls, each test through a
 * RunningProgram that lays files beside the executable, runs Main on a UI thread of its own and
 * removes the files afterwards. Controls are reached by their private field names and read through
 * Ui, so every read runs on the window's thread. The last two tests call the title and settings
 * readers without starting the window.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace GPS.Tests
{
    public class FormTests
    {
        [Fact]
        public void Start_opens_the_window_with_the_title_and_picture_beside_the_program()
        {
            using (var app = new RunningProgram())
            using (var picture = new MemoryStream())
            {
                // A 3 by 2 picture saved as JPEG lets the width check below tell that bk.jpg
                // itself was loaded.
                new Bitmap(3, 2).Save(picture, ImageFormat.Jpeg);
                app.Lay("bk.jpg", picture.ToArray());
                // The title file holds two lines, and only the first is expected on the title
                // label.
                app.Lay("wrbb.txt", Encoding.ASCII.GetBytes("Title of the tool\nmore"));
                app.Start();
                // The window title is expected to be fixed text, not taken from the title file.
                Assert.Equal("update tool of fore-warning device 2.2", app.Ui(() => app.Form.Text));
                Assert.Equal("Title of the tool", app.Ui(() => app.Control<Label>("lab_title").Text));
                Assert.Equal(3, app.Ui(() => app.Control<PictureBox>("pictureBox1").Image.Width));
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void Start_lists_the_version_folders_that_hold_an_update_file(int folders)
        {
            using (var app = new RunningProgram())
            {
                // A folder that holds no update file is expected to stay out of the list, so the
                // count below equals the number of version folders.
                app.Lay("gps-test-notes/readme.txt", new byte[1]);
                for (var i = 0; i < folders; i++)
                {
                    // Each version folder gets one one-byte file; the test expects a lowercase
                    // .mdb extension to count as a data file.
                    app.Lay("gps-test-v" + i + "/d.mdb", new byte[1]);
                }
                app.Start();
                var picker = app.Control<ComboBox>("cmb_filepath");
                var version = app.Control<Label>("lab_ver");
                Assert.Equal(folders, app.Ui(() => picker.Items.Count));
                // The picker is expected to show only when there is more than one folder to choose
                // from.
                Assert.Equal(folders > 1, app.Ui(() => picker.Visible));
                if (folders == 0)
                {
                    Assert.Equal("can't fine data file", app.Ui(() => version.Text));
                }
                else if (folders == 1)
                {
                    // With one folder, it is expected to be chosen on its own, as a full path
                    // under the startup folder, and the version label to be hidden.
                    Assert.Equal(Path.Combine(Application.StartupPath, "gps-test-v0"), app.Ui(() => picker.SelectedItem));
                    Assert.False(app.Ui(() => version.Visible));
                }
                else
                {
                    Assert.Equal("Please select vertion，then click Update button", app.Ui(() => version.Text));
                }
            }
        }

        [Fact]
        public void Picking_a_folder_shows_its_path()
        {
            using (var app = new RunningProgram())
            {
                app.Lay("gps-test-v1/a.VOE", new byte[1]);
                app.Lay("gps-test-v2/a.VOE", new byte[1]);
                app.Start();
                var picker = app.Control<ComboBox>("cmb_filepath");
                // The index is set on the window's thread, so the picker's change event runs there
                // just as it would on a user's choice.
                app.Ui(() => picker.SelectedIndex = 1);
                Assert.Equal(app.Ui(() => picker.Items[1]), app.Ui(() => app.Control<Label>("lab_filepath").Text));
            }
        }

        [Fact]
        public void Cancel_asks_and_ends_the_program_on_yes_only()
        {
            using (var app = new RunningProgram().Start())
            {
                // Click only posts the click, because the confirm dialog is modal and a waiting
                // Invoke would not return until it closed.
                app.Click("btn_exit");
                app.Answer("No");
                // Waiting for the message loop makes sure the dialog has closed and the window is
                // back in its own loop before its visibility is read.
                app.WaitForMessageLoop();
                Assert.True(app.Ui(() => app.Form.Visible));
                app.Click("btn_exit");
                app.Answer("Yes");
                // The UI thread ends only when Main returns, so this shows the program itself
                // ended.
                Assert.True(RunningProgram.WaitFor(() => app.Ended));
            }
        }

        [Fact]
        public void Title_file_gives_its_first_line_and_returns_the_rest()
        {
            // The instance is never started; it is used only to lay files and remove them
            // afterwards.
            using (var app = new RunningProgram())
            {
                var title = "kept";
                // With no title file, the reader is expected to return an empty string and leave
                // the title untouched.
                Assert.Equal("", HIDControler.read_ui_config(ref title));
                Assert.Equal("kept", title);
                app.Lay("wrbb.txt", Encoding.ASCII.GetBytes("first\nsecond\nthird"));
                // With "first\nsecond\nthird", the first line goes into the title and the rest
                // comes back with its line break kept.
                Assert.Equal("second\nthird", HIDControler.read_ui_config(ref title));
                Assert.Equal("first", title);
            }
        }

        [Fact]
        public void Settings_give_the_extension_names_as_written()
        {
            using (var app = new RunningProgram())
            {
                // The constructor has laid the shipped config.ini beside the executable, so this
                // read gives its values.
                var shipped = gps_data.READ_CONFIG_INFO();
                Assert.Equal(new[] { "BIN", "MDB", "VOE" }, new[] { shipped.MCU_EXT_NAME, shipped.MDB_EXT_NAME, shipped.VOE_EXT_NAME });
                // The comment line has no '=' and matches no name, and the spaces around '=' are
                // trimmed, so only MDB_EXT_NAME gets a value and the other fields keep their null
                // default.
                app.Lay("config.ini", Encoding.ASCII.GetBytes("; note\nMDB_EXT_NAME = mdb\n"));
                var written = gps_data.READ_CONFIG_INFO();
                Assert.Equal("mdb", written.MDB_EXT_NAME);
                Assert.Null(written.MCU_EXT_NAME);
            }
        }
    }
}

/*
 * Builds the setup window in code and runs an install from it. The fields start from the parsed
 * options, and the controls are placed at fixed pixel positions. Install turns the inputs off and
 * opens an InstallLog for the folder typed at that moment. It then calls Installer.Run, which gets
 * a progress callback for the bar and status and a line callback that feeds both the log file and
 * the log box. On success the InstallResult is kept, and only then are Play and Open folder
 * enabled, because their handlers read that result. On failure the message is shown and the inputs
 * come back so the user can retry.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Asphalt5Setup {
    /// <summary>Finestra del setup, costruita nel codice.</summary>
    internal sealed class MainForm : Form {
        readonly Options options;
        /// <summary>
        /// Stays null until Installer.Run returns; PlayButton and FolderButton are enabled only
        /// after it is assigned, since their handlers dereference it.
        /// </summary>
        InstallResult result;
        /// <summary>
        /// The controls are internal so the tests can click InstallButton and PlayButton and read
        /// LogBox directly.
        /// </summary>
        internal readonly TextBox ApkBox = new TextBox();
        internal readonly TextBox DirBox = new TextBox();
        internal readonly Button ApkBrowse = new Button { Text = "Browse..." };
        internal readonly Button DirBrowse = new Button { Text = "Browse..." };
        internal readonly CheckBox ShortcutBox = new CheckBox { Text = "Create shortcuts" };
        internal readonly Button InstallButton = new Button { Text = "Install" };
        internal readonly Button PlayButton = new Button { Text = "Play", Enabled = false };
        internal readonly Button FolderButton = new Button { Text = "Open folder", Enabled = false };
        internal readonly ProgressBar Bar = new ProgressBar();
        internal readonly Label Status = new Label();
        internal readonly TextBox LogBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        public MainForm(Options o) {
            options = o;
            // The same title becomes the caption of the error message box in Install.
            Text = Path.GetFileNameWithoutExtension(Paths.SetupExe);
            ClientSize = new Size(560, 400);
            // Program has already replaced an empty APK or folder with the nearby APK and the
            // default install folder.
            ApkBox.Text = o.Apk;
            DirBox.Text = o.Dir;
            ShortcutBox.Checked = o.Shortcut;

            // Absolute layout in the 560x400 client area: labels at x 10, inputs at 100, browse
            // buttons at 470, with the input rows 32 pixels apart.
            Place(new Label { Text = "APK:" }, 10, 14, 90, 20);
            Place(ApkBox, 100, 10, 360, 24);
            Place(ApkBrowse, 470, 9, 80, 26);
            Place(new Label { Text = "Install folder:" }, 10, 46, 90, 20);
            Place(DirBox, 100, 42, 360, 24);
            Place(DirBrowse, 470, 41, 80, 26);
            Place(ShortcutBox, 100, 72, 200, 24);
            Place(InstallButton, 100, 102, 100, 28);
            Place(PlayButton, 210, 102, 100, 28);
            Place(FolderButton, 320, 102, 100, 28);
            Place(Bar, 10, 140, 540, 20);
            Place(Status, 10, 166, 540, 36);
            Place(LogBox, 10, 206, 540, 184);

            ApkBrowse.Click += (s, e) => {
                // The dialog opens on the current text, and Cancel leaves the box unchanged.
                using (var d = new OpenFileDialog { Filter = "APK files (*.apk)|*.apk", FileName = ApkBox.Text })
                    if (d.ShowDialog(this) == DialogResult.OK) ApkBox.Text = d.FileName;
            };
            DirBrowse.Click += (s, e) => {
                using (var d = new FolderBrowserDialog { SelectedPath = DirBox.Text })
                    if (d.ShowDialog(this) == DialogResult.OK) DirBox.Text = d.SelectedPath;
            };
            InstallButton.Click += (s, e) => Install();
            PlayButton.Click += (s, e) => Installer.Play(result);
            FolderButton.Click += (s, e) => Installer.OpenFolder(result.InstallDir);
        }

        void Place(Control c, int x, int y, int width, int height) {
            c.SetBounds(x, y, width, height);
            Controls.Add(c);
        }

        /// <summary>
        /// Play and Open folder are left alone here; only a successful install enables them.
        /// </summary>
        void SetInputs(bool enabled) {
            ApkBox.Enabled = DirBox.Enabled = ApkBrowse.Enabled = DirBrowse.Enabled = enabled;
            ShortcutBox.Enabled = InstallButton.Enabled = enabled;
        }

        // Installer pumps messages itself during the long steps, so this runs on the UI thread.
        void Install() {
            SetInputs(false);
            LogBox.Clear();
            // A new log per click, with the path chosen from --log or from the folder typed now,
            // so install.log follows the folder actually used.
            var log = new InstallLog(options.Log, DirBox.Text);
            // Output lines of the translator and the compiler come from other threads, so the log box
            // is always written on the UI thread, in the order the lines came.
            Action<string> write = line => {
                log.Write(line);
                // BeginInvoke posts without waiting, so a reader thread never blocks on the UI;
                // posted calls run in the order they were posted, which keeps the lines in
                // sequence.
                BeginInvoke((Action)(() => LogBox.AppendText(line + Environment.NewLine)));
            };
            try {
                // Bar.Value is set straight from percent, so the installer must report values
                // within the bar's default 0 to 100 range, or ProgressBar throws.
                result = Installer.Run(ApkBox.Text, DirBox.Text, ShortcutBox.Checked, options.Force, options.KeepBuild,
                    (text, percent) => { Bar.Value = percent; Status.Text = text; }, write);
                // LogPath is empty when neither --log nor a folder gave a file.
                result.LogPath = log.Path;
                // The download note is added only for 3.3.7 and 3.4.1 builds; other builds just
                // end with a full stop.
                Status.Text = "Installed. Game data goes to " + Path.Combine(result.GameFiles, result.DataName)
                    + (result.Is337 || result.Is341 ? "; the game downloads it on first launch." : ".");
                PlayButton.Enabled = FolderButton.Enabled = true;
            } catch (Exception ex) {
                // The message goes to the file and the log box through the same path as installer
                // lines; result keeps its earlier value, so Play stays off.
                write(ex.Message);
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetInputs(true);
            }
        }
    }
}

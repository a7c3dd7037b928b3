namespace DesktopRain;

/// <summary>
/// The offer to install: what's installed, what this copy is, and where it would go. Shown when
/// a copy that isn't the installed one is started by hand, and from the About page's Install.
/// </summary>
internal static class Setup
{
    /// <summary>What the offer is for, from what's already on this PC.</summary>
    internal enum Kind { Install, Upgrade, Reinstall }

    /// <summary>
    /// Nothing installed means a first install, an older version an upgrade, and the same or a
    /// newer version installing this copy over it.
    /// </summary>
    internal static Kind KindOf(Version? installed, bool isUpgrade) =>
        installed is null ? Kind.Install : isUpgrade ? Kind.Upgrade : Kind.Reinstall;

    /// <summary>
    /// Asks on a start with no argument, and says whether this process should end. The installed
    /// copy just runs, and so does a developer build, which can't install itself.
    /// </summary>
    public static bool Offer()
    {
        if (Installer.IsInstalled || !Installer.CanInstall)
            return false;
        var installed = Installer.InstalledVersion;
        // An upgrade only over an older version, as the About page counts it.
        return Ask(installed, installed is not null && installed < Updater.Current, true);
    }

    /// <summary>
    /// Shows the offer and installs if asked to. True means this process should end: the
    /// installed copy has been started and waits for it. At launch (<paramref name="atLaunch"/>)
    /// the person may also run this copy from where it is, and closing the offer ends it, since
    /// it was started to install; from the About page closing just goes back.
    /// </summary>
    public static bool Ask(Version? installed, bool isUpgrade, bool atLaunch)
    {
        using var window = new Window(KindOf(installed, isUpgrade), installed, atLaunch);
        return window.ShowDialog() switch
        {
            DialogResult.OK => true,
            DialogResult.Ignore => false,
            _ => atLaunch,
        };
    }

    /// <summary>
    /// Standard controls in the colours of the settings window's glass, which needs a running
    /// app behind it that the offer at launch doesn't have yet.
    /// </summary>
    sealed class Window : Form
    {
        readonly bool _atLaunch;
        readonly TextBox _folder;

        public Window(Kind kind, Version? installed, bool atLaunch)
        {
            _atLaunch = atLaunch;
            var theme = GlassTheme.FromSystem();
            var body = new Font("Segoe UI", 10f);
            var heading = new Font("Segoe UI Semibold", 14f);
            Disposed += (_, _) => { body.Dispose(); heading.Dispose(); };

            Text = "Desktop Rain";
            Icon = IconFactory.CreateIcon(false);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = theme.SkyBottom;
            ForeColor = theme.Text;
            Font = body;

            string current = Updater.CurrentText;
            string was = installed is null ? "" : $"{installed.Major}.{installed.Minor}.{Math.Max(installed.Build, 0)}";
            var (title, about, action) = kind switch
            {
                Kind.Install => ("Install Desktop Rain",
                    $"This is Desktop Rain {current}, and it isn't installed on this PC yet. Installing copies it " +
                    "into the folder below, adds it to the Start menu and to Apps & Features, and starts it from " +
                    "there. No admin rights needed.",
                    "Install"),
                Kind.Upgrade => ("Update Desktop Rain",
                    $"Desktop Rain {was} is installed. This copy is {current}, and updating puts it in place of " +
                    "the installed one. Your settings stay as they are.",
                    "Update"),
                _ => ("Desktop Rain is installed",
                    $"Desktop Rain {was} is already installed. This copy is {current}" +
                    (installed! > Updater.Current ? ", an older version" : "") +
                    ", and installing it again puts it in place of the installed one.",
                    "Install again"),
            };

            const int margin = 20, width = 520;
            int inner = width - 2 * margin, y = margin;
            Label Words(string text, Font font, Color colour)
            {
                var height = TextRenderer.MeasureText(text, font, new Size(inner, 0), TextFormatFlags.WordBreak).Height;
                var label = new Label { Text = text, Font = font, ForeColor = colour, UseMnemonic = false, Bounds = new(margin, y, inner, height) };
                y += height;
                Controls.Add(label);
                return label;
            }

            Words(title, heading, theme.Text);
            y += 8;
            Words(about, body, theme.SecondaryText);
            y += 16;
            Words("Folder", body, theme.Text);
            y += 4;

            var change = Plain("Change…", theme);
            change.Bounds = new(width - margin - 100, y, 100, 30);
            // Where it's installed already, or the default for a first install.
            _folder = new TextBox
            {
                Text = Installer.InstallFolder,
                BackColor = Over(theme.Field, theme.SkyBottom),
                ForeColor = theme.Text,
                BorderStyle = BorderStyle.FixedSingle,
                Bounds = new(margin, y + 2, inner - 100 - 8, 26),
            };
            change.Click += (_, _) => PickFolder();
            Controls.Add(_folder);
            Controls.Add(change);
            y += 30 + 24;

            var install = new Button
            {
                Text = action,
                FlatStyle = FlatStyle.Flat,
                BackColor = theme.Accent,
                ForeColor = theme.OnAccent,
                Bounds = new(width - margin - 2 * 130 - 8, y, 130, 34),
            };
            install.FlatAppearance.BorderColor = theme.Accent;
            install.Click += (_, _) => Install();
            // At launch the other way out is running this copy where it is; from the About page
            // this copy is running already, so it's just Cancel.
            var other = Plain(atLaunch ? "Just run it" : "Cancel", theme);
            other.Bounds = new(width - margin - 130, y, 130, 34);
            other.DialogResult = atLaunch ? DialogResult.Ignore : DialogResult.Cancel;
            Controls.Add(install);
            Controls.Add(other);
            AcceptButton = install;
            ClientSize = new Size(width, y + 34 + margin);
        }

        // Escape is closing the offer at launch too, where the other button isn't Cancel.
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData != Keys.Escape)
                return base.ProcessDialogKey(keyData);
            DialogResult = DialogResult.Cancel;
            return true;
        }

        static Button Plain(string text, GlassTheme theme)
        {
            var button = new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                BackColor = Over(theme.Control, theme.SkyBottom),
                ForeColor = theme.Text,
            };
            button.FlatAppearance.BorderColor = Over(theme.ControlEdge, theme.SkyBottom);
            return button;
        }

        // The theme's controls are translucent layers over the glass; standard controls need
        // them laid over the window's colour first.
        static Color Over(Color top, Color back) => Color.FromArgb(
            (top.R * top.A + back.R * (255 - top.A)) / 255,
            (top.G * top.A + back.G * (255 - top.A)) / 255,
            (top.B * top.A + back.B * (255 - top.A)) / 255);

        void PickFolder()
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choose where Desktop Rain goes. It gets a folder of its own in the one you pick.",
                SelectedPath = Directory.Exists(_folder.Text) ? _folder.Text : "",
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            // Picking D:\Apps means D:\Apps\Desktop Rain, so uninstalling leaves D:\Apps alone.
            var picked = dialog.SelectedPath;
            _folder.Text = string.Equals(Path.GetFileName(picked.TrimEnd('\\', '/')), Installer.FolderName,
                StringComparison.OrdinalIgnoreCase) ? picked : Path.Combine(picked, Installer.FolderName);
        }

        void Install()
        {
            var folder = _folder.Text.Trim();
            if (Installer.CheckFolder(folder) is { } problem)
            {
                MessageBox.Show(this, problem, "Desktop Rain", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Cursor = Cursors.WaitCursor;
            try
            {
                // A copy running from the installed folder holds its file. From the About page
                // the running copy is this one, which its caller ends once this returns.
                if (_atLaunch)
                    Installer.CloseRunningCopy();
                Installer.Install(folder);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // The offer stays open, so another folder can be tried.
                MessageBox.Show(this, "Couldn't install: " + ex.Message, "Desktop Rain",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }
    }
}

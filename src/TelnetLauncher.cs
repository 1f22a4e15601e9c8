/*
 * Builds a telnet panel inside a given Windows Forms container and can let the user pick the
 * server first. Open starts from the static default host and port. When askServer is set, it shows
 * a modal picker, and an OK result replaces both values. Any other result means no panel is
 * created and null is returned. The panel is centred in the container unless a position is given,
 * then added above the container's other controls. It connects only when autoConnect is set.
 */
using System;
using System.Windows.Forms;
using UsbLoader;

namespace UsbLoaderTelenet
{
    public static class TelnetLauncher
    {
        /// <summary>
        /// These static defaults are shared by every Open call, so changing them affects every
        /// later call.
        /// </summary>
        public static string DefaultHost { get; set; } = "lord.stabs.org";
        public static int    DefaultPort { get; set; } = 23;

        public static TelnetPanel Open(
            Control host,
            string host_addr   = null,
            int    port        = 0,
            System.Drawing.Point? position = null,
            bool   autoConnect = false,
            bool   askServer   = false)
        {
            // A null host and a port of 0 mean "not given". An empty host string or a negative
            // port is kept as it is.
            host_addr = host_addr ?? DefaultHost;
            if (port == 0) port = DefaultPort;

            if (askServer)
            {
                // The using block disposes the dialog, so the selected values are copied out
                // before it ends.
                using (var dlg = new ServerPickerDialog(host_addr, port))
                {
                    if (dlg.ShowDialog(host) != DialogResult.OK)
                        return null;
                    host_addr = dlg.SelectedHost;
                    port      = dlg.SelectedPort;
                }
            }

            var panel = new TelnetPanel { Host = host_addr, Port = port };
            // Centring uses integer division. For an 800x600 client area and a 400x300 panel, the
            // location is (200,150). A panel larger than the client area gets negative
            // coordinates.
            panel.Location = position ?? new System.Drawing.Point(
                (host.ClientSize.Width  - panel.Width)  / 2,
                (host.ClientSize.Height - panel.Height) / 2);

            host.Controls.Add(panel);
            // A newly added control sits at the back of the z-order, so this keeps the panel
            // visible above the existing controls.
            panel.BringToFront();
            // Open does not wait for the connection and returns the panel at once.
            if (autoConnect) panel.ConnectAsync();
            return panel;
        }
    }

    // ── Mini dialogue ────────────────────────────────────────────
    class ServerPickerDialog : Form
    {
        public string SelectedHost { get; private set; }
        public int    SelectedPort { get; private set; }

        /// <summary>
        /// The text boxes are kept as fields because ValidateInput reads them after the constructor
        /// returns.
        /// </summary>
        private TextBox _txtHost, _txtPort;
        private readonly System.Drawing.Color _bg    = System.Drawing.Color.FromArgb(22, 27, 34);
        private readonly System.Drawing.Color _surface = System.Drawing.Color.FromArgb(13, 17, 23);
        private readonly System.Drawing.Color _green  = System.Drawing.Color.FromArgb(80, 250, 123);

        public ServerPickerDialog(string defaultHost, int defaultPort)
        {
            Text            = "Connexion Telnet";
            Size            = new System.Drawing.Size(360, 200);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            StartPosition   = FormStartPosition.CenterParent;
            BackColor       = _bg;
            ForeColor       = _green;
            Font            = new System.Drawing.Font("Consolas", 10f);

            var lblH = new Label
            {
                Text = "Serveur :", Location = new System.Drawing.Point(20, 20),
                AutoSize = true, ForeColor = _green
            };
            _txtHost = new TextBox
            {
                Text = defaultHost, Location = new System.Drawing.Point(20, 42),
                Width = 300, BackColor = _surface, ForeColor = _green,
                BorderStyle = BorderStyle.FixedSingle
            };

            var lblP = new Label
            {
                Text = "Port :", Location = new System.Drawing.Point(20, 78),
                AutoSize = true, ForeColor = _green
            };
            _txtPort = new TextBox
            {
                Text = defaultPort.ToString(), Location = new System.Drawing.Point(20, 100),
                Width = 80, BackColor = _surface, ForeColor = _green,
                BorderStyle = BorderStyle.FixedSingle
            };

            var btnOk = new Button
            {
                Text = "CONNECTER", Location = new System.Drawing.Point(160, 128), Size = new System.Drawing.Size(100, 30),
                BackColor = System.Drawing.Color.FromArgb(40, 120, 60), ForeColor = _green,
                FlatStyle = FlatStyle.Flat, Font = new System.Drawing.Font("Consolas", 9f, System.Drawing.FontStyle.Bold)
            };
            btnOk.FlatAppearance.BorderColor = _green;
            // ValidateInput sets DialogResult only when the input is valid, so invalid input keeps the
            // dialog open and the values from the previous valid entry stay unchanged.
            btnOk.Click += (s, e) => ValidateInput();

            // This button's DialogResult closes the dialog as Cancel without running any
            // validation.
            var btnCancel = new Button
            {
                Text = "ANNULER", Location = new System.Drawing.Point(268, 128), Size = new System.Drawing.Size(80, 30),
                BackColor = System.Drawing.Color.FromArgb(60, 30, 30), ForeColor = System.Drawing.Color.FromArgb(255, 85, 85),
                FlatStyle = FlatStyle.Flat, Font = new System.Drawing.Font("Consolas", 9f), DialogResult = DialogResult.Cancel
            };
            btnCancel.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(255, 85, 85);

            // Enter triggers btnOk's click, so Enter goes through ValidateInput too. Setting
            // CancelButton makes Esc act like ANNULER.
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            Controls.AddRange(new Control[] { lblH, _txtHost, lblP, _txtPort, btnOk, btnCancel });
        }

        private void ValidateInput()
        {
            // A host of only spaces is rejected. Otherwise the spaces around the text are removed
            // only when it is stored.
            if (string.IsNullOrWhiteSpace(_txtHost.Text)) { ShowError("Entrez un nom de serveur."); return; }
            // TryParse fails on empty or non-numeric text. Parsed values outside 1-65535, such as
            // 0 or 70000, are rejected with the same message.
            if (!int.TryParse(_txtPort.Text, out int port) || port < 1 || port > 65535)
            { ShowError("Port invalide (1-65535)."); return; }
            SelectedHost = _txtHost.Text.Trim();
            SelectedPort = port;
            DialogResult = DialogResult.OK;
            // Setting DialogResult already ends a modal dialog, and Close is called as well.
            Close();
        }

        /// <summary>
        /// The message box has no owner argument and shows the warning while the picker stays open.
        /// </summary>
        private void ShowError(string msg) =>
            MessageBox.Show(msg, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}

using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using UsbLoaderTelenet;

namespace UsbLoader
{
    // Terminal panel: a telnet client that takes up no option, an output box and an input line.
    public class TelnetPanel : UserControl
    {
        public string Host { get; set; }
        public int    Port { get; set; }
        public event EventHandler<TelnetDataEventArgs> DataReceived;

        private readonly TextBox _txtOutput, _txtInput;
        private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
        private TcpClient _client;
        private NetworkStream _stream;
        private int _telnetState;   // 0 data, 1 after IAC, 2 option of _verb, 3 in SB, 4 IAC in SB
        private int _escState;      // 0 none, 1 after ESC, 2 inside ESC [
        private byte _verb;

        public TelnetPanel()
        {
            var surface = System.Drawing.Color.FromArgb(13, 17, 23);
            Size      = new System.Drawing.Size(400, 300);
            BackColor = System.Drawing.Color.FromArgb(22, 27, 34);
            ForeColor = System.Drawing.Color.FromArgb(80, 250, 123);
            Font      = new System.Drawing.Font("Consolas", 10f);

            _txtOutput = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Location = new System.Drawing.Point(8, 8), Size = new System.Drawing.Size(384, 250),
                BackColor = surface, ForeColor = ForeColor, BorderStyle = BorderStyle.FixedSingle
            };
            _txtInput = new TextBox
            {
                Location = new System.Drawing.Point(8, 266), Width = 384, BackColor = surface,
                ForeColor = ForeColor, BorderStyle = BorderStyle.FixedSingle
            };
            _txtInput.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                Send(Encoding.UTF8.GetBytes(_txtInput.Text + "\r\n"));
                _txtInput.Clear();
                e.SuppressKeyPress = true;
            };
            Controls.AddRange(new Control[] { _txtOutput, _txtInput });
        }

        public async Task ConnectAsync()
        {
            try
            {
                _client = new TcpClient();
                await _client.ConnectAsync(Host, Port);
                _stream = _client.GetStream();
                var buffer = new byte[4096];
                int n;
                while ((n = await _stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    var data = new byte[n];
                    Array.Copy(buffer, data, n);
                    Print(data, Decode(data));
                }
                Print(null, "\r\nConnexion fermée par le serveur.\r\n");
            }
            catch (Exception ex)
            {
                Print(null, $"\r\nErreur de connexion : {ex.Message}\r\n");
            }
        }

        // Drops telnet commands, answering each option request with a refusal, and ANSI escapes.
        private string Decode(byte[] data)
        {
            var shown = new List<byte>();
            foreach (var b in data)
            {
                switch (_telnetState)
                {
                    case 1:
                        if (b == 255) { Keep(shown, b); _telnetState = 0; }
                        else if (b >= 251) { _verb = b; _telnetState = 2; }
                        else _telnetState = b == 250 ? 3 : 0;
                        break;
                    case 2:
                        if (_verb == 253) Send(255, 252, b);        // DO -> WONT
                        else if (_verb == 251) Send(255, 254, b);   // WILL -> DONT
                        _telnetState = 0;
                        break;
                    case 3: if (b == 255) _telnetState = 4; break;
                    case 4: _telnetState = b == 240 ? 0 : 3; break;
                    default:
                        if (b == 255) _telnetState = 1; else Keep(shown, b);
                        break;
                }
            }
            var bytes = shown.ToArray();
            var chars = new char[_decoder.GetCharCount(bytes, 0, bytes.Length)];
            _decoder.GetChars(bytes, 0, bytes.Length, chars, 0);
            return new string(chars);
        }

        private void Keep(List<byte> shown, byte b)
        {
            if (_escState == 2) { if (b >= 0x40 && b <= 0x7E) _escState = 0; }
            else if (_escState == 1 && b == '[') _escState = 2;
            else if (b == 27) _escState = 1;
            else { _escState = 0; shown.Add(b); }
        }

        private void Send(params byte[] bytes)
        {
            try { _stream?.Write(bytes, 0, bytes.Length); }
            catch (Exception ex) { Print(null, $"\r\nErreur d'envoi : {ex.Message}\r\n"); }
        }

        // Appends on the panel's thread and tells the caller of received data.
        private void Print(byte[] data, string text)
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action(() => Print(data, text))); return; }
            _txtOutput.AppendText(text);
            if (data != null) DataReceived?.Invoke(this, new TelnetDataEventArgs(data, text));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _client?.Close();
            base.Dispose(disposing);
        }
    }
}

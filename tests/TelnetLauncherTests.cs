using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using UsbLoader;
using UsbLoaderTelenet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TelnetLauncherTests : IDisposable
{
    private readonly Form _host = new Form { ClientSize = new Size(600, 400) };

    public TelnetLauncherTests() => _host.Show();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void Open_CentresPanelWithDefaultsOrUsesGivenValues()
    {
        _host.Controls.Add(new Button());
        var panel = TelnetLauncher.Open(_host);
        Assert.Equal((TelnetLauncher.DefaultHost, TelnetLauncher.DefaultPort), (panel.Host, panel.Port));
        Assert.Equal(new Point(100, 50), panel.Location);
        Assert.Equal(0, _host.Controls.GetChildIndex(panel));

        var given = TelnetLauncher.Open(_host, "127.0.0.1", 2323, new Point(5, 6));
        Assert.Equal(("127.0.0.1", 2323, new Point(5, 6)), (given.Host, given.Port, given.Location));
    }

    [Fact]
    public void AskServer_ValidEntryGivesTrimmedServerAndPort()
    {
        var panel = OpenAsking(Fill("  127.0.0.1 ", "2323"));
        Assert.Equal(("127.0.0.1", 2323), (panel.Host, panel.Port));
    }

    [Fact]
    public void AskServer_EmptyServerOrBadPortKeepsDialogOpenAndCancelGivesNull()
    {
        var open = new List<bool>();
        Action stillOpen = () => open.Add(Find("Connexion Telnet")?.Visible == true);
        Assert.Null(OpenAsking(Fill(" ", "23"), Close("Erreur"), stillOpen,
                               Fill("serveur", "70000"), Close("Erreur"), stillOpen, Click("ANNULER")));
        Assert.Equal(new[] { true, true }, open);
        Assert.Empty(_host.Controls);
    }

    [Fact]
    public void Session_RefusesOptionsShowsTextAndSendsLines()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var panel = TelnetLauncher.Open(_host, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, autoConnect: true);
        var heard = new StringBuilder();
        panel.DataReceived += (s, e) => heard.Append(e.Text);
        using (var server = listener.AcceptTcpClient())
        {
            var stream = server.GetStream();
            stream.ReadTimeout = 5000;
            var reader = new BinaryReader(stream);
            var sent = new byte[] { 255, 251, 1, 255, 253, 24 }.Concat(Encoding.ASCII.GetBytes("\x1b[1;32mBonjour\x1b[0m\r\n")).ToArray();
            stream.Write(sent, 0, sent.Length);
            PumpUntil(() => heard.ToString() == "Bonjour\r\n");
            Assert.Equal("Bonjour\r\n", Output(panel));
            Assert.Equal(new byte[] { 255, 254, 1, 255, 252, 24 }, reader.ReadBytes(6));

            var input = panel.Controls.OfType<TextBox>().Single(t => !t.Multiline);
            input.Text = "ls";
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(input, new object[] { new KeyEventArgs(Keys.Enter) });
            Assert.Equal("ls\r\n", Encoding.ASCII.GetString(reader.ReadBytes(4)));
        }
    }

    [Fact]
    public void ConnectAsync_ShowsRefusedConnectionInPanel()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var panel = TelnetLauncher.Open(_host, "127.0.0.1", port);
        var task = panel.ConnectAsync();
        PumpUntil(() => task.IsCompleted);
        Assert.Null(task.Exception);
        PumpUntil(() => Output(panel).Contains("Erreur de connexion"));
    }

    // Opens with askServer, running one step per timer tick inside the dialog's modal loop.
    private TelnetPanel OpenAsking(params Action[] steps)
    {
        var queue = new Queue<Action>(steps);
        using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            timer.Tick += (s, e) => (queue.Count > 0 ? queue.Dequeue() : Close("Connexion Telnet"))();
            timer.Start();
            return TelnetLauncher.Open(_host, askServer: true);
        }
    }

    private static string Output(TelnetPanel panel) => panel.Controls.OfType<TextBox>().Single(t => t.Multiline).Text;

    private static Form Find(string title) => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title);

    private static Action Close(string title) => () => Find(title)?.Close();

    // The click is posted so that a warning it opens runs its modal loop outside the timer's tick.
    private static Action Click(string button) => () =>
    {
        var dialog = Find("Connexion Telnet");
        dialog.BeginInvoke(new Action(dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick));
    };

    private static Action Fill(string server, string port) => () =>
    {
        var boxes = Find("Connexion Telnet").Controls.OfType<TextBox>().ToArray();
        boxes[0].Text = server;
        boxes[1].Text = port;
        Click("CONNECTER")();
    };

    private static void PumpUntil(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < 5000) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(done());
    }
}

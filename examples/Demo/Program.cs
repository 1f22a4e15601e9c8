using System;
using System.Windows.Forms;
using UsbLoaderTelenet;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        if (args.Length > 0) TelnetLauncher.DefaultHost = args[0];
        if (args.Length > 1) TelnetLauncher.DefaultPort = int.Parse(args[1]);
        var form = new Form { ClientSize = new System.Drawing.Size(600, 400) };
        form.Shown += (s, e) => TelnetLauncher.Open(form, askServer: true, autoConnect: true);
        Application.Run(form);
    }
}

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using ArcUpdater;
using Ionic.Zip;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The peers that ./run.sh test starts (vsftpd and http.server over one server folder) and the install
// folder around the runner's Bin.
static class Harness
{
    public static readonly string Bin = Application.StartupPath;
    public static readonly string Install = Path.GetDirectoryName(Bin);
    public static readonly string Server = Environment.GetEnvironmentVariable("ARC_SERVER");
    public static readonly int FtpPort = Int32.Parse(Environment.GetEnvironmentVariable("ARC_FTP_PORT"));
    public static readonly string User = Environment.GetEnvironmentVariable("ARC_FTP_USER");
    public static readonly string Pass = Environment.GetEnvironmentVariable("ARC_FTP_PASS");
    public static readonly string DownloadPage = "http://127.0.0.1:" + Environment.GetEnvironmentVariable("ARC_HTTP_PORT") + "/";
    static readonly string LogFile = Path.Combine(Bin, "SelectiveUpdate.log");

    public static string S(string name) => new ComponentResourceManager(typeof(FTPFactory)).GetString(name);
    public static string D(string name) => new ComponentResourceManager(typeof(frmDialog)).GetString(name);
    public static string Log => File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";

    // An empty server folder and log, and the exit code an error path may have left.
    public static void Reset()
    {
        Environment.ExitCode = 0;
        foreach (string d in Directory.GetDirectories(Server)) Directory.Delete(d, true);
        foreach (string f in Directory.GetFiles(Server)) File.Delete(f);
        File.Delete(LogFile);
    }

    public static string Local(string name) => Path.Combine(Install, name.Replace('\\', '/'));

    public static void Write(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, text);
    }

    public static string Md5(byte[] data) => BitConverter.ToString(MD5.Create().ComputeHash(data)).Replace("-", "").ToLower();

    // A list file on the FTP server with the MD5 of each file, and each file's zip for the HTTP server.
    public static void Publish(string list, params string[] nameAndText)
    {
        StringBuilder lines = new StringBuilder();
        for (int i = 0; i < nameAndText.Length; i += 2)
        {
            byte[] data = Encoding.ASCII.GetBytes(nameAndText[i + 1]);
            lines.Append(nameAndText[i] + "|" + Md5(data) + "\r\n");
            using (ZipFile zip = new ZipFile())
            {
                zip.AddEntry(nameAndText[i].Replace('\\', '/'), data);
                zip.Save(Path.Combine(Server, nameAndText[i].Replace(@"\", "--") + ".zip"));
            }
        }
        File.WriteAllText(Path.Combine(Server, list), lines.ToString());
    }

    public static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // The form as Program.Main builds it.
    public static FTPFactory NewForm(int port = 0, string pass = null)
    {
        FTPFactory form = new FTPFactory("en-GB");
        form.Culture = "en-GB";
        form.FtpIP = "127.0.0.1";
        form.FtpPort = port == 0 ? FtpPort : port;
        form.FtpUser = User;
        form.FtpPass = pass ?? Pass;
        form.DownloadPage = DownloadPage;
        form.AfterSelfUpdate = false;
        form.InitialiseFtpForm();
        return form;
    }

    // Shows the form: under Mono its Shown handler (login, self-update check, update) runs inside Show.
    // It is hidden, not closed, since closing ends the process.
    public static FTPFactory RunForm(int port = 0, string pass = null)
    {
        FTPFactory form = NewForm(port, pass);
        form.Show();
        form.Hide();
        Application.DoEvents();
        return form;
    }

    public static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    // Answers the next message box with the given button; the returned array gets its text.
    public static string[] Answer(DialogResult result)
    {
        string[] text = new string[1];
        Timer timer = new Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            foreach (Form f in Application.OpenForms)
            {
                if (f.GetType().Name != "MessageBoxForm") continue;
                timer.Stop();
                text[0] = Field<string>(f, "msgbox_text");
                f.DialogResult = result;
                return;
            }
        };
        timer.Start();
        return text;
    }

    public static Process StartUpdater(string extra = "", string pass = null) =>
        Process.Start(new ProcessStartInfo(Path.Combine(Bin, "Update.exe"),
            String.Format("127.0.0.1 {0} {1} {2} {3} en-GB {4}", FtpPort, User, pass ?? Pass, DownloadPage, extra)) { UseShellExecute = false });

    public static void WaitForLog(string text)
    {
        for (int i = 0; i < 300 && !Log.Contains(text); i++) System.Threading.Thread.Sleep(100);
        Assert.Contains(text, Log);
    }
}

/*
 * Reads six positional arguments onto an FTPFactory form, flags a run that follows a self-update,
 * initialises the form and then runs it as the main window.
 */
using System;
using System.Windows.Forms;

namespace ArcUpdater
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.Error.WriteLine("Usage: Update.exe HOST PORT USER PASSWORD DOWNLOADPAGE CULTURE [-AFTERSELFUPDATE]");
                return 1;
            }
            FTPFactory frm = new FTPFactory(args[5]);
            frm.Culture = args[5];
            frm.FtpIP = args[0];
            // A non-numeric PORT makes Int32.Parse throw, so no usage message is printed for it.
            frm.FtpPort = Int32.Parse(args[1]);
            frm.FtpUser = args[2];
            frm.FtpPass = args[3];
            frm.DownloadPage = args[4];
            frm.AfterSelfUpdate = args.Length > 6 && args[6] == "-AFTERSELFUPDATE";
            frm.InitialiseFtpForm();
            Application.Run(frm);
            return 0;
        }
    }
}

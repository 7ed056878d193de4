/*
 * Runs the updater form in process, or Update.exe as a child process, against the FTP and HTTP
 * peers from Harness. The tests cover the form's working folder and layout, the login messages and
 * failure exit code, and the fetching and unzipping of only those files whose MD5 differs from the
 * server list. Missing or broken zips must not be shown as done, and the tests also check when
 * Selfupdate.exe gets control, the finish dialog, exit codes and the close prompt. End-to-end runs
 * click real windows with xdotool at fixed coordinates, so they depend on window titles and
 * layout.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ArcUpdater;
using Xunit;
using static Harness;

public class UpdaterTests
{
    [Fact]
    public void MainsFormOpensInTheInstallFolder()
    {
        Reset();
        FTPFactory form = NewForm();
        // Building the form without showing it already moves the current directory to the install
        // folder, which is the parent of Bin.
        Assert.Contains("Working Directory set to " + Install, Log);
        Assert.Equal(Install, Directory.GetCurrentDirectory());
        Assert.NotNull(Field<Panel>(form, "pnlDialogs").BackgroundImage);
        Assert.False(Field<CheckedListBox>(form, "clbDownloadItems").Visible);
        foreach (string name in new[] { "lbDialog", "label2", "pbDownload", "pbTotal", "btnNext" })
        {
            Control c = Field<Control>(form, name);
            // Each listed control must have a size and fit within its parent's client width.
            Assert.True(c.Width > 0 && c.Height > 0 && c.Right <= c.Parent.ClientSize.Width, name);
        }

        // A log that cannot be opened is given up on, not retried until the stack overflows.
        string log = Path.Combine(Bin, "SelectiveUpdate.log");
        File.Delete(log);
        // A folder under the log's name makes every open of the log fail; finally removes it so
        // later tests can log again.
        Directory.CreateDirectory(log);
        try { NewForm(); }
        finally { Directory.Delete(log); }
    }

    [Fact]
    public void LoginIsShownAndNoServerListMeansNoUpdate()
    {
        Reset();
        FTPFactory form = RunForm();
        // The list holds exactly two lines, s37 and then s36 with ' . . .' appended.
        Assert.Equal(new object[] { S("s37"), S("s36") + " . . ." }, Field<ListBox>(form, "lbDialog").Items.Cast<object>());
        Assert.Equal(S("s33"), Field<Label>(form, "label2").Text);
        Assert.Equal(S("s12"), Field<Button>(form, "btnNext").Text);
    }

    [Theory]
    [InlineData(false, null, "s28", "s03")]
    [InlineData(true, "wrong", "s30", null)]
    public void LoginFailuresAreShown(bool server, string pass, string line, string label)
    {
        Reset();
        // FreePort yields a port with no listener, so the connection is refused; a wrong password
        // reaches the server but fails login, and both cases set exit code -1 and fetch nothing.
        FTPFactory form = RunForm(server ? 0 : FreePort(), pass);
        Assert.Contains(S(line), Field<ListBox>(form, "lbDialog").Items.Cast<object>());
        if (label != null) Assert.Equal(S(label), Field<Label>(form, "label2").Text);
        Assert.Equal(-1, System.Environment.ExitCode);
        Assert.DoesNotContain("RETR", Log);
    }

    [Fact]
    public void UpdateFetchesAndUnzipsOnlyWhatDiffers()
    {
        Reset();
        Write(Local(@"Data\same.txt"), "same");
        Write(Local(@"Data\changed.txt"), "old");
        File.Delete(Local(@"Data\absent.txt"));
        // An old fixed write time on same.txt shows later that this file was never rewritten.
        File.SetLastWriteTimeUtc(Local(@"Data\same.txt"), new System.DateTime(2020, 1, 1));
        Publish("ServerFileList.cfg", @"Data\same.txt", "same", @"Data\changed.txt", "new", @"Data\absent.txt", "absent",
            @"Bin\Update.exe", "x", @"Bin\SelectiveUpdate.log", "x", @"Bin\Ionic.Zip.dll", "x", @"Bin\ftplib.dll", "x",
            @"Bin\en-GB\Update.resources.dll", "x");

        FTPFactory form = RunForm();

        // Only the changed and absent Data files are listed, in server-list order; the Bin entries
        // published with differing content are not fetched.
        Assert.Equal(new[] { @"Data\changed.txt", @"Data\absent.txt" }, File.ReadAllLines(Path.Combine(Bin, "MissingFiles")));
        Assert.Equal("new", File.ReadAllText(Local(@"Data\changed.txt")));
        Assert.Equal("absent", File.ReadAllText(Local(@"Data\absent.txt")));
        Assert.Equal(new System.DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(Local(@"Data\same.txt")));
        // Zips are removed from Bin\Zipped once they are unpacked.
        Assert.Empty(Directory.GetFiles(Path.Combine(Bin, "Zipped")));
        Assert.Equal(2, Field<CheckedListBox>(form, "clbDownloadItems").CheckedItems.Count);
        Assert.Equal(S("s27"), Field<Label>(form, "label2").Text);
        Assert.Equal(S("s12"), Field<Button>(form, "btnNext").Text);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void MissingOrBrokenZipIsLoggedAndNotShownAsDone(bool broken)
    {
        Reset();
        File.Delete(Local(@"Data\gone.txt"));
        Publish("ServerFileList.cfg", @"Data\gone.txt", "gone");
        File.Delete(Path.Combine(Server, "Data--gone.txt.zip"));
        // In the broken case, a non-zip under the same name lets the download succeed while
        // unpacking fails.
        if (broken) File.WriteAllText(Path.Combine(Server, "Data--gone.txt.zip"), "not a zip");
        FTPFactory form = RunForm();
        // Any zip left in Bin\Zipped is deleted so that it cannot affect later tests.
        File.Delete(Path.Combine(Bin, "Zipped", "Data--gone.txt.zip"));
        Assert.Equal(broken, Log.Contains("Downloaded " + DownloadPage + "Data--gone.txt.zip"));
        Assert.Equal(!broken, Log.Contains("Error downloading " + DownloadPage + "Data--gone.txt.zip"));
        Assert.False(File.Exists(Local(@"Data\gone.txt")));
        // Either failure leaves s03 on the label rather than the s27 shown after a good update.
        Assert.Equal(S("s03"), Field<Label>(form, "label2").Text);
    }

    [Theory]
    [InlineData(false, "", true)]
    [InlineData(true, "", false)]
    [InlineData(false, "-AFTERSELFUPDATE", false)]
    public void SelfUpdateHandsOverOnlyForOtherMd5s(bool sameExe, string flag, bool handOver)
    {
        Reset();
        string args = Path.Combine(Bin, "Selfupdate.args");
        File.Delete(args);
        Write(Path.Combine(Bin, "en-GB", "Update.resources.dll"), "resources");
        // An MD5 of '0' cannot match the running Update.exe, which triggers the hand-over; the
        // resources entry always matches.
        string exeMd5 = sameExe ? Md5(File.ReadAllBytes(Path.Combine(Bin, "Update.exe"))) : "0";
        File.WriteAllText(Path.Combine(Server, "update.exe.cfg"),
            @"Bin\Update.exe|" + exeMd5 + "\r\n" + @"Bin\en-GB\Update.resources.dll|" + Md5(File.ReadAllBytes(Path.Combine(Bin, "en-GB", "Update.resources.dll"))) + "\r\n");

        using (var updater = StartUpdater(flag))
        {
            if (handOver)
            {
                // The updater exits 0 after starting Selfupdate.exe, which records its arguments;
                // the loop waits up to about ten seconds for that file to fill.
                Assert.True(updater.WaitForExit(60000));
                Assert.Equal(0, updater.ExitCode);
                for (int i = 0; i < 100 && !(File.Exists(args) && File.ReadAllText(args).Length > 0); i++) System.Threading.Thread.Sleep(100);
                // The port is not passed on: host, user, password, '.' and -UPDATE.EXE.
                Assert.Equal("127.0.0.1 " + User + " " + Pass + " . -UPDATE.EXE", File.ReadAllText(args).Trim());
            }
            else
            {
                // The test waits for a log line containing 'not on ftp server', kills the updater
                // and then checks that Selfupdate.exe never ran.
                WaitForLog("not on ftp server");
                updater.Kill();
                Assert.False(File.Exists(args));
            }
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void FinishOpensTheDialogAfterAGoodUpdateThenExitsWithItsCode(bool good)
    {
        Reset();
        Application.DoEvents(); // dialogs that earlier tests closed leave the screen, so the clicks find the updater's
        File.Delete(Local(@"Data\fin.txt"));
        Publish("ServerFileList.cfg", @"Data\fin.txt", "fin");
        using (var updater = StartUpdater("", good ? Pass : "wrong"))
        {
            WaitForLog(good ? "UnZipped File" : S("s30"));
            // In a good run the Update window is clicked until the log shows that the dialog set
            // its culture, which proves the dialog opened.
            for (int i = 0; i < 60 && good && !Log.Contains("Culture set to"); i++) Click("Update", 464, 376);
            // The test then clicks until the process exits, at most 60 tries of about half a
            // second each plus xdotool's own time.
            for (int i = 0; i < 60 && !updater.HasExited; i++)
                if (good) Click("Update finished", 389, 335); else Click("Update", 464, 376);
            bool exited = updater.HasExited;
            if (!exited) updater.Kill();
            Assert.True(exited);
            // Exit code 0 comes only after a good update; a failed login exits otherwise and never
            // opens the dialog.
            Assert.Equal(good, updater.ExitCode == 0);
            Assert.Equal(good, Log.Contains("Culture set to"));
            Assert.Contains("Exit Clicked", Log);
        }
    }

    static void Click(string window, int x, int y)
    {
        // xdotool finds a visible window whose title matches exactly and clicks at x,y relative to
        // it; the pause gives the click time to be handled.
        System.Diagnostics.Process.Start("xdotool", "search --onlyvisible --name \"^" + window + "$\" mousemove --window %1 " + x + " " + y + " click 1").WaitForExit();
        System.Threading.Thread.Sleep(500);
    }

    [Fact]
    public void ClosingBeforeTheEndAsksAndNoKeepsTheWindow()
    {
        Reset();
        FTPFactory form = NewForm();
        // Handle is read so that the window exists before Close is called.
        System.IntPtr handle = form.Handle;
        string[] asked = Answer(DialogResult.No);
        form.Close();
        // The prompt is s34, three newlines and then s38; answering No leaves the form undisposed.
        Assert.Equal(S("s34") + "\n\n\n" + S("s38"), asked[0]);
        Assert.False(form.IsDisposed);
    }
}

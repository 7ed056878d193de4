/*
 * Checks FTPFactory's FTP client calls against the live server folder from Harness. File and
 * folder commands must show up as changes in that folder, and resumed transfers must send only the
 * bytes past the length the other side already holds.
 */
using System.IO;
using System.Linq;
using ArcUpdater;
using Xunit;
using static Harness;

public class FtpClientTests
{
    static FTPFactory Connect()
    {
        // Each test starts from an empty server folder and log; host, port, user and password are
        // given through the client's setters.
        Reset();
        FTPFactory ftp = NewForm();
        ftp.setRemoteHost("127.0.0.1");
        ftp.setRemotePort(FtpPort);
        ftp.setRemoteUser(User);
        ftp.setRemotePass(Pass);
        return ftp;
    }

    [Fact]
    public void CallsChangeTheServerFolder()
    {
        FTPFactory ftp = Connect();
        Write(Local("up.txt"), "uploaded");
        ftp.upload("up.txt");
        // Listed names are trimmed before comparing, so whitespace around an entry does not
        // matter.
        Assert.Contains("up.txt", ftp.getFileList("*").Select(n => n.Trim()));
        Assert.Equal(8, ftp.getFileSize("up.txt"));
        ftp.renameRemoteFile("up.txt", "moved.txt");
        Assert.Equal("uploaded", File.ReadAllText(Path.Combine(Server, "moved.txt")));
        ftp.deleteRemoteFile("moved.txt");
        Assert.Empty(Directory.GetFiles(Server));
        ftp.mkdir("sub");
        ftp.chdir("sub");
        ftp.upload("up.txt");
        Assert.True(File.Exists(Path.Combine(Server, "sub", "up.txt")));
        ftp.deleteRemoteFile("up.txt");
        ftp.chdir("..");
        ftp.rmdir("sub");
        Assert.Empty(Directory.GetFileSystemEntries(Server));
        ftp.close();
        // Nothing along the way may have logged an FTP error code, and close logs the disconnect.
        Assert.DoesNotContain("FTP Error code", Log);
        Assert.Contains("Disconnected ftp", Log);
    }

    [Fact]
    public void ResumedTransfersSendOnlyTheRest()
    {
        FTPFactory ftp = Connect();
        File.WriteAllText(Path.Combine(Server, "down.txt"), "0123456789abcdefghij");
        Write(Local("down.txt"), "XXXXXXXXXX");
        // Worked case: the local file holds 10 bytes, so only 'abcdefghij' from offset 10 is
        // appended after 'XXXXXXXXXX'.
        ftp.download("down.txt", true);
        Assert.Equal("XXXXXXXXXXabcdefghij", File.ReadAllText(Local("down.txt")));

        Write(Local("part.txt"), "XXXXX");
        ftp.upload("part.txt");
        Write(Local("part.txt"), "0123456789");
        // The server copy holds 5 bytes, so only '56789' from offset 5 of the new local file is
        // sent, giving 'XXXXX56789'.
        ftp.upload("part.txt", true);
        Assert.Equal("XXXXX56789", File.ReadAllText(Path.Combine(Server, "part.txt")));

        // More bytes than the fresh form's progress bar holds.
        File.WriteAllText(Path.Combine(Server, "big.txt"), new string('b', 600));
        ftp.download("big.txt");
        Assert.Equal(600, new FileInfo(Local("big.txt")).Length);
    }
}

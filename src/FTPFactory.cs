/*
 * Runs an update wizard window that logs in to an FTP server over a hand-built control socket,
 * checks whether the updater itself needs replacing, then fetches a server file list, compares its
 * MD5 values with local files, and downloads the differing files as zip archives over HTTP before
 * extracting them. Control-channel work flows through sendCommand, readReply and readLine, which
 * hand results back through the shared fields retValue, reply, mes, bytes and buffer, so only one
 * FTP exchange may run at a time. Failures are mostly recorded rather than thrown: they clear
 * bDownloaded, set Environment.ExitCode to -1 and adjust the Next button, and the later stages
 * check ExitCode before starting. Callers must set Culture and the Ftp* properties and call
 * InitialiseFtpForm before the form is shown, because Load copies those values into the connection
 * fields and Shown drives login, SelfUpdate and DownloadAndExecute in that order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.Data;
using System.Security.Cryptography;
using Ionic.Zip;
using System.Globalization;
using System.Net.NetworkInformation;

namespace ArcUpdater
{
    /// <summary>
    /// The form is both the window and the FTP client. All socket work except the two HTTP download
    /// threads runs on the UI thread, which stays responsive only through the frequent
    /// Application.DoEvents calls.
    /// </summary>
    public class FTPFactory : System.Windows.Forms.Form
    {
        /// <summary>
        /// Set by a download worker when it hits an error outside a single file's download.
        /// UpdateListBox then aborts both workers, and DownloadAndExecute turns the flag into an
        /// exception after the threads finish.
        /// </summary>
        private bool bAbortThreads = false;
        /// <summary>
        /// Recursion guard for WriteLog. While one failure is being logged the counter is 1, so a
        /// second failure inside that attempt is dropped instead of recursing without end.
        /// </summary>
        private int iLogAttempts = 0;

        /// <summary>
        /// Signature used with Control.Invoke so the worker threads can pass a finished item name
        /// to UpdateListBox on the UI thread.
        /// </summary>
        public delegate void UpdateListBoxCallback(string text);
        System.Threading.ThreadStart DownloadThread1;
        System.Threading.ThreadStart DownloadThread2;

        System.Threading.Thread Thread1;
        System.Threading.Thread Thread2;

        /// <summary>
        /// Size of the shared buffer. readLine and getFileList treat any receive shorter than this
        /// as the end of the current message.
        /// </summary>
        static int BLOCK_SIZE = 512;
        /// <summary>
        /// While false, closing the window asks for confirmation. It turns true once the flow
        /// finishes or a fatal error is handled.
        /// </summary>
        private bool bAllowClose = false;
        /// <summary>
        /// Gates the progress text in download, upload and chdir. SelfUpdate and DownloadAndExecute
        /// set it after sizing the progress bar.
        /// </summary>
        private bool bFormShown = false;

        /// <summary>
        /// Each file holds alternate lines of the missing-files list and feeds one download thread.
        /// Both live in the startup folder, unlike the lists under Bin, which resolve from the
        /// working directory.
        /// </summary>
        String sSplitFile1 = Path.Combine(Application.StartupPath, "One.cfg");
        String sSplitFile2 = Path.Combine(Application.StartupPath, "Two.cfg");

        String sExeUpdate = "";
        Boolean bMainExeUpdate = false;

        /// <summary>
        /// Prefixed to each archive name without inserting a separator, so it must already end with
        /// whatever separator the URL needs.
        /// </summary>
        string sDownloadPage = "";
        public string DownloadPage
        {
            get { return (sDownloadPage); }
            set { sDownloadPage = value; }
        }

        /// <summary>
        /// Defaults only. FTPFactory_Load overwrites host, port, user and password from the Ftp*
        /// properties.
        /// </summary>
        string remoteHost;
        string remotePath;
        string remoteUser;
        string remotePass;
        /// <summary>
        /// Accumulates raw control or listing text. readReply clears it before each reply because
        /// readLine appends to whatever it holds.
        /// </summary>
        string mes;
        int remotePort;
        /// <summary>
        /// Byte count of the latest socket receive or file read, shared by every transfer loop.
        /// </summary>
        int bytes;
        Socket clientSocket;
        /// <summary>
        /// Numeric code of the latest FTP reply, or 0 when the reply could not be parsed. Every
        /// caller checks it right after sendCommand or readReply.
        /// </summary>
        int retValue;
        
        bool debug;
        bool logined;
        /// <summary>
        /// Full text of the latest reply line. getFileSize reads the number after the code, and
        /// createDataSocket reads the address inside the parentheses.
        /// </summary>
        string reply;
        /// <summary>
        /// Data socket held across DownloadAndExecute. The download methods use locals of the same
        /// name instead.
        /// </summary>
        Socket cSocket;        
        Panel pnlDialogs;
        ProgressBar pbDownload;
        ListBox lbDialog;
        Button btnNext;
        Label label2;

        ComponentResourceManager mgr;
        CultureInfo ci;

        string sFtpIP;
        Int32 iPort;
        string sUser;
        string sPass;
        string sRemoteFile;
        string sRemoteFolder;
        string sLang;
        int iBuild;
        /// <summary>
        /// One buffer serves control replies, listings, downloads and uploads, which is why FTP
        /// operations must not overlap.
        /// </summary>
        byte[] buffer = new byte[BLOCK_SIZE];
        long lRemoteFileSize;
        int iRun;
        /// <summary>
        /// Starts as the remote name. DownloadAndExecute reassigns it to the local Bin path after
        /// fetching it, and GetMissingFiles then reads that local copy.
        /// </summary>
        string sServerFileList = "ServerFileList.cfg";
        /// <summary>
        /// Likewise reassigned by SelfUpdate to the full path of the downloaded copy in the startup
        /// folder.
        /// </summary>
        string sSelfUpdateList = "update.exe.cfg";
        int iRemoteBuild;
        /// <summary>
        /// Overall success flag. Only a completed download sets it true, and any failing step
        /// afterwards clears it, so its final value decides the closing label and whether frmDialog
        /// is offered.
        /// </summary>
        Boolean bDownloaded;
        String sCulture;
        String sFileList;
        ProgressBar pbTotal;
        CheckedListBox clbDownloadItems;
        Boolean bListDownload;
        /// <summary>
        /// Control commands, replies and name listings are all converted with ASCII.
        /// </summary>
        System.Text.Encoding ASCII = System.Text.Encoding.ASCII;
        /// <summary>
        /// Relative to the working directory set in the constructor. Holds one server path per line
        /// for files that are absent or whose hash differs.
        /// </summary>
        String sMissingFiles = Path.Combine("Bin", "MissingFiles");
        /// <summary>
        /// Destination folder for downloaded archives, emptied again as each archive is extracted
        /// and deleted.
        /// </summary>
        String sZipFolder = Path.Combine("Bin", "Zipped");
        /// <summary>
        /// Code-to-message table filled by LoadFtpCodes and read by GetFtpCode to make log lines
        /// readable.
        /// </summary>
        System.Data.DataTable dtFtpCodes;
        /// <summary>
        /// When true, SelfUpdate does nothing, so a run started after a self-update goes straight
        /// to the file download.
        /// </summary>
        Boolean bAfterSelfUpdate = false;

        /// <summary>
        /// Set when DownloadAndExecute ends with bDownloaded true. The Next button then shows
        /// frmDialog before exiting.
        /// </summary>
        private Boolean bLaunchDialog = false;

        /// <summary>
        /// Stores the culture and connection defaults, moves the working directory and builds the
        /// reply-code table. It does not create mgr or ci, which come from the Culture setter.
        /// </summary>
        public FTPFactory(String sFormCulture)
        {
            try
            {
                sCulture = sFormCulture;
                
                remoteHost = "localhost";
                remotePath = ".";
                remoteUser = "anonymous";
                remotePass = "";
                remotePort = 21;


                debug = false;         // we don't want debug information
                logined = false;       // we are not logged in

                // All relative paths, such as Bin\ServerFileList.cfg and the entries of the server
                // list, resolve from the parent of the executable's folder. For an executable in
                // App\Bin the working directory becomes App.
                Directory.SetCurrentDirectory(Path.Combine(Application.StartupPath, ".."));

                dtFtpCodes = new DataTable();

                // Fills the table that every later reply log line is looked up in.
                LoadFtpCodes();
                WriteLog("Working Directory set to " + Directory.GetCurrentDirectory());              
            }
            catch (Exception exc)
            {
                // The error is shown and logged but the object is still returned, so a failed
                // directory change leaves relative paths resolving from the previous working
                // directory.
                MessageBox.Show(exc.Message);
                WriteLog(exc.Message);
                WriteLog("******************************  Exception  *******************************");
            }

        }

        /// <summary>
        /// Looks the code up with a DataTable filter and returns "code - message" from columns 0
        /// and 1, or the input unchanged when no row matches. For "226" the result starts "226 -
        /// Closing data connection", while "0" from a failed parse comes back as "0".
        /// </summary>
        private String GetFtpCode(String sCode)
        {
            String sRet = sCode;
            DataRow[] drCodes = dtFtpCodes.Select("code = '" + sCode + "'");

            try
            {
                if (drCodes.Length > 0)
                {
                    sRet = drCodes[0][0].ToString().Trim() + " - " + drCodes[0][1].ToString().Trim();
                }
            }
            catch
            {
                sRet = sCode;
            }

            return (sRet);
        }

        /// <summary>
        /// Clears columns as well as rows, so a repeat call rebuilds the same two-column layout
        /// that GetFtpCode reads by index.
        /// </summary>
        private void LoadFtpCodes()
        {
            this.dtFtpCodes.Clear();
            this.dtFtpCodes.Columns.Clear();

            this.dtFtpCodes.Columns.Add("Code");
            this.dtFtpCodes.Columns.Add("Message");

            dtFtpCodes.Rows.Add(new object[] { "110", "Restart marker reply." });
            dtFtpCodes.Rows.Add(new object[] { "120", "Service ready in (n) minutes." });

            dtFtpCodes.Rows.Add(new object[] { "125", "Data connection already open, transfer starting." });
            dtFtpCodes.Rows.Add(new object[] { "150", "File status okay, about to open data connection." });

            dtFtpCodes.Rows.Add(new object[] { "200", "Command okay." });
            dtFtpCodes.Rows.Add(new object[] { "202", "Command not implemented" });
            dtFtpCodes.Rows.Add(new object[] { "211", "System status, or system help reply." });

            dtFtpCodes.Rows.Add(new object[] { "212", "Directory status." });
            dtFtpCodes.Rows.Add(new object[] { "213", "File status." });
            dtFtpCodes.Rows.Add(new object[] { "214", "Help message." });

            dtFtpCodes.Rows.Add(new object[] { "215", "NAME system type. (NAME is an official system name from the list in the Assigned Numbers document.)" });
            dtFtpCodes.Rows.Add(new object[] { "220", "Service ready for new user." });

            dtFtpCodes.Rows.Add(new object[] { "221", "Service closing control connection. (Logged out if appropriate.)" });
            dtFtpCodes.Rows.Add(new object[] { "225", "Data connection open, no transfer in progress." });
            
            dtFtpCodes.Rows.Add(new object[] { "226", "Closing data connection. Requested file action successful (file transfer, abort, etc.)." });
            dtFtpCodes.Rows.Add(new object[] { "227", "Entering Passive Mode" });

            dtFtpCodes.Rows.Add(new object[] { "230", "User logged in, proceed." });
            dtFtpCodes.Rows.Add(new object[] { "250", "Requested file action okay, completed." });

            dtFtpCodes.Rows.Add(new object[] { "257", "PATHNAME created." });

            dtFtpCodes.Rows.Add(new object[] { "331", "User name okay, need password." });

            dtFtpCodes.Rows.Add(new object[] { "332", "Need account for login." });
            dtFtpCodes.Rows.Add(new object[] { "350", "Requested file action pending further information." });

            dtFtpCodes.Rows.Add(new object[] { "421", "Service not available, closing control connection. (May be a reply to any command if the service knows it must shut down.)`" });
            dtFtpCodes.Rows.Add(new object[] { "425", "Can't open data connection." });
            dtFtpCodes.Rows.Add(new object[] { "426", "Connection closed, transfer aborted." });
            dtFtpCodes.Rows.Add(new object[] { "450", "Requested file action not taken. File unavailable (e.g., file busy)." });
            dtFtpCodes.Rows.Add(new object[] { "451", "Requested action aborted, local error in processing." });
            dtFtpCodes.Rows.Add(new object[] { "452", "Requested action not taken. Insufficient storage space in system." });
            
            dtFtpCodes.Rows.Add(new object[] { "500", "Syntax error, command unrecognized. This may include errors such as command line too long." });
            dtFtpCodes.Rows.Add(new object[] { "501", "Syntax error in parameters or arguments." });

            dtFtpCodes.Rows.Add(new object[] { "502", "Command not implemented." });
            dtFtpCodes.Rows.Add(new object[] { "503", "Bad sequence of commands." });
            dtFtpCodes.Rows.Add(new object[] { "504", "Command not implemented for that parameter." });
            dtFtpCodes.Rows.Add(new object[] { "530", "User not logged in." });
            dtFtpCodes.Rows.Add(new object[] { "532", "Need account for storing files." });
			dtFtpCodes.Rows.Add(new object[] { "550", "Requested action not taken. File unavailable (e.g., file not found, no access)." });
            dtFtpCodes.Rows.Add(new object[] { "552", "Requested file action aborted, storage allocation exceeded" });
            dtFtpCodes.Rows.Add(new object[] { "553", "Requested action not taken. Illegal file name." });
          
        }

        /// <summary>
        /// Synchronized locks on the form instance for the whole call, so log lines from the UI
        /// thread and both download threads are written one at a time. The lock is re-entrant, so
        /// the recursive calls in the catch do not block.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] // one writer at a time
        void WriteLog(String sLogLine)
        {
            try
            {
                // The test is a plain substring match over the whole message, so besides SIZE
                // replies any other message containing those three digits is left out as well.
                if (!sLogLine.Contains("213")) //Suppress this log entry, accounts for 6000+ lines in log file
                {
                    String sPath = Path.Combine(Application.StartupPath, "SelectiveUpdate.log");
                    // The log file in the startup folder is opened in append mode and closed again
                    // for every line.
                    StreamWriter sw = new StreamWriter(sPath, true, System.Text.Encoding.Default);
                    // Each line starts with day\month\year|hours:minutes:seconds:milliseconds|,
                    // with two-digit padding and three digits for milliseconds, followed by the
                    // message.
                    String sLine = DateTime.Now.Day.ToString().PadLeft(2, '0') + "\\" + DateTime.Now.Month.ToString().PadLeft(2, '0') + "\\" + DateTime.Now.Year.ToString() +
                            "|" + DateTime.Now.TimeOfDay.Hours.ToString().PadLeft(2, '0') +
                            ":" + DateTime.Now.TimeOfDay.Minutes.ToString().PadLeft(2, '0') +
                            ":" + DateTime.Now.TimeOfDay.Seconds.ToString().PadLeft(2, '0') +
                            ":" + DateTime.Now.TimeOfDay.Milliseconds.ToString().PadLeft(3, '0') + "|";
                    sw.WriteLine(sLine + sLogLine);

                    sw.Dispose();
                }
            }
            catch (Exception exc)
            {
                // On the first failure the counter goes to 1 while two lines about it are logged.
                // If those fail too, the nested call sees 1 and gives up, and the decrement
                // restores 0 for later calls.
                if (iLogAttempts == 0)
                {
                    iLogAttempts++;
                    WriteLog(exc.Message + " - WriteLog");
                    WriteLog("******************************  Exception  *******************************");
                    iLogAttempts--;
                }
            }
            
        }

        /// <summary>
        /// Sets the current thread's cultures before InitializeComponent so ApplyResources loads
        /// the localized layout and text. A failure here ends the process with code -1.
        /// </summary>
        public void InitialiseFtpForm()
        {
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(sCulture);
                Thread.CurrentThread.CurrentCulture = new CultureInfo(sCulture);
                InitializeComponent();
            }
            catch (Exception exc)
            {
                WriteLog(exc.Message + " - WriteLog");
                WriteLog("******************************  Exception  *******************************");
                Environment.Exit(-1);
            }

        }

        public String FileList
        {
            set { sFileList = value; }
        }

        public String FtpIP
        {
            set { sFtpIP = value; }
        }

        /// <summary>
        /// Zero or negative ports fall back to 21.
        /// </summary>
        public Int32 FtpPort
        {
            set 
            { 
                iPort = value;
                if (iPort <= 0) iPort = 21;
            }
        }

        public String FtpUser
        {
            set { sUser = value; }
        }
        public String FtpPass
        {
            set { sPass = value; }
        }
        public string FtpFile
        {
            set { sRemoteFile = value; }
        }
        public string Lang
        {
            set { sLang = value; }
        }
        public Int32 FtpBuild
        {
            set { iBuild = value; }
        }
        /// <summary>
        /// Creates the resource manager and CultureInfo that every mgr.GetString call uses, and
        /// sets the thread cultures. login, download and the Shown handler dereference mgr, so this
        /// must be set before the form is shown.
        /// </summary>
        public String Culture
        {
            set
            {
                sCulture = value;
                mgr = new ComponentResourceManager(typeof(FTPFactory));
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(sCulture);
                Thread.CurrentThread.CurrentCulture = new CultureInfo(sCulture);
                ci = new CultureInfo(sCulture);
            }
        }

        public bool AfterSelfUpdate
        {
            set { bAfterSelfUpdate = value;}
        }

        public void ExeUpdate(string ExeUpdate)
        {
            this.sExeUpdate = ExeUpdate;
        }

        public void MainExeDownload(bool bMain)
        {
            this.bMainExeUpdate = bMain;
        }

        /// <summary>
        /// These accessors are how FTPFactory_Load copies the Ftp* property values into the
        /// connection fields.
        /// </summary>
        public void setRemoteHost(string remoteHost)
        {
            this.remoteHost = remoteHost;
        }

        public string getRemoteHost()
        {
            return remoteHost;
        }

        public void setRemotePort(int remotePort)
        {
            this.remotePort = remotePort;
        }

        public int getRemotePort()
        {
            return remotePort;
        }

        public void setRemotePath(string remotePath)
        {
            this.remotePath = remotePath;
        }

        public string getRemotePath()
        {
            return remotePath;
        }

        public void setRemoteUser(string remoteUser)
        {
            this.remoteUser = remoteUser;
        }

        public void setRemotePass(string remotePass)
        {
            this.remotePass = remotePass;
        }

       
        /// <summary>
        /// Logs in if needed, opens a passive data socket, sends NLST and reads the whole listing
        /// from the data socket before reading the closing reply on the control socket. On an
        /// exception it returns a one-element array whose element is null.
        /// </summary>
        public string[] getFileList(string mask)
        {
            Socket cSocket;
            int bytes;
            string[] mess;

            try
            {
                if (!logined)
                {
                    login();
                }

                cSocket = createDataSocket();
                sendCommand("NLST " + mask);
                // 150 and 125 mean the transfer is starting, and 226 that it already finished. Any
                // other code is logged and flagged, but reading still proceeds.
                if (!(retValue == 150 || retValue == 125 || retValue == 226))
                {
                    bDownloaded = false;
                    WriteLog("Connection error - " + GetFtpCode(retValue.ToString()));
                    WriteLog("******************************  Exception  *******************************");
                    Environment.ExitCode = -1;
                }

                mes = "";
                // Stops at the first receive shorter than 512 bytes. When the data ends on an
                // exact multiple of 512, the next receive returns 0 as the server closes the
                // connection, which also ends the loop.
                while (true)
                {
                    bytes = cSocket.Receive(buffer, buffer.Length, 0);
                    mes += ASCII.GetString(buffer, 0, bytes);
                    if (bytes < buffer.Length)
                    {
                        break;
                    }
                }

                // Only '\n' is split on, so each name keeps its trailing '\r', and a listing
                // ending in a newline leaves an empty last element.
                mess = mes.Split('\n');

                cSocket.Close();
                // Skipped when the 226 was already the last complete line read together with the
                // 150 reply.
                if (retValue != 226) readReply(); // the 226 may have come in one read with the 150
                if (retValue != 226)
                {
                    WriteLog("Download Failed - Ftp Code " + GetFtpCode(retValue.ToString()));
                    bDownloaded = false;
                }

                return mess;
            }
            catch 
            {
                WriteLog("GetFileList Error");
                WriteLog("******************************  Exception  *******************************");
                Environment.ExitCode = -1;
                String[] mess1 = new string[1];
                return mess1;
            }           
        }


        /// <summary>
        /// Sends SIZE without the command log line and parses the text after the code. A reply "213
        /// 10240" gives Substring(4) = "10240" and returns 10240. Any other code returns 0, which
        /// callers treat as a missing file.
        /// </summary>
        public long getFileSize(string fileName)
        {
            if (!logined)
            {
                login();
            }
            
            sendCommand("SIZE " + fileName, true);
            
            long size = 0;

            if (retValue == 213)
            {
                size = Int64.Parse(reply.Substring(4));
            }
            else
            {
                WriteLog("GetFileSize Error");
                WriteLog("******************************  Exception  *******************************");
                bDownloaded = false;
                size = 0;
            }
            
            return size;
        }
   
        /// <summary>
        /// Opens a fresh control connection and walks the greeting, USER and PASS exchange, then
        /// changes to remotePath. Each failure path updates the window and returns without
        /// throwing, leaving logined false, so callers that test logined will try again on their
        /// next operation.
        /// </summary>
        public void login()
        {
            try
            {
                if (clientSocket != null) clientSocket.Close();
                clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint ep;
                // The presence of altresolve.cfg in the startup folder selects Dns.Resolve instead
                // of Dns.GetHostEntry. Either way the first address in the list is used.
                if (File.Exists(Path.Combine(Application.StartupPath, "altresolve.cfg")))
                {
                    ep = new IPEndPoint(Dns.Resolve(remoteHost).AddressList[0], remotePort);
                }
                else
                {
                    ep = new IPEndPoint(Dns.GetHostEntry(remoteHost).AddressList[0], remotePort);
                }
                try
                {
                    // This line is added once and then rewritten in place with one, two and three
                    // dots as the greeting, user and login steps succeed.
                    WriteText(mgr.GetString("s36", ci));
                    WriteLog("Server IP " + remoteHost);
                    clientSocket.Connect(ep);
                }
                catch (Exception excLog)
                {
                    // A failed connect hides the checklist, re-enables Next and returns.
                    // bDownloaded and the exit code record the failure for the later stages.
                    WriteLog(mgr.GetString("s28", ci));
                    WriteLog(excLog.Message);
                    WriteLog("******************************  Exception  *******************************");
                    Environment.ExitCode = -1;                   
                    WriteText(mgr.GetString("s28", ci));
                    clbDownloadItems.Visible = false;
                    btnNext.Enabled = true;
                    Application.DoEvents();
                    label2.Text = mgr.GetString("s03", ci);
                    bDownloaded = false;

                    btnNext.Text = mgr.GetString("s12", ci);
                    btnNext.Enabled = true;
                    
                    return;
                }

                // The 220 greeting must be consumed first; otherwise the reply read after USER
                // would be the greeting.
                readReply();
                if (retValue != 220)
                {
                    WriteLog("******************************  Exception  *******************************");
                    Environment.ExitCode = -1;
          
                    WriteText(mgr.GetString("s28", ci));
                    close();
                    bDownloaded = false;

                    btnNext.Text = mgr.GetString("s12", ci);
                    label2.Text = mgr.GetString("s03", ci);
                    btnNext.Enabled = true;
                    return;
                }

                lbDialog.Items[lbDialog.Items.Count - 1] = mgr.GetString("s36", ci) + " .";
                Application.DoEvents();

                sendCommand("USER " + remoteUser);
                // 331 asks for a password. 230 means the user is already logged in, so the PASS
                // step below is skipped.
                if (!(retValue == 331 || retValue == 230))
                {
                    cleanup();
                    WriteLog("******************************  Exception  *******************************");
                    Environment.ExitCode = -1;
                    WriteText(mgr.GetString("s29", ci));
                    bDownloaded = false;

                    btnNext.Text = mgr.GetString("s12", ci);
                    btnNext.Enabled = true;
                    return;
                }

                if (retValue != 230)
                {

                    lbDialog.Items[lbDialog.Items.Count - 1] = mgr.GetString("s36", ci) + " . .";
                    Application.DoEvents();

                    WriteLog("Sending Password");

                    sendCommand("PASS " + remotePass);


                    // 202 is accepted here alongside 230.
                    if (!(retValue == 230 || retValue == 202))
                    {
                        cleanup();
                        WriteLog(mgr.GetString("s30", ci));
                        WriteLog("******************************  Exception  *******************************");
                        Environment.ExitCode = -1;
                        WriteText(mgr.GetString("s30", ci));
                        bDownloaded = false;

                        btnNext.Text = mgr.GetString("s12", ci);
                        btnNext.Enabled = true;
                        return;
                    }
                }

                logined = true;
                lbDialog.Items[lbDialog.Items.Count - 1] = mgr.GetString("s36", ci) + " . . .";
                Application.DoEvents();

                // The default "." is passed on, but chdir returns at once for it.
                if (!String.IsNullOrEmpty(remotePath))
                {
                    WriteLog(mgr.GetString("s31",ci) + " " + remotePath);
                    chdir(remotePath);
                }
            }
            catch 
            {
                // Setting bAllowClose lets the user close the window without the confirmation
                // prompt.
                WriteLog("Login Error");
                bDownloaded = false;
                bAllowClose = true;
                btnNext.Enabled = true;
                WriteLog("******************************  Exception  *******************************");
            }
        }

        public void setBinaryMode(bool mode)
        {
            if (mode)
            {
                sendCommand("TYPE I");
            }
            else
            {
                sendCommand("TYPE A");
            }
            if (retValue != 200)
            {
                
                WriteLog(mgr.GetString("s12", ci));
                WriteLog("******************************  Exception  *******************************");
                Environment.ExitCode = -1;

                bDownloaded = false;

                btnNext.Text = mgr.GetString("s12", ci);
                btnNext.Enabled = true;
                return;

            }
            else
            {
                WriteLog("The requested action has been successfully completed.");
            }
        }

        /// <summary>
        /// No local name means the remote name is reused as the local path.
        /// </summary>
        public void download(String remFileName)
        {
            download(remFileName, "", false);
        }

        public void download(String remFileName, Boolean resume)
        {
            download(remFileName, "", resume);
        }

        /// <summary>
        /// Transfers one remote file in the order login, passive data socket, TYPE I, local file
        /// preparation, optional REST, RETR, receive loop and final reply. The caller must set
        /// pbDownload.Maximum to the expected size first, because the percentage and bar position
        /// are computed against it. iClbPos and bShowClb route progress to a checklist row instead
        /// of the last dialog line.
        /// </summary>
        public void download(String remFileName, String locFileName, Boolean resume, int iClbPos = -1, Boolean bShowClb = false)
        {
            FileStream outputStream = null;
            try
            {
                if (!logined)
                {
                    login();
                }

                // PASV must be answered and the data connection made before RETR, since the server
                // sends the file over that connection.
                Socket cSocket = createDataSocket();
                setBinaryMode(true);

                if (bFormShown && !bListDownload)
                {
                    WriteText(mgr.GetString("s13", ci) + " " + remFileName);
                    WriteLog(mgr.GetString("s13", ci) + " " + remFileName);
                }

                System.IO.Stream stream;
                
                if (locFileName.Equals(""))
                {
                    locFileName = remFileName;
                }

                // Creates every folder in the backslash-separated local path before the file
                // itself is created.
                MakeLocalDirectory(locFileName);

                // An empty file is created first so the FileMode.Open below can succeed.
                if (!File.Exists(locFileName))
                {

                    stream = File.Create(locFileName);
                    stream.Close();
                    WriteLog("Created local file " + locFileName);
                }

                outputStream = new FileStream(locFileName, FileMode.Open);

                Application.DoEvents();

                long offset = 0;

                // Resuming asks the server to start at the current local length. With a 4096-byte
                // partial file the command is "REST 4096", and only a 350 reply keeps the offset;
                // otherwise writing starts again at byte 0.
                if (resume)
                {
                    // if the file exists, set the resume position to its length

                    offset = outputStream.Length;

                    if (offset > 0)
                    {
                        // Send REST Command
                        sendCommand("REST " + offset);
                        if (retValue != 350)
                        {
                            // Remote server may not support resuming.
                            //Start transfer from the beginning

                            offset = 0;
                        }
                    }

                    if (offset > 0)
                    {
                        if (debug && bFormShown) WriteText(mgr.GetString("s14", ci) + " " + offset);

                        WriteLog(mgr.GetString("s14", ci) + " " + offset);

                        long npos = outputStream.Seek(offset, SeekOrigin.Begin);

                        System.Windows.Forms.Application.DoEvents();

                        if (bFormShown)
                        {
                            WriteText(mgr.GetString("s15",ci) + npos);
                            WriteLog(mgr.GetString("s15", ci) + " " + offset);
                        }
                    }
                }

                Application.DoEvents();

                sendCommand("RETR " + remFileName);

                Application.DoEvents();
                // 226 is accepted as well because readLine keeps only the last complete line it
                // received, so a 150 and a 226 arriving in one read leave retValue at 226.
                if (!(retValue == 150 || retValue == 125 || retValue == 226))
                {
                    WriteLog("Unable to download " + remFileName);
                    bDownloaded = false;
                    outputStream.Close();
                    cSocket.Close();
                    return;
                }

                if (!bListDownload)
                {
                    WriteLog(mgr.GetString("s16", ci));
                    WriteText(mgr.GetString("s16", ci));
                }
                // Index of the dialog line that is overwritten with the percentage on each
                // refresh.
                int iPos  = lbDialog.Items.Count - 1;
                Int32 iSpinMod = 0;
                String sSpinner = "|";

                // The bar's maximum holds the expected byte count, set by the caller from SIZE.
                double dFileMaxSize = this.pbDownload.Maximum;

                do
                {
                    // Ends when Receive returns 0 as the server closes the data connection.
                    // Math.Min keeps the bar value within its maximum.
                    bytes = cSocket.Receive(buffer, buffer.Length, 0);
                    this.pbDownload.Value = Math.Min(this.pbDownload.Value + bytes, this.pbDownload.Maximum);
                    outputStream.Write(buffer, 0, bytes);
                    
                    Application.DoEvents();

                    String sProgress = "";
                    // The display is refreshed every tenth receive, roughly every 5 KB when the
                    // buffer fills.
                    if (iSpinMod%10 == 0)
                    {
                        if (bFormShown)
                        {
                            
                            this.pbDownload.Value = Convert.ToInt32(outputStream.Position);
                        }

                        Double dValue = pbDownload.Value;

                        // Percentage of the expected size: 2560 bytes of 10240 gives 25.
                        int iPercDone = Convert.ToInt32(Math.Round(dValue/dFileMaxSize * 100, 0));

                        if (!bListDownload || (bShowClb && iClbPos > -1))
                        {
                            if (bShowClb && iClbPos > -1)
                            {
                                sProgress = " " + iPercDone.ToString() + mgr.GetString("s18", ci) + "  " + sSpinner;
                            }
                            else
                            {
                                sProgress = mgr.GetString("s17", ci) + " " + iPercDone.ToString() + mgr.GetString("s18", ci) + "  " + sSpinner;
                            }

                            // Cycles the spinner through |, /, --, \ and back to |, one step per
                            // refresh.
                            switch (sSpinner)
                            {
                                case "|": sSpinner = "/"; break;
                                case "/": sSpinner = "--"; break;
                                case "--": sSpinner = @"\"; break;
                                case @"\":
                                default: sSpinner = "|"; break;
                            }

                            label2.Text = mgr.GetString("s26", ci) + " " + sSpinner;

                            Application.DoEvents();
                            if (bShowClb && iClbPos > -1)
                            {
                                // Keeps the active row in view by placing it eight rows below the
                                // top. Row 12 gives TopIndex 4, and rows up to 8 need no scroll.
                                if (iClbPos > 8)
                                {
                                    clbDownloadItems.TopIndex = iClbPos - 8;
                                }
                            }
                            else
                            {

                                // Remove and insert replace the progress line in place rather than
                                // adding a new line per refresh.
                                lbDialog.Items.RemoveAt(iPos);
                                lbDialog.Items.Insert(iPos, sProgress);
                                lbDialog.SelectedIndex = iPos;
                            }
                        }
                    }

                    iSpinMod++;
                }
                while (bytes > 0);

                if (bShowClb && iClbPos > -1)
                {
                    // The finished row is relabelled with the file name minus its extension.
                    clbDownloadItems.Items[iClbPos] = deExtend(remFileName);
                }

                outputStream.Close();
                cSocket.Close();

                // Skipped when the closing 226 was already read with the 150.
                if (retValue != 226) readReply(); // the 226 may have come in one read with the 150
                // 226 or 250 marks success, and only this path sets bDownloaded true.
                if (!(retValue == 226 || retValue == 250))
                {
                    WriteLog("Download failed");
                    bDownloaded = false;
                }
                else
                {
                    WriteLog("Downloaded " + remFileName + " to temporary location " + locFileName);
                    bDownloaded = true;
                }
            }
            catch 
            {
                // The output file is closed, the dialog cleared and the failure recorded. The
                // method does not rethrow.
                if (outputStream != null) outputStream.Close();
                WriteLog("Download Exception");
                bDownloaded = false;
                clbDownloadItems.Visible = false;
                lbDialog.Items.Clear();
                WriteText(mgr.GetString("s28", ci));
                label2.Text = mgr.GetString("s03", ci);
                WriteLog("******************************  Exception  *******************************");
                Environment.ExitCode = -1;
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Takes the last path component and removes its extension text with Replace, so
        /// "Bin--a.dll.zip" becomes "Bin--a.dll". A name that cannot be parsed is returned
        /// unchanged.
        /// </summary>
        private String deExtend(String sFileName)
        {
            try
            {
                FileInfo fiFile = new FileInfo(sFileName);
                sFileName = fiFile.Name.Replace(fiFile.Extension, "");
            }
            catch
            {
            }


            return (sFileName);
        }

        /// <summary>
        /// Walks the backslash-separated parts of a relative path, building and creating each
        /// parent folder in turn and leaving out the last part, which is the file name.
        /// "Bin\sub\a.txt" creates "Bin" and then "Bin\sub". Only '\' is treated as a separator,
        /// and a path starting with '\' creates nothing because the first index is 0.
        /// </summary>
        private void MakeLocalDirectory(String sFile)
        {
            try
            {
                int iSlashPos = 0;
                bool bFinished = false;

                String sFileName = sFile;
                string sPath = "";

                while (!bFinished)
                {
                    iSlashPos = sFileName.IndexOf('\\');
                    if (iSlashPos > 0)
                    {

                        String sTempDir = sFileName.Substring(0, iSlashPos);

                        if (sPath.Length == 0)
                        {
                            sPath = sTempDir;
                        }
                        else
                        {
                            sPath = sPath + "\\" + sTempDir;
                        }

                        if (!Directory.Exists(sPath))
                        {
                            Directory.CreateDirectory(sPath);
                        }

                        sFileName = sFileName.Substring(iSlashPos + 1);
                    }
                    else
                    {
                        bFinished = true;
                    }
                }
            }
            catch
            {
                WriteLog("Make Local Dir Error");
                WriteLog("******************************  Exception  *******************************");
            }
        }

        /// <summary>
        /// A call with two strings binds here, so it downloads without resume.
        /// </summary>
        public void download(String remFileName, String locFileName, int iClbPos = -1, Boolean bShowClb = false)
        {
            download(remFileName, locFileName, false, iClbPos, bShowClb);
        }

        public void upload(String fileName)
        {
            upload(fileName, false);
        }

        /// <summary>
        /// Uploads a local file to the current remote folder, optionally resuming from the remote
        /// size. The data socket is opened before STOR so the server can accept the bytes as soon
        /// as it answers.
        /// </summary>
        public void upload(String fileName, Boolean resume)
        {

            WriteLog("Upload file " + fileName);

            if (!logined)
            {
                login();
            }

            Socket cSocket = createDataSocket();


            Application.DoEvents();

            long offset = 0;
            WriteLog("Resume Upload");

            if (resume)
            {

                try
                {
                    setBinaryMode(true);
                    // The local path is also used as the remote name when asking for the size. On
                    // a non-213 reply getFileSize returns 0, and the upload starts from the
                    // beginning.
                    offset = getFileSize(fileName);
                    WriteLog("Upload Filesize - " + offset.ToString());

                    Application.DoEvents();

                }
                catch (Exception exc)
                {
                    offset = 0;
                }
            }

            if (offset > 0)
            {
                sendCommand("REST " + offset);

                Application.DoEvents();

                if (retValue != 350)
                {
                    //Remote server may not support resuming.

                    offset = 0;
                }
            }

            // Path.GetFileName drops the local folders, so the file is stored under its bare name
            // in the remote working directory.
            sendCommand("STOR " + Path.GetFileName(fileName));
            // Only 125 or 150 mean the server is ready to receive; otherwise the data socket is
            // left unused and the method returns.
            if (!(retValue == 125 || retValue == 150))
            {
                WriteLog("ftp Error code " + retValue.ToString());
                bAllowClose = true;
                return;
            }

            FileStream input = new FileStream(fileName, FileMode.Open);


            Application.DoEvents();

            if (offset != 0)
            {
                if (debug && bFormShown) WriteText(mgr.GetString("s14",ci) + " " + offset);
                WriteLog(mgr.GetString("s14", ci) + " " + offset);
                input.Seek(offset, SeekOrigin.Begin);
            }

            if (bFormShown) WriteLog(mgr.GetString("s19", ci) + " " + fileName + " to " + remotePath);
            if (bFormShown) WriteText(mgr.GetString("s19", ci) + " " + fileName + " to " + remotePath);
            // Sends the file in 512-byte blocks until Read returns 0.
            while ((bytes = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                cSocket.Send(buffer, bytes, 0);



                Application.DoEvents();
            }

            input.Close();

            Application.DoEvents();

            if (bFormShown) WriteText("");

            // Closing the data connection marks the end of the file for the server. The closing
            // reply is read only after this.
            if (cSocket.Connected)
                cSocket.Close();


            Application.DoEvents();

            readReply();
            // 226 or 250 confirms the upload.
            if (!(retValue == 226 || retValue == 250))
            {
                WriteLog("Download failed");
                WriteLog("FTP Error code " + retValue.ToString());
                bDownloaded = false;
            }

        }


        public void deleteRemoteFile(String fileName)
        {
            if (!logined)
            {
                login();
            }

            // DELE succeeds only with 250. Any other reply is logged and flagged.
            sendCommand("DELE " + fileName);
            if (retValue != 250)
            {
                WriteLog("FTP Error code " + retValue.ToString());
                bDownloaded = false;
            }
        }

        public void renameRemoteFile(String oldFileName, String newFileName)
        {
            if (!logined)
            {
                login();
            }

            // RNFR must be answered with 350 before RNTO is sent; otherwise the rename stops after
            // the first step.
            sendCommand("RNFR " + oldFileName);
            if (retValue != 350)
            {
                WriteLog("FTP Error code " + retValue.ToString());
                bDownloaded = false;

                btnNext.Text = mgr.GetString("s12", ci);
                btnNext.Enabled = true;
                return;
            }

            sendCommand("RNTO " + newFileName);
            if (retValue != 250)
            {
                WriteLog("FTP Error code " + retValue.ToString());
                bDownloaded = false;

                btnNext.Text = mgr.GetString("s12", ci);
                btnNext.Enabled = true;
            }
        }

        public void mkdir(String dirName)
        {
            if (!logined)
            {
                login();
            }

            // MKD is accepted with 257 or 250.
            sendCommand("MKD " + dirName);
            if (retValue != 250 && retValue != 257)
            {
                WriteLog("FTP Error code " + retValue.ToString());
                bDownloaded = false;
                btnNext.Text = mgr.GetString("s12", ci);
                btnNext.Enabled = true;
            }
        }

        public void rmdir(String dirName)
        {
            if (!logined)
            {
                login();
            }

            // RMD succeeds only with 250.
            sendCommand("RMD " + dirName);
            if (retValue != 250)
            {
                WriteLog("FTP Error code " + retValue.ToString());
                bDownloaded = false;
                btnNext.Text = mgr.GetString("s12", ci);
                btnNext.Enabled = true;
            }
        }

        /// <summary>
        /// Changes the remote folder, skipping the request for ".". A refusal clears logined, so
        /// the next operation opens a new control connection. On success, remotePath records the
        /// folder.
        /// </summary>
        public void chdir(String dirName)
        {
            if (dirName.Equals("."))
            {
                return;
            }

            if (!logined)
            {
                login();
            }

            sendCommand("CWD " + dirName);
            if (retValue != 250)
            {
                WriteLog("Exiting with code -1");
                WriteText(mgr.GetString("s28",ci));
                Environment.ExitCode = -1;
                logined = false;
                WriteLog("*********************************************** Exception ***************************************************");
                btnNext.Enabled = true;
                btnNext.Text = mgr.GetString("s12",ci);
                label2.Text = mgr.GetString("s03",ci);
                bAllowClose = true;
                return;
            }

            remotePath = dirName;
            WriteLog("Remote directory set to " + dirName);
            if (bFormShown) WriteText(mgr.GetString("s20", ci) + " " + remotePath);
            WriteLog(mgr.GetString("s20", ci) + " " + remotePath);
        }

        /// <summary>
        /// Sends QUIT only while a control socket exists, then closes the socket and clears logined
        /// whatever the reply was.
        /// </summary>
        public void close()
        {
            if (clientSocket != null)
            {
                sendCommand("QUIT");
            }
            cleanup();
            if (bFormShown) WriteText(mgr.GetString("s21", ci) + " … " );
            WriteLog(mgr.GetString("s21",ci) + " " + remotePath);
        }

        public void setDebug(bool debug)
        {
            this.debug = debug;
        }

        /// <summary>
        /// Reads one reply and takes its first three characters as the code: "227 Entering Passive
        /// Mode" gives 227. mes is cleared first because readLine appends to it. If the text is too
        /// short or not numeric, retValue becomes 0.
        /// </summary>
        private void readReply()
        {
            try
            {
                mes = "";
                reply = readLine();
                retValue = Int32.Parse(reply.Substring(0, 3));
                
                if (retValue != 213)
                {
                    WriteLog("Response: " + GetFtpCode(retValue.ToString())); 
                }
            }
            catch (Exception exc)
            {
                retValue = 0;
                WriteLog(exc.Message);
                WriteLog("readReply Exception");
                WriteLog("******************************  Exception  *******************************");

            }
        }

        /// <summary>
        /// Closes and forgets the control socket and marks the session as logged out, so the next
        /// operation logs in again.
        /// </summary>
        private void cleanup()
        {
            try
            {
                if (clientSocket != null)
                {
                    clientSocket.Close();
                    clientSocket = null;
                }

                logined = false;
                WriteLog("Disconnected ftp");

            }
            catch 
            {
                WriteLog("Close ftp connection Exception");
                WriteLog("******************************  Exception  *******************************");
            }
        }

        /// <summary>
        /// Receives until a short read, splits on '\n' and keeps the last complete line, which is
        /// the second-to-last element because the text ends with "\r\n". A line whose fourth
        /// character is not a space is part of a multi-line reply, so it reads again with that line
        /// still in mes.
        /// </summary>
        private string readLine()
        {
            
            try
            {
                while (true)
                {
                    bytes = clientSocket.Receive(buffer, buffer.Length, 0);
                    mes += ASCII.GetString(buffer, 0, bytes);

                    if (bytes < buffer.Length)
                    {
                        break;
                    }
                }

                string[] mess = mes.Split('\n');

                // Example: "230-Hello\r\n230 OK\r\n" splits into "230-Hello\r", "230 OK\r" and "".
                // So "230 OK\r" is chosen, and the space after its code ends the reply.
                if (mes.Length > 2)
                {
                    mes = mess[mess.Length - 2];
                }
                else
                {
                    mes = mess[0];
                }

                // A line shorter than four characters throws here. The catch logs it and returns
                // mes as it stands.
                if (!mes.Substring(3, 1).Equals(" "))
                {
                    return readLine();
                }

                // In debug mode every complete line of the reply is echoed to the dialog once the
                // form is shown.
                if (debug)
                {
                    for (int k = 0; k < mess.Length - 1; k++)
                    {
                        if (bFormShown) WriteText(mess[k]);
                    }
                }
            }
            catch (Exception exc)
            {
                WriteLog("ftp readline Exception");
                WriteLog(exc.Message);
                WriteLog("******************************  Exception  *******************************");
                Environment.ExitCode = -1;
            }

            return mes;
        }


        /// <summary>
        /// Sends one command with CRLF and reads its reply synchronously, so retValue and reply
        /// describe that command when this returns. If sending throws, they keep the previous
        /// command's values.
        /// </summary>
        private void sendCommand(String command, Boolean bNoLog = false)
        {
            try
            {
                // Commands of four characters or fewer, such as PASV and QUIT, are not logged.
                // Neither is PASS, so the password stays out of the log.
                if (command.Length > 4 && !command.Substring(0, 4).ToUpper().Equals("PASS") && !bNoLog)
                {
                    WriteLog("Command: " + command);
                }

                Byte[] cmdBytes = System.Text.Encoding.ASCII.GetBytes(command + "\r\n");
                clientSocket.Send(cmdBytes, cmdBytes.Length, 0);
                readReply();

                // The reply line is logged even when bNoLog is set. WriteLog's own filter then
                // drops the SIZE reply because it contains 213.
                WriteLog("Reply from FTP  server: " + GetFtpCode(retValue.ToString()));

                Application.DoEvents();
            }
            catch 
            {
                WriteLog("sendcommand Exception");
                WriteLog("******************************  Exception  *******************************");
                Environment.ExitCode = -1;
            }
        }

        /// <summary>
        /// Requests passive mode and connects a new socket to the address and port in the 227
        /// reply. Problems are flagged through bDownloaded rather than thrown, except a reply
        /// without parentheses, whose Substring call throws to the caller.
        /// </summary>
        private Socket createDataSocket()
        {

            WriteLog("Commenced createDataSocket()");
            if (!logined)
            {
                WriteLog("Not Logged in, attempting to re-connect");
                login();
            }

            sendCommand("PASV",false);

            WriteLog("DataSocket Created");

            if (retValue != 227)
            {
                bDownloaded = false;
                WriteLog("FTP Error code " + GetFtpCode(retValue.ToString()));
                WriteLog("Download failed");
            }

            // The six numbers sit between the first '(' and the first ')' of the reply text.
            int index1 = reply.IndexOf('(');
            int index2 = reply.IndexOf(')');
            string ipData = reply.Substring(index1 + 1, index2 - index1 - 1);


            int[] parts = new int[6];

            int len = ipData.Length;
            int partCount = 0;
            string buf = "";
            WriteLog("Started 1st FOR LOOP");

            // Digits are collected into buf, and each comma, or the last character, stores the
            // number. Other characters only flag a failure and are skipped.
            for (int i = 0; i < len && partCount <= 6; i++)
            {

                char ch = char.Parse(ipData.Substring(i, 1));
                if (Char.IsDigit(ch))
                    buf += ch;
                else if (ch != ',')
                {
                    bDownloaded = false;
                }
                if (ch == ',' || i + 1 == len)
                {
                    try
                    {
                        parts[partCount++] = int.Parse(buf);
                        buf = "";
                    }
                    catch (Exception exc)
                    {
                        bDownloaded = false;
                    }
                }
            }

            WriteLog("Ended 1st FOR LOOP");
            string ipAddress = parts[0] + "." + parts[1] + "." + parts[2] + "." + parts[3];

            // The port is sent as high and low bytes: 19 and 137 give 19 × 256 + 137 = 5001.
            int port = (parts[4] << 8) + parts[5];

            WriteLog("Creating Socket s");
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            WriteLog("Socket Created");

            //IP Adress + Port = Remote Device on remote host
            WriteLog("Creating IPEndPoint");

            IPEndPoint ep;
            // Same resolver choice as login. A dotted address string resolves to itself.
            if (File.Exists(Path.Combine(Application.StartupPath, "altresolve.cfg")))
            {
                ep = new IPEndPoint(Dns.Resolve(ipAddress).AddressList[0], port);
            }
            else
            {
                ep = new IPEndPoint(Dns.GetHostEntry(ipAddress).AddressList[0], port);
            }
            WriteLog("EndPoint Created");

            // A failed connect is only flagged, and the unconnected socket is still returned. The
            // caller's first Receive then throws into its own catch.
            try
            {
                // Socket Connects to remote device
                s.Connect(ep);
            }
            catch (Exception exc)
            {
                WriteLog("Connection failed");
                bDownloaded = false;
            }

            WriteLog("Terminated createDataSocket()");
            return s;
        }

        #region " Windows Form Designer generated code "

        //NOTE: The following procedure is required by the Windows Form Designer
        //It can be modified using the Windows Form Designer.  
        //Do not modify it using the code editor.
        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FTPFactory));
            this.pnlDialogs = new System.Windows.Forms.Panel();
            this.clbDownloadItems = new System.Windows.Forms.CheckedListBox();
            this.pbTotal = new System.Windows.Forms.ProgressBar();
            this.label2 = new System.Windows.Forms.Label();
            this.pbDownload = new System.Windows.Forms.ProgressBar();
            this.lbDialog = new System.Windows.Forms.ListBox();
            this.btnNext = new System.Windows.Forms.Button();
            this.pnlDialogs.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlDialogs
            // 
            this.pnlDialogs.BackgroundImage = global::ArcUpdater.Properties.Resources.BackGround;
            resources.ApplyResources(this.pnlDialogs, "pnlDialogs");
            this.pnlDialogs.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnlDialogs.Controls.Add(this.clbDownloadItems);
            this.pnlDialogs.Controls.Add(this.pbTotal);
            this.pnlDialogs.Controls.Add(this.label2);
            this.pnlDialogs.Controls.Add(this.pbDownload);
            this.pnlDialogs.Controls.Add(this.lbDialog);
            this.pnlDialogs.Name = "pnlDialogs";
            // 
            // clbDownloadItems
            // 
            this.clbDownloadItems.CheckOnClick = true;
            this.clbDownloadItems.FormattingEnabled = true;
            resources.ApplyResources(this.clbDownloadItems, "clbDownloadItems");
            this.clbDownloadItems.Name = "clbDownloadItems";
            this.clbDownloadItems.ThreeDCheckBoxes = true;
            // 
            // pbTotal
            // 
            this.pbTotal.BackColor = System.Drawing.SystemColors.ButtonFace;
            resources.ApplyResources(this.pbTotal, "pbTotal");
            this.pbTotal.Name = "pbTotal";
            this.pbTotal.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // 
            // label2
            // 
            this.label2.BackColor = System.Drawing.Color.White;
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // pbDownload
            // 
            this.pbDownload.BackColor = System.Drawing.SystemColors.ButtonFace;
            resources.ApplyResources(this.pbDownload, "pbDownload");
            this.pbDownload.Name = "pbDownload";
            this.pbDownload.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // 
            // lbDialog
            // 
            this.lbDialog.BackColor = System.Drawing.Color.White;
            this.lbDialog.FormattingEnabled = true;
            resources.ApplyResources(this.lbDialog, "lbDialog");
            this.lbDialog.Name = "lbDialog";
            // 
            // btnNext
            // 
            resources.ApplyResources(this.btnNext, "btnNext");
            this.btnNext.Name = "btnNext";
            this.btnNext.UseVisualStyleBackColor = true;
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            // 
            // FTPFactory
            // 
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.btnNext);
            this.Controls.Add(this.pnlDialogs);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FTPFactory";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FTPFactory_FormClosing);
            this.Load += new System.EventHandler(this.FTPFactory_Load);
            this.Shown += new System.EventHandler(this.FTPFactory_Shown);
            this.pnlDialogs.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion " Windows Form Designer generated code "

        /// <summary>
        /// Copies the values set through the Ftp* properties into the connection fields. It runs
        /// before Shown, so those properties must be set before the form is displayed.
        /// </summary>
        private void FTPFactory_Load(object sender, System.EventArgs e)
        {
            try
            {
               
                setRemoteHost(sFtpIP);
                setRemotePort(iPort);
                setRemoteUser(sUser);
                setRemotePass(sPass);

                ExeUpdate(sRemoteFile);
 
            }
            catch (Exception exc)
            {
                                

                clbDownloadItems.Visible = false;
                this.Refresh();
                WriteText(exc.Message);
                bDownloaded = false;
                bAllowClose = true;

                WriteLog(exc.Message);
                WriteLog("******************************  Exception  *******************************");
                Environment.ExitCode = -1;
            }
        }

        /// <summary>
        /// Runs only when no earlier step set a failing exit code and the run does not follow a
        /// self-update. It downloads update.exe.cfg, reads the MD5 values listed for the updater
        /// and its culture resource DLL, and hashes the local copies. If either differs, it starts
        /// Selfupdate.exe with the connection details and ends this process.
        /// </summary>
        private void SelfUpdate()
        {
            if (Environment.ExitCode == 0 && !bAfterSelfUpdate)
            {
                try
                {
                    String sMd5Exe = "";
                    btnNext.Enabled = false;

                    // A size of 0, from a missing list or a failed SIZE, skips the self-update
                    // check entirely.
                    lRemoteFileSize = this.getFileSize(sSelfUpdateList);

                    if (lRemoteFileSize > 0)
                    {
                        Int32 iTemp = 0;

                        // A size too large for Int32 leaves iTemp at 0.
                        Int32.TryParse(lRemoteFileSize.ToString(), out iTemp);

                        this.pbDownload.Minimum = 0;
                        this.pbDownload.Maximum = iTemp;
                        this.pbDownload.Value = 0;
                        this.bFormShown = true;
                        Application.DoEvents();

                        // Request that the os releases timeslices so we can update the UI
                        lbDialog.Items.Clear();
                        WriteLog(mgr.GetString("s23", ci));
                        this.pbDownload.Value = 0;

                        Application.DoEvents();

                        // Removing the old copy matters because download opens an existing file
                        // without truncating it.
                        if (File.Exists(Path.Combine(Application.StartupPath, sSelfUpdateList)))
                        {
                            File.Delete(Path.Combine(Application.StartupPath, sSelfUpdateList));
                            WriteLog("Deleted Bin\\" + sSelfUpdateList);
                        }

                        // Two string arguments bind to the no-resume overload.
                        this.download(sSelfUpdateList, Path.Combine(Application.StartupPath, sSelfUpdateList));


                        sSelfUpdateList = Path.Combine(Application.StartupPath, sSelfUpdateList);

                        FileInfo fiSelfUpdateList = new FileInfo(sSelfUpdateList);
                        Int32 i = 0;

                        String sMd5ResDll = "";
                        // An empty list means nothing to compare, so the method returns without
                        // changing anything.
                        if (fiSelfUpdateList.Length > 0)
                        {
                            StreamReader sr = new StreamReader(sSelfUpdateList);

                            while (!sr.EndOfStream)
                            {
                                i++;
                                ShowAction(i);
                                String sLine = sr.ReadLine();
                                // Each line has the form name|md5. Only the name and the first
                                // field after '|' are used.
                                String sName = sLine.Split('|')[0];
                                // Names are compared case-insensitively after trimming.
                                if (sName.Trim().ToUpper() == @"BIN\UPDATE.EXE")
                                {
                                    if (sLine.Split('|').Length > 1)
                                    {
                                        sMd5Exe = sLine.Split('|')[1];
                                    }
                                }

                                if (sName.Trim().ToLower() == @"bin\" + sCulture.Trim().ToLower() + @"\update.resources.dll")
                                {
                                    if (sLine.Split('|').Length > 1)
                                    {
                                        sMd5ResDll = sLine.Split('|')[1];
                                    }
                                }
                            }

                            sr.Close();
                            sr.Dispose();
                        }
                        else
                        {
                            return;
                        }

                        if (File.Exists(Path.Combine(Application.StartupPath, "Selfupdate.exe")))
                        {
                            Boolean bExit = false;

                            WriteLog("Exiting and launching SelfUpdate");

                            System.Diagnostics.Process procUpdate = new System.Diagnostics.Process();
                            procUpdate.StartInfo.FileName = Path.Combine(Application.StartupPath, "Selfupdate.exe");
                            // Arguments are host, user, password and remote path, separated by
                            // spaces. Flags naming the files to replace are appended below.
                            String sParams = String.Format("{0} {1} {2} {3}", remoteHost, remoteUser, remotePass, remotePath);

                            String sFileName = Path.Combine(Application.StartupPath, "tmpUpdateExe");

                            if (File.Exists(sFileName))
                            {
                                File.Delete(sFileName);
                            }

                            try
                            {
                                // GetMD5HashFromFile opens with FileMode.Open, which asks for
                                // read-write access. Hashing a copy avoids opening the running
                                // executable that way.
                                File.Copy(Application.ExecutablePath, sFileName);
                            }
                            catch (Exception ex)
                            {
                                WriteLog(String.Format("Cannot copy {0}", sFileName));
                            }

                            String sMd5 = GetMD5HashFromFile(sFileName);

                            // An updater entry absent from the list gives an empty expected value,
                            // which differs from any real hash, so the updater is then flagged for
                            // replacement as well.
                            if (sMd5.Trim() != sMd5Exe.Trim())
                            {


                                sParams = sParams + " -UPDATE.EXE";
                                bExit = true;
                            }


                            //Resource dll
                            sFileName = Path.Combine(Application.StartupPath, "tmpResDll");

                            if (File.Exists(sFileName))
                            {
                                File.Delete(sFileName);
                            }

                            String sCultureDir = Path.Combine(Application.StartupPath, sCulture);
                            if (!Directory.Exists(sCultureDir))
                            {
                                Directory.CreateDirectory(sCultureDir);
                            }

                            sCultureDir = Path.Combine(sCultureDir, "Update.resources.dll");

                            // With no local resource DLL the local value is empty, so it matches
                            // only when the list also has no entry for this culture.
                            if (!File.Exists(sCultureDir))
                            {
                                sMd5 = "";
                            }
                            else
                            {
                                try
                                {
                                    File.Copy(sCultureDir, sFileName);
                                    sMd5 = GetMD5HashFromFile(sFileName);
                                }
                                catch (Exception ex)
                                {
                                    WriteLog(String.Format("Cannot copy {0}", sCultureDir));
                                }
                            }

                            if (sMd5.Trim() != sMd5ResDll.Trim())
                            {
                                sParams = sParams + " -Update.resources.dll";
                                bExit = true;
                            }

                            // Selfupdate.exe is started only when at least one file differs;
                            // otherwise the flow continues to DownloadAndExecute.
                            if (bExit)
                            {
                                procUpdate.StartInfo.Arguments = sParams;
                                procUpdate.Start();

                                // Ending with code 0 releases the files so Selfupdate.exe can
                                // replace them.
                                Environment.Exit(0);
                            }
                        }
                        else
                        {
                            // Without Selfupdate.exe the check is logged and skipped, and the
                            // normal download still runs.
                            lbDialog.Items.Clear();
                            WriteLog("SelfUpdate.exe missing");
                            WriteLog("******************************************* Attention *******************************************");
                        }
                    }
                }

                catch (Exception exc)
                {
                    WriteLog("Exception - " + exc.Message);
                    WriteLog("****************************************** Exception *******************************************");
                    Environment.ExitCode = -1;
                }
            }        
        }

        /// <summary>
        /// Drives the whole run once the window is visible: login, the self-update check, then the
        /// file download, after which Next is enabled and closing is allowed. SelfUpdate and
        /// DownloadAndExecute first check Environment.ExitCode, so a failure recorded earlier
        /// leaves them idle.
        /// </summary>
        private void FTPFactory_Shown(object sender, EventArgs e)
        {
             
            try
            {
                Application.DoEvents();

                WriteText(mgr.GetString("s37", ci));

                login();
                
                this.pbDownload.Value = 0;
                Application.DoEvents();

                SelfUpdate();

                this.pbDownload.Value = 0;
                Application.DoEvents();

                DownloadAndExecute();

                Application.DoEvents();

                // Reached after success and after recorded failures alike, so the user can then
                // close the window without confirmation.
                bAllowClose = true;
                btnNext.Text = mgr.GetString("s12", ci);
                btnNext.Enabled = true;
            }
            catch (Exception exc)
            {
                clbDownloadItems.Visible = false;
                this.Refresh();
                WriteText(exc.Message);
                bDownloaded = false;
                bAllowClose = true;

                WriteLog(exc.Message);
                WriteLog("******************************  Exception  *******************************");
                Environment.ExitCode = -1;
            }
        }

        /// <summary>
        /// Adds text to the dialog, wrapping long text at spaces. While more than 61 characters
        /// remain, the part before the last space in the first 60 characters becomes a line, and
        /// the rest is trimmed. A 100-character text with a space at index 55 yields a 55-character
        /// line and then the remaining 44 characters. If the first 60 characters hold no space
        /// after index 0, the remainder is added as one long line.
        /// </summary>
        private void WriteText(String sText)
        {
            if (String.IsNullOrEmpty(sText))
            {
                sText = "";
            }
            //Just trying to get lines cut off at a whole word
            if (sText.Length < 62 || this.bListDownload)
            {
                lbDialog.Items.Add(sText);
                lbDialog.SelectedIndex = lbDialog.Items.Count - 1;
                lbDialog.ClearSelected();
            }
            else
            {
                String sTempText = sText;
                String sAdd = "";
                while (sTempText.Length > 61)
                {
                    int iLen = sTempText.Substring(0, 60).LastIndexOf(' ');

                    if (iLen > 0)
                    {
                        sAdd = sTempText.Substring(0, iLen);
                        lbDialog.Items.Add(sAdd);
                        sTempText = sTempText.Remove(0, iLen).Trim();
                    }
                    else
                    {
                        sText = sTempText;
                        sTempText = "";
                    }
                }

                if (sTempText.Length > 0)
                {
                    sText = sTempText;
                }

                lbDialog.Items.Add(sText);
                lbDialog.SelectedIndex = lbDialog.Items.Count - 1;
                lbDialog.ClearSelected();
            }

            // Keeps Next enabled whenever closing has been allowed, since earlier code may have
            // disabled it.
            if (bAllowClose)
            {
                btnNext.Enabled = true;
            }
        }

        //MD5 Hash Code
        private string GetMD5HashFromFile(string fileName)
        {
            // Returns the hash as 32 lowercase hex characters, or an empty string if the file
            // cannot be read. GetMissingFiles compares this with the list value exactly, so the
            // list must use lowercase hex too.
            try
            {
                FileStream file = new FileStream(fileName, System.IO.FileMode.Open);
                MD5 md5 = new MD5CryptoServiceProvider();
                byte[] retVal = md5.ComputeHash(file);
                file.Close();

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    sb.Append(retVal[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch (Exception exc)
            {
                WriteLog(String.Format("GetMD5HashFromFile({0})", fileName));
                WriteLog(exc.Message);
                WriteLog("******************************  Attention  *******************************");
                return "";
            }  
        }

        /// <summary>
        /// Animates the last dialog line while long lists are processed. On every tenth call, if
        /// that line contains the localized s23 text, it appends as many " ." pairs as there are
        /// '.'-separated pieces. A line "abc" grows to one, three, seven, fifteen and thirty-one
        /// dots; the next call then counts more than 20 pieces and resets it to "abc .". Errors,
        /// such as an empty list, are ignored.
        /// </summary>
        private void ShowAction(Int32 iCount)
        {
            try
            {
                if (iCount % 10 == 0)
                {
                    String sLog = this.lbDialog.Items[lbDialog.Items.Count - 1].ToString();
                    if (sLog.Contains(mgr.GetString("s23", ci)))
                    {

                        this.pbDownload.Value = 0;
                        int iDots = sLog.Trim().Split('.').Length;
                        if (iDots < 21)
                        {
                            for (int i = 0; i < iDots; i++)
                            {
                                sLog = sLog + " .";
                            }
                        }
                        else
                        {
                            sLog = sLog.Trim().Split('.')[0] + @".";
                        }

                        lbDialog.Items[lbDialog.Items.Count - 1] = sLog;
                        Application.DoEvents();
                    }
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// Builds the missing-files list from the downloaded server list. Each line is path|md5,
        /// and the updater's own files are skipped. A path is written when the file is absent
        /// locally or its MD5 differs. Any exception ends the scan and sets the exit code to -1.
        /// </summary>
        private void GetMissingFiles()
        {
            try
            {
                lbDialog.Items.Clear();
                WriteText(mgr.GetString("s23", ci));
                this.pbDownload.Value = 0;

                Application.DoEvents();

                // sServerFileList must already hold the local Bin path here, which
                // DownloadAndExecute sets before calling.
                StreamReader sr = new StreamReader(this.sServerFileList, System.Text.Encoding.Default, true);
                StreamWriter sw = new StreamWriter(this.sMissingFiles, false, System.Text.Encoding.Default);
                Int32 i = 0;

                while (!sr.EndOfStream)
                {
                    i++;
                    String sLine = sr.ReadLine();
                    String sLocalMD5;
                    String[] sSplitLine = sLine.Split('|');

                    // These filters are case-insensitive substring tests, so any path containing
                    // one of these fragments is excluded.
                    if (!sSplitLine[0].ToUpper().Contains(@"BIN\UPDATE.EXE") && !sSplitLine[0].ToUpper().Contains(@"BIN\SELECTIVEUPDATE.LOG")
                        && !sSplitLine[0].ToUpper().Contains(@"BIN\IONIC.ZIP.DLL") && !sSplitLine[0].ToUpper().Contains(@"BIN\FTPLIB.DLL") 
                        && !sSplitLine[0].ToUpper().Contains(@"\UPDATE.RESOURCES.DLL"))
                    {
                        // Server paths use '\', which is swapped for the platform separator before
                        // checking the local file.
                        String sLocalFile = sSplitLine[0].Replace('\\', Path.DirectorySeparatorChar);
                        if (File.Exists(sLocalFile))
                        {
                            sLocalMD5 = GetMD5HashFromFile(sLocalFile);
                            // A line without a '|' throws here when its file exists locally, which
                            // ends the whole scan through the catch.
                            if (sLocalMD5 != sSplitLine[1])
                            {
                                sw.WriteLine(sSplitLine[0]);
                            }
                        }
                        else
                        {
                            sw.WriteLine(sSplitLine[0]);
                        }
                    }
                    else
                    {
                        WriteLog(String.Format("{0} is automatically filtered out", sSplitLine[0]));
                    }

                    ShowAction(i);
                }

                sw.Dispose();
                sr.Dispose();
            }
            catch
            {
                WriteLog("GetMissingFiles()");
                WriteLog("******************************  Exception  *******************************");
                Environment.ExitCode = -1;
            }
        }

        /// <summary>
        /// Returns only the last path component, which for names already joined with "--" is the
        /// whole string.
        /// </summary>
        private String GetZipFile(String sZipFile)
        {
            FileInfo fiZip = new FileInfo(sZipFile);
            return (fiZip.Name); 
        }

        private void SplitRemoteList()
        {
            StreamReader srRemote = new StreamReader(this.sMissingFiles, System.Text.Encoding.Default, true);
            StreamWriter sw1 = new StreamWriter(this.sSplitFile1);
            StreamWriter sw2 = new StreamWriter(this.sSplitFile2);

            Int32 iLineCount = 0;
            
            while (!srRemote.EndOfStream)
            {
                String sLine = srRemote.ReadLine();

                if (iLineCount % 2 == 0)
                {
                    sw1.WriteLine(sLine);
                }
                else
                {
                    sw2.WriteLine(sLine);
                }
                iLineCount++;
            }

            sw1.Close();
            sw2.Close();

            sw1.Dispose();
            sw2.Dispose();

            srRemote.Dispose();
        }

        /// <summary>
        /// Returns the first unchecked item whose text matches case-insensitively, or 0 when none
        /// matches.
        /// </summary>
        private int GetIndexOfItem(String s)
        {
            int iRet = 0;
            for (int i = 0; i < this.clbDownloadItems.Items.Count; i++)
            {
                String sItem = clbDownloadItems.Items[i].ToString().Trim().ToUpper();
                if (sItem == s.Trim().ToUpper() && clbDownloadItems.GetItemCheckState(i) == CheckState.Unchecked)
                {
                    iRet = i;
                    break;
                }
            }

            return (iRet);
        }

        /// <summary>
        /// Scrolls so the lowest checked item sits six rows below the top. When that item is at row
        /// 6 or above, no scrolling happens.
        /// </summary>
        private void SetLastCheckedItem()
        {
            for (int i = clbDownloadItems.Items.Count - 1; i >= 0; i--)
            {
                if (this.clbDownloadItems.GetItemCheckState(i) == CheckState.Checked)
                {
                    if (i > 6)
                    {
                        clbDownloadItems.TopIndex = i - 6;
                        break;
                    }
                }
            }

        }

        /// <summary>
        /// Returns the first unchecked row, or 0 when all rows are checked or the list is empty.
        /// Because UpdateListBox keeps checked items together at the top, this equals the number of
        /// checked items.
        /// </summary>
        private int GetLastCheckedItem()
        {
            int iRet = 0;

            for (int i = 0; i < this.clbDownloadItems.Items.Count; i++)
            {
                if (clbDownloadItems.GetItemCheckState(i) != CheckState.Checked)
                {
                    iRet = i;
                    break;
                }
            }

            return (iRet);
        }

        private void SetCheckedFirst(int iLastChecked)
        {
            


        }

        /// <summary>
        /// Runs on the UI thread through Invoke. It moves the finished item to the end of the
        /// checked block at the top, then checks it. With rows A, B, C, D and A checked, finishing
        /// C removes it from row 2 and inserts it at row 1, giving A, C, B, D with C checked.
        /// </summary>
        private void UpdateListBox(String text)
        {
            // After a worker has flagged a fatal error, the update is replaced by aborting both
            // download threads.
            if (bAbortThreads)
            {
                Thread1.Abort();
                Thread2.Abort();
                return;
            }
            // The checklist is laid over the dialog list at the same position and size.
            clbDownloadItems.Location = this.lbDialog.Location;
            clbDownloadItems.Size = this.lbDialog.Size;
            clbDownloadItems.BringToFront();
            clbDownloadItems.Visible = true;

            int iLastChecked = GetLastCheckedItem();
            int iUncheck = GetIndexOfItem(text);

            Object temp = this.clbDownloadItems.Items[iUncheck];
            this.clbDownloadItems.Items.RemoveAt(iUncheck);
            this.clbDownloadItems.Items.Insert(iLastChecked, temp);
            this.clbDownloadItems.SetItemCheckState(iLastChecked, CheckState.Checked);
            this.SetLastCheckedItem();

            // pbDownload counts files here, since DownloadAndExecute set its maximum to the number
            // of missing files.
            if (this.pbDownload.Value < this.pbDownload.Maximum)
            {
                pbDownload.Value += 1;
            }
        }

        /// <summary>
        /// Worker for One.cfg. Each path has '\' replaced by "--" and ".zip" appended, so
        /// Bin\data\x.dat becomes Bin--data--x.dat.zip, fetched from sDownloadPage plus that name
        /// into Bin\Zipped. A failed file is logged, clears bDownloaded and is skipped. Any other
        /// error stops the worker and sets bAbortThreads.
        /// </summary>
        private void DownLoad1()
        {
            WebClient webClient = new WebClient();
            try
            {
                StreamReader srSplit1 = new StreamReader(this.sSplitFile1);
                while (!srSplit1.EndOfStream)
                {
                    String sTemp = srSplit1.ReadLine().Replace(@"\", "--") + ".zip";
                    String sFullUrl = this.sDownloadPage + sTemp.Trim();
                    String sFileName = Path.Combine(sZipFolder, sTemp);

                    try
                    {
                        webClient.DownloadFile(sFullUrl, sFileName);
                    }
                    catch (Exception excFile)
                    {
                        WriteLog("Thread1");
                        WriteLog(String.Format("Error downloading {0} to {1}.", sFullUrl, sFileName));
                        WriteLog(excFile.Message);
                        WriteLog("Aborting thread.");
                        WriteLog("********************************************** Exception **********************************************");
                        bDownloaded = false;
                        continue;

                    }
                    WriteLog("Downloaded " + sFullUrl);

                    FileInfo fiTemp = new FileInfo(sFileName); 

                    String sItem = this.deExtend(fiTemp.Name);
                    // Invoke waits for the UI thread, which keeps pumping messages in
                    // CommenceThreadDownloads. The item text is the archive name without ".zip",
                    // matching the row that DownloadAndExecute added.
                    this.clbDownloadItems.Invoke(new UpdateListBoxCallback(UpdateListBox), new Object[] { sItem });
                }

                srSplit1.Dispose();
                webClient.Dispose();
            }
            catch(Exception exc)
            {
                    WriteLog("Thread1");
                    WriteLog(exc.Message);
                    WriteLog("Aborting thread.");
                    WriteLog("********************************************** Exception **********************************************");
                    this.bAbortThreads = true;
            }
        }

        /// <summary>
        /// Same steps as DownLoad1, for the other half of the list in Two.cfg.
        /// </summary>
        private void DownLoad2()
        {
            WebClient webClient = new WebClient();
            try
            {


                StreamReader srSplit2 = new StreamReader(this.sSplitFile2);
                while (!srSplit2.EndOfStream)
                {
                    String sTemp = srSplit2.ReadLine().Replace(@"\", "--") + ".zip";
                    String sFullUrl = this.sDownloadPage + sTemp.Trim();
                    String sFileName = Path.Combine(sZipFolder, sTemp);

                    try
                    {
                        webClient.DownloadFile(sFullUrl, sFileName);
                    }
                    catch (Exception excFile)
                    {
                        WriteLog("Thread2");
                        WriteLog(String.Format("Error downloading {0} to {1}.", sFullUrl, sFileName));
                        WriteLog(excFile.Message);
                        WriteLog("Aborting thread.");
                        WriteLog("********************************************** Exception **********************************************");
                        bDownloaded = false;
                        continue;
                    }

                    WriteLog("Downloaded " + sFullUrl);

                    FileInfo fiTemp = new FileInfo(sFileName);

                    String sItem = this.deExtend(fiTemp.Name);
                    this.clbDownloadItems.Invoke(new UpdateListBoxCallback(UpdateListBox), new Object[] { sItem });
                }

                srSplit2.Dispose();
                webClient.Dispose();
            }
            catch (Exception exc)
            {
                WriteLog("Thread2");
                WriteLog(exc.Message);
                WriteLog("Aborting thread.");
                WriteLog("********************************************** Exception **********************************************");
                this.bAbortThreads = true;
            }
        }

        /// <summary>
        /// Starts both workers and spins on Application.DoEvents until neither is alive. The
        /// pumping lets their Invoke calls run on this thread and keeps the window responsive.
        /// </summary>
        private void CommenceThreadDownloads()
        {


            this.DownloadThread1 = new ThreadStart(DownLoad1);
            Thread1 = new Thread(DownloadThread1);

            Thread1.Start();

            this.DownloadThread2 = new ThreadStart(DownLoad2);
            Thread2 = new Thread(DownloadThread2);
            Thread2.Start();

            while (Thread1.IsAlive || Thread2.IsAlive)
            {
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Fetches ServerFileList.cfg, builds the missing-files list, downloads the archives on two
        /// threads and extracts each into the working directory, ticking the checklist as it goes.
        /// It runs only while the exit code is still 0. A thrown error resets the window to its
        /// failure state through the outer catch.
        /// </summary>
        private void DownloadAndExecute()
        {

            try
            {
                if (Environment.ExitCode == 0)
                {
                    // The data socket opened here stays in the cSocket field and is closed after
                    // the threaded downloads when those run.
                    cSocket = createDataSocket();

                    btnNext.Enabled = false;
                    // A size of 0 covers both a missing list and a failed SIZE command, and ends
                    // the run before anything is downloaded.
                    lRemoteFileSize = this.getFileSize(sServerFileList);

                    if (lRemoteFileSize == 0)
                    {
                        WriteLog(sServerFileList + "not on ftp server.");
                        label2.Text = mgr.GetString("s33", ci);
                        btnNext.Enabled = true;
                        btnNext.Text = mgr.GetString("s12", ci);
                        return;
                    }

                    Int32 iTemp = 0;
                    Int32.TryParse(lRemoteFileSize.ToString(), out iTemp);

                    this.pbDownload.Minimum = 0;
                    this.pbDownload.Maximum = iTemp;
                    this.pbDownload.Value = 0;
                    this.bFormShown = true;
                    iRun++;
                    Application.DoEvents();

                    // Request that the os releases timeslices so we can update the UI
                    WriteText(mgr.GetString("s23", ci));
                    WriteLog(mgr.GetString("s23", ci));
                    this.pbDownload.Value = 0;
                    Application.DoEvents();

                    String sTemp = "";

                    // The old local list is deleted because download does not truncate an existing
                    // file.
                    if (File.Exists(Path.Combine("Bin", sServerFileList)))
                    {
                        File.Delete(Path.Combine("Bin", sServerFileList));
                        WriteLog("Deleted Bin\\" + sServerFileList);
                    }

                    lRemoteFileSize = this.getFileSize(sServerFileList);

                    // With no resume flag this binds to the overload taking list positions, with
                    // no checklist row.
                    this.download(sServerFileList, Path.Combine("Bin", sServerFileList));



                    label2.Text = mgr.GetString("s26", ci);
                    Application.DoEvents();

                    // From here the field names the local copy, which GetMissingFiles reads.
                    sServerFileList = Path.Combine("Bin", sServerFileList);

                    FileInfo fiServerList = new FileInfo(sServerFileList);
                    Int32 i;
                    if (fiServerList.Length > 0)
                    {

                        GetMissingFiles();
                        i = 0;
                        StreamReader srRemote = new StreamReader(this.sMissingFiles, System.Text.Encoding.Default, true);
                        this.pbDownload.Value = 0;
                        Int32 iMax = 0;
                        while (!srRemote.EndOfStream)
                        {
                            Application.DoEvents();
                            // Rows are named like the archives without ".zip", with '\' replaced
                            // by "--", so UpdateListBox can find them by the name the workers
                            // report.
                            sTemp = this.GetZipFile(srRemote.ReadLine().Replace(@"\", "--"));
                            iMax++;
                            i++;
                            ShowAction(i);
                            clbDownloadItems.Items.Add(sTemp, false);
                        }

                        // Progress now counts files rather than bytes.
                        this.pbDownload.Maximum = iMax;

                        clbDownloadItems.Location = this.lbDialog.Location;
                        clbDownloadItems.Size = this.lbDialog.Size;
                        clbDownloadItems.BringToFront();
                        clbDownloadItems.Visible = true;
                        Application.DoEvents();
                       

                        label2.Text = mgr.GetString("s26", ci);
                        WriteLog(mgr.GetString("s26", ci));

                        srRemote.Dispose();

                        if (!Directory.Exists(this.sZipFolder))
                        {
                            Directory.CreateDirectory(this.sZipFolder);
                        }


                        // Splits the missing-files list before starting the workers, which read
                        // One.cfg and Two.cfg.
                        SplitRemoteList();

                        CommenceThreadDownloads();

                        // Throwing sends control to the outer catch, which sets the failure state
                        // on the window.
                        if (bAbortThreads)
                        {
                            clbDownloadItems.Visible = false;
                            throw new System.Exception(mgr.GetString("s32", ci));
                        }

                        this.pbDownload.Value = 0;

                        if (cSocket.Connected)
                        {
                            cSocket.Close();
                            Application.DoEvents();
                        }

                        Application.DoEvents();
                        //Unzip all Zip Files
                    }
                    else
                    {
                        WriteLog("ServerFileList.cfg appears to be missing from ftp server");
                        WriteLog("********************************************** Exception **********************************************");
                        Environment.ExitCode = -1;
                        bDownloaded = false;
                        bAllowClose = true;
                        btnNext.Text = mgr.GetString("s12", ci);
                        label2.Text = mgr.GetString("s32", ci);
                        return;
                    }


                   

                    label2.Text = mgr.GetString("s26", ci);
                    Application.DoEvents();

                    String[] sZipFiles = Directory.GetFiles(sZipFolder, "*.zip");
                    // The checklist is refilled with the original paths so row k matches the k-th
                    // line of the missing-files list read below.
                    clbDownloadItems.Items.Clear();
                    StreamReader srTemp = new StreamReader(sMissingFiles, System.Text.Encoding.Default, true);
                    String sLine = "";
                    while (!srTemp.EndOfStream)
                    {
                        sLine = srTemp.ReadLine();
                        if (sLine.Length > 0)
                        {
                            clbDownloadItems.Items.Add(sLine, false);
                            Application.DoEvents();
                        }
                    }

                    srTemp.Dispose();

                    StreamReader sr = new StreamReader(sMissingFiles, System.Text.Encoding.Default, true);
                    //Decompress all Zip Files

                    int k = 0;
                    while (!sr.EndOfStream)
                    {
                        try
                        {
                            clbDownloadItems.Location = this.lbDialog.Location;
                            clbDownloadItems.Size = this.lbDialog.Size;
                            clbDownloadItems.BringToFront();
                            clbDownloadItems.Visible = true;
                            // The archive name follows the same rule as the workers: Bin\a.dll
                            // becomes Bin\Zipped\Bin--a.dll.zip.
                            sTemp = sr.ReadLine().Replace(@"\", "--");

                            FileInfo fiTempName = new FileInfo(sTemp);
                            String sZipPath = Path.Combine(sZipFolder, fiTempName.Name + ".zip");
                            FileInfo fiZip = new FileInfo(sZipPath);
                            
                            if (fiZip.Exists)
                            {
                                if (fiZip.Length > 0)
                                {
                                    if (sZipPath.ToUpper() != ".ZIP")
                                    {
                                        ZipFile zfDecompress = new ZipFile(fiZip.FullName);
                                        Application.DoEvents();
                                        // Entries are written relative to the working directory
                                        // with their stored paths, replacing existing files
                                        // without asking.
                                        zfDecompress.ExtractAll(@".", ExtractExistingFileAction.OverwriteSilently);
                                        zfDecompress.Dispose();
                                        // Deleting each archive after extraction leaves Bin\Zipped
                                        // empty once everything succeeds.
                                        File.Delete(fiZip.FullName);
                                        Application.DoEvents();
                                        clbDownloadItems.SetItemChecked(k, true);
                                        WriteLog("UnZipped File " + clbDownloadItems.Items[k].ToString());
                                        if (k > 8)
                                        {
                                            clbDownloadItems.TopIndex = k - 8;
                                        }
                                        //Update Progress

                                        if (this.pbDownload.Value < this.pbDownload.Maximum)
                                        {
                                            pbDownload.Value += 1;
                                        }
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        // An empty archive is deleted so a later run can download
                                        // it again.
                                        WriteLog("Problem with " + fiZip.Name + " - must be downloaded again.");
                                        fiZip.Delete();
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            // k advances once per line so it stays aligned with the checklist
                            // rows.
                            k++;
                        }
                        catch (Exception exc)
                        {
                            // A failed extraction is shown and logged, clears bDownloaded, and the
                            // loop moves on to the next archive.
                            clbDownloadItems.Visible = false;
                            btnNext.Enabled = true;
                            Application.DoEvents();
                            lbDialog.Items.Add(exc.Message);
                            WriteText(exc.Message);
                            WriteLog(exc.Message);
                            WriteLog("********************************************** Exception **********************************************");
                            bDownloaded = false;
                            k++;
                        }
                    }

                    sr.Dispose();
                    this.pbDownload.Value = this.pbDownload.Maximum;

                    // With more than one row, the last one is checked as the run ends.
                    if (this.clbDownloadItems.Items.Count > 1)
                    {
                        this.clbDownloadItems.SetItemCheckState(this.clbDownloadItems.Items.Count - 1, CheckState.Checked);
                    }

                    btnNext.Enabled = true;

                    btnNext.Text = mgr.GetString("s12", ci);
                    // bDownloaded was set true by the server-list download and cleared by any
                    // later failure, so true here means every step succeeded.
                    if (bDownloaded)
                    {
                        label2.Text = mgr.GetString("s27", ci);
                        bLaunchDialog = true;
                    }
                    else
                    {
                        label2.Text = mgr.GetString("s03", ci);
                    }

                    Application.DoEvents();

                }
            }
            catch (Exception exc)
            {
                Environment.ExitCode = -1;
                bDownloaded = false;
                bAllowClose = true;
                btnNext.Text = mgr.GetString("s12", ci);
                label2.Text = mgr.GetString("s32", ci);
                lbDialog.Items.Clear();
                WriteLog("DownloadAndExecute()");
                WriteLog("******************************  Exception  *******************************");
                Environment.ExitCode = -1;
            }
        }


        /// <summary>
        /// Unless closing has been allowed, asks for confirmation: Yes ends the process with code
        /// -1, and No cancels the close. Otherwise it sends QUIT if logged in and ends the process
        /// with the current exit code, so closing the window ends the program.
        /// </summary>
        private void FTPFactory_FormClosing(Object sender, FormClosingEventArgs e)
        {
            if (!this.bAllowClose)
            {
                System.Windows.Forms.DialogResult dr = System.Windows.Forms.MessageBox.Show(mgr.GetString("s34", ci)
                    + "\n" + "\n" + "\n" + mgr.GetString("s38", ci), "", System.Windows.Forms.MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                if (dr == DialogResult.Yes)
                {
                    WriteLog("User premature Exit");
                    Environment.Exit(-1);
                }
                else
                {
                    e.Cancel = true;
                    return;
                }
            }

            if (this.logined)
            {
                WriteLog("Exiting form");
                close();
            }

            Environment.Exit(Environment.ExitCode);
        }

        /// <summary>
        /// Shows frmDialog modally when the run succeeded, then ends the process with the current
        /// exit code.
        /// </summary>
        private void btnNext_Click(Object sender, System.EventArgs e)
        {
            if (this.bLaunchDialog)
            {
                frmDialog frmDlg = new frmDialog();
                frmDlg.StartPosition = FormStartPosition.CenterScreen;
                frmDlg.Culture = this.sCulture;
                frmDlg.ShowDialog();
                frmDlg.Dispose();
            }
            WriteLog("Exit Clicked");
            bAllowClose = true;
            Environment.Exit(Environment.ExitCode);
            this.Close();
        }
    }
}

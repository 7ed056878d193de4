/*
 * Shows a dialog that can create a new user definition file named by the user from the arcplus.pop
 * template and can replace the ARCALIB template folder with the copy under RESOURCE, logging each
 * step. Load reads the culture from culture.cfg and applies it to the thread. It also stamps the
 * session time into sDateTimeNow and into the update text. The checkbox handlers decide whether OK
 * is enabled. btnOK_Click makes the parent of the startup folder the current directory, runs
 * UpdateRegular, then runs UpdateTemplates unless bCancelExit was set, and closes the form unless
 * bCancelExit is set. Localized messages are read through mgr and ci, which only the Culture
 * setter assigns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Ionic.Zip;

namespace ArcUpdater
{
    public partial class frmDialog : Form
    {
        /// <summary>
        /// Cleared at the start of each OK click and set by UpdateRegular when it stops early
        /// because the name is empty or the user cancelled on a duplicate; while set, the templates
        /// step is skipped and the form stays open.
        /// </summary>
        private bool bCancelExit;
        private string sCulture = "en-GB";
        /// <summary>
        /// Computed once in Load, then appended to txtUpdText and used as the suffix of the backup
        /// template folder.
        /// </summary>
        private string sDateTimeNow = "";

        /// <summary>
        /// Culture passed to mgr.GetString for the s38, s39 and s40 messages in UpdateRegular.
        /// </summary>
        System.Globalization.CultureInfo ci;

        System.ComponentModel.ComponentResourceManager mgr;

        /// <summary>
        /// Write-only; besides storing the name it sets both thread cultures and builds mgr and ci.
        /// Load later resets sCulture and the thread cultures from GetCulture, but leaves mgr and
        /// ci as this setter made them.
        /// </summary>
        public string Culture
        {
            set
            {
                this.sCulture = value;
                mgr = new System.ComponentModel.ComponentResourceManager(typeof(frmDialog));
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(this.sCulture);
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(this.sCulture);
                ci = new System.Globalization.CultureInfo(this.sCulture);
            }
        }

        public frmDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The order matters: the current directory must be set before UpdateTemplates resolves its
        /// relative paths, and UpdateRegular can veto the later steps through bCancelExit.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            Application.UseWaitCursor = true;
            this.bCancelExit = false;
            try
            {
                string sBaseDir;
                // The base folder is one level above the executable's folder, for example ...\bin
                // becomes its parent; UpdateTemplates relies on this being the current directory.
                Directory.SetCurrentDirectory(Path.Combine(Application.StartupPath, ".."));
                sBaseDir = Directory.GetCurrentDirectory();

                if (!Directory.Exists(Path.Combine(sBaseDir, "ARCUSER", "USERDEF")))
                {
                    Directory.CreateDirectory(Path.Combine(sBaseDir, "ARCUSER", "USERDEF"));
                }

                if (cbRegular.Checked) UpdateRegular();
                // Templates are refreshed only if UpdateRegular did not cancel, or did not run at
                // all.
                if ((this.bCancelExit == false) && cbTemplates.Checked) UpdateTemplates();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                WriteLog(ex.Message);
            }
            finally
            {
                Application.UseWaitCursor = false;
                // Runs after exceptions too, so the form closes unless UpdateRegular asked to stay
                // open so the user can correct the name.
                if (this.bCancelExit == false) this.Close();
            }
        }
        /// <summary>
        /// Builds a yyyyMMdd_HHmmss stamp with each part zero-padded to two digits, so a time of
        /// 9:05:07 ends in _090507.
        /// </summary>
        private string GetCurrentTime()
        {
            //Year + Month + Day + HH + mm + SS
            string sDateTime = System.DateTime.Now.Year.ToString()
                      + System.DateTime.Now.Month.ToString().PadLeft(2, '0')
                      + System.DateTime.Now.Day.ToString().PadLeft(2, '0')
                      + "_"
                      + System.DateTime.Now.Hour.ToString().PadLeft(2, '0')
                      + System.DateTime.Now.Minute.ToString().PadLeft(2, '0')
                      + System.DateTime.Now.Second.ToString().PadLeft(2, '0');
            return sDateTime;
        }
        /// <summary>
        /// Renames ARCALIB\TEMPLATE to TEMPLATE_&lt;stamp&gt; as a backup, recreates an empty
        /// TEMPLATE and fills it from RESOURCE\TEMPLATE. If ARCALIB\TEMPLATE does not exist, MoveTo
        /// throws, the catch reports the error, and nothing is copied.
        /// </summary>
        private void UpdateTemplates()
        {
            try
            {
                string sBaseDir;
                Directory.SetCurrentDirectory(Path.Combine(Application.StartupPath, ".."));
                sBaseDir = Directory.GetCurrentDirectory();
                // A relative path, resolved against the current directory set just above.
                DirectoryInfo diToMove = new DirectoryInfo(Path.Combine("ARCALIB", "TEMPLATE"));
                string sDirName = diToMove.FullName + "_" + this.sDateTimeNow;
                diToMove.MoveTo(sDirName);

                // A new instance is needed because MoveTo updates the old one to point at the
                // renamed backup folder.
                diToMove = new DirectoryInfo(Path.Combine("ARCALIB", "TEMPLATE"));
                if (!diToMove.Exists)
                {
                    diToMove.Create();
                }
                DirectoryInfo source = new DirectoryInfo(Path.Combine("RESOURCE", "TEMPLATE"));
                CopyAll(source, diToMove);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// Recursively copies files and subfolders, overwriting existing files. An exception is
        /// caught inside the call that raised it, so a failing folder stops only its own remaining
        /// items, and the caller goes on with its other subfolders.
        /// </summary>
        private void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            try
            {
                if (!Directory.Exists(target.FullName))
                {
                    Directory.CreateDirectory(target.FullName);
                }

                // Copy each file into it's new directory.
                foreach (FileInfo fi in source.GetFiles())
                {
                    WriteLog(String.Format(@"Copying {0} to {1}.", fi.FullName, Path.Combine(target.ToString(), fi.Name)));
                    // Overwrite is true, so files already in the target are replaced without a
                    // prompt.
                    fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);
                    WriteLog("Copied OK");
                }

                // Copy each subdirectory using recursion.
                foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
                {
                    // CreateSubdirectory returns the existing folder if it is already there, so
                    // re-running the copy does not fail on folders.
                    DirectoryInfo nextTargetSubDir =
                        target.CreateSubdirectory(diSourceSubDir.Name);
                    CopyAll(diSourceSubDir, nextTargetSubDir);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// Creates ARCUSER\USERDEF\&lt;name&gt;.pop from ARCUSER\arcplus.pop with the name written
        /// into the first line, and copies arcplus_third.pop to &lt;name&gt;_third.pop. Both
        /// arcplus files are then restored from RESOURCE\ARCUSER. An empty name or a cancelled
        /// duplicate warning sets bCancelExit and returns without writing anything.
        /// </summary>
        private void UpdateRegular()
        {
            try
            {
                string sRegular = "";
                string sUserDefFile = "";
                string sRegularTempl = "";
                string sBaseDir;
                string sUSERDEF_DIR;

                if (!string.IsNullOrEmpty(this.txtRegular.Text))
                {
                    Directory.SetCurrentDirectory(Path.Combine(Application.StartupPath, ".."));
                    sBaseDir = Directory.GetCurrentDirectory();
                    // Ends with a separator so Directory.GetFiles in TextExistsInFiles gets a
                    // folder path.
                    sUSERDEF_DIR = Path.Combine(sBaseDir, "ARCUSER", "USERDEF") + Path.DirectorySeparatorChar;
                    sRegular = this.txtRegular.Text.Trim();

                    bool bCheckFileExists = false;
                    // Every path through the body either returns or sets the flag to true, so the
                    // loop runs exactly once.
                    while (bCheckFileExists == false)
                    {
                        sUserDefFile = Path.Combine(sBaseDir, "ARCUSER", "USERDEF", sRegular + ".pop");
                        sRegularTempl = Path.Combine(sBaseDir, "ARCUSER", "arcplus.pop");
                        // Three cases count as a duplicate: the name appears in the first line of
                        // any USERDEF file (case-insensitive substring), <name>.pop exists in
                        // USERDEF, or <name>_third.pop exists in ARCUSER.
                        if (TextExistsInFiles(sRegular, sUSERDEF_DIR) || (File.Exists(sUserDefFile)) || File.Exists(Path.Combine(sBaseDir, "ARCUSER", sRegular + "_third.pop")))
                        {
                            //ERROR: FILE ALREADY EXISTS!;
                            DialogResult userOption = MessageBox.Show(mgr.GetString("s39",ci) + "\n\n" +
                                                                      mgr.GetString("s38",ci),
                                                                        sRegular,
                                                                        MessageBoxButtons.OKCancel, 
                                                                        MessageBoxIcon.Hand);

                            WriteLog(sRegularTempl + " already exists.");
                            // Cancel clears the name and keeps the dialog open. OK goes on and
                            // overwrites the existing files.
                            if (userOption == DialogResult.Cancel)
                            {
                                this.txtRegular.Clear();
                                this.txtRegular.Focus();
                                this.bCancelExit = true;
                                return;
                            }
                            bCheckFileExists = true;
                        }
                        else
                        {
                            bCheckFileExists = true;
                        }
                    }
                    if (bCheckFileExists)
                    {
                        StreamReader sr = null;
                        StreamWriter sw = null;
                        try
                        {
                            sr = new StreamReader(sRegularTempl, System.Text.Encoding.Default, true);
                            // Append is false, so an existing <name>.pop is truncated and
                            // rewritten.
                            sw = new StreamWriter(sUserDefFile, false, System.Text.Encoding.Default);

                            int iLine = 0;
                            while (sr.EndOfStream == false)
                            {
                                iLine++;
                                string sLine = sr.ReadLine().Trim();
                                // Only the first line is rewritten. It keeps everything up to and
                                // including the first '%', inserts the new name, and then keeps
                                // everything from the first ';' up to but not including the final
                                // character. For example, "P%arcplus;1;" with the name "bob"
                                // becomes "P%bob;1". A first line without ';' throws here, and the
                                // catch below reports the error and leaves arcplus.pop as it is.
                                if (iLine == 1)
                                {
                                    int ix = sLine.IndexOf('%');
                                    int iy = sLine.IndexOf(';');
                                    string sFirstPart = sLine.Substring(0, ix + 1);
                                    string sSecondPart = sLine.Substring(iy, sLine.Length - iy - 1);
                                    sLine = sFirstPart + sRegular + sSecondPart;
                                }
                                sw.WriteLine(sLine);
                            }
                            // The reader and writer are released before the third-file copy, so
                            // arcplus.pop is no longer open when it is later overwritten.
                            sr.Dispose();
                            sw.Close();
                            sw.Dispose();
                            FileInfo fi = new FileInfo(Path.Combine(sBaseDir, "ARCUSER", "arcplus_third.pop"));
                            // Overwrite is true, so an existing <name>_third.pop is replaced.
                            fi.CopyTo(Path.Combine(sBaseDir, "ARCUSER", sRegular + @"_third.pop"), true);
                        }
                        catch (Exception ex)
                        {
                            if (sr != null) sr.Dispose();
                            if (sw != null) sw.Dispose();
                            MessageBox.Show(ex.Message);
                            WriteLog(ex.Message);
                            return;
                        }
                        //Update the original arcplus.pop and arcplus_third.pop
                        try
                        {
                            // Runs only after the new files are written, because sRegularTempl is
                            // the same arcplus.pop that is read above; both arcplus files are then
                            // reset from the copies in RESOURCE\ARCUSER.
                            FileInfo fi = new FileInfo(Path.Combine(sBaseDir, "RESOURCE", "ARCUSER", "arcplus.pop"));
                            fi.CopyTo(Path.Combine(sBaseDir, "ARCUSER", "arcplus.pop"), true);
                            fi = new FileInfo(Path.Combine(sBaseDir, "RESOURCE", "ARCUSER", "arcplus_third.pop"));
                            fi.CopyTo(Path.Combine(sBaseDir, "ARCUSER", "arcplus_third.pop"), true);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message);
                            WriteLog(ex.Message);
                        }
                    }
                }
                else
                {
                    // The localized s40 message is used when it exists, with an English fallback
                    // when the lookup returns empty.
                    string sMsg = mgr.GetString("s40", ci);
                    if (string.IsNullOrEmpty(sMsg))
                        sMsg = "Please enter a name.";
                    MessageBox.Show(sMsg);
                    this.bCancelExit = true;
                    this.txtRegular.Focus();
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                WriteLog(ex.Message);
            }
        }
        /// <summary>
        /// Scans every file directly in sPath, but only the first line of each, because the loop
        /// breaks after one read. It returns true at the first file whose upper-cased first line
        /// contains the upper-cased text, so "bob" matches a line "P%BOBBY;1". An empty file counts
        /// as no match. An error is logged and the result so far is returned, which is false.
        /// </summary>
        private bool TextExistsInFiles(string sText, string sPath)
        {
            bool bRetValue = false;
            try
            {
                string[] aFiles = Directory.GetFiles(sPath);
                foreach (string file in aFiles)
                {
                    StreamReader sr = new StreamReader(file, System.Text.Encoding.Default, true);
                    while (sr.EndOfStream == false)
                    {
                        string sLine = sr.ReadLine().Trim().ToUpper();
                        bRetValue = sLine.Contains(sText.ToUpper());
                        break;
                    }
                    sr.Dispose();
                    if (bRetValue == true)
                    {
                        break;
                    }
                }
            }
            catch (Exception Exc)
            {
                WriteLog(Exc.Message);
            }
            return bRetValue;
        }

        /// <summary>
        /// Applies the culture from culture.cfg to the thread, stamps the session time, and sets
        /// the starting enabled state of the controls.
        /// </summary>
        private void frmDialog_Load(object sender, EventArgs e)
        {
            //Get the Culture we will use
            this.sCulture = GetCulture();
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(this.sCulture);
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(this.sCulture);
            WriteLog("Culture set to " + this.sCulture);

            this.sDateTimeNow = GetCurrentTime();
            // Appends the stamp to whatever text the resources gave txtUpdText, so the user sees
            // the suffix the backup folder will get.
            this.txtUpdText.Text += this.sDateTimeNow;

            // Whether this branch runs depends on the checked state that cbRegular gets from the
            // resources.
            if (!cbRegular.Checked)
            {
                this.txtRegular.Enabled = false;
                this.lbTxt.Enabled = false;
            }
            // OK stays disabled until a checkbox handler sees at least one option checked.
            this.btnOK.Enabled = false;
            this.cbRegular.Focus();
            Application.DoEvents();
            // The Shown handler later moves focus to txtRegular, so focus ends up there once the
            // form is visible.
            this.btnCancel.Focus();
        }

        /// <summary>
        /// Keeps the name box and its label enabled only while cbRegular is checked. OK is enabled
        /// when either checkbox is checked, the same rule cbTemplates_CheckedChanged applies.
        /// </summary>
        private void cbRegular_CheckedChanged(object sender, EventArgs e)
        {
            if (this.cbRegular.Checked)
            {
                this.txtRegular.Enabled = true;
                this.lbTxt.Enabled = true;
            }
            else
            {
                this.txtRegular.Enabled = false;
                this.lbTxt.Enabled = false;
            }
            if ( this.cbTemplates.Checked || this.cbRegular.Checked)
            {
                this.btnOK.Enabled = true;
            }
            else
            {
                this.btnOK.Enabled = false;
            }
        }

        private void txtRegular_KeyPress(object sender, KeyPressEventArgs e)
        {            
            // Accepts only ASCII '-', digits, A-Z, '_', a-z and Backspace (8). Any other typed
            // key, such as a space (32) or '.', beeps and is discarded, which keeps the name
            // limited to these characters.
            int ikeyVal = Convert.ToInt32(e.KeyChar);
            if ((ikeyVal == 45) ||//-
                ((ikeyVal >= 48) && (ikeyVal <= 57)) ||//numbers
                ((ikeyVal >= 65) && (ikeyVal <= 90)) ||//capital letters
                    (ikeyVal == 95) || //_
                    (ikeyVal == 8) || //Back
                ((ikeyVal >= 97) && (ikeyVal <= 122))
                )//small letters
                e.Handled = false;
            else
            {
                System.Media.SystemSounds.Beep.Play();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Appends one line to SelectiveUpdate.log in the startup folder, not the parent base
        /// folder, in the form dd\MM\yyyy|HH:mm:ss:fff|message, for example ...|09:05:07:042|Copied
        /// OK. The lock serializes writers on this form. A logging failure is shown in a message
        /// box, because it cannot be logged.
        /// </summary>
        private void WriteLog(string sLogLine)
        {
            try
            {
                lock (this)
                {
                    string sFileLog = Path.Combine(Application.StartupPath, @"SelectiveUpdate.log");
                    TextWriter tw = new StreamWriter(sFileLog, true);
                    string sLogTime = DateTime.Now.Day.ToString().PadLeft(2, '0') + @"\" +
                                      DateTime.Now.Month.ToString().PadLeft(2, '0') + @"\" +
                                      DateTime.Now.Year.ToString() + "|" +
                                      DateTime.Now.TimeOfDay.Hours.ToString().PadLeft(2, '0') + ":" +
                                      DateTime.Now.TimeOfDay.Minutes.ToString().PadLeft(2, '0') + ":" +
                                      DateTime.Now.TimeOfDay.Seconds.ToString().PadLeft(2, '0') + ":" +
                                      DateTime.Now.TimeOfDay.Milliseconds.ToString().PadLeft(3, '0') + "|";
                    tw.WriteLine(sLogTime + sLogLine);
                    tw.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// The first line of culture.cfg in the startup folder overrides the "en-GB" default. If
        /// the file is missing, empty or unreadable, the default or whatever was read is kept.
        /// </summary>
        private string GetCulture()
        {
            string sCulture = "en-GB";
            try
            {
                string sDir = Application.StartupPath;
                if (File.Exists(Path.Combine(sDir, "culture.cfg")))
                {
                    StreamReader sr = new StreamReader(Path.Combine(sDir, "culture.cfg"), System.Text.Encoding.Default, true);
                    sCulture = sr.ReadLine() ?? sCulture;
                    WriteLog("Value in culture.cfg is " + sCulture);
                    sr.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                WriteLog(ex.Message);
                // The marker line makes culture read failures easy to find in the log.
                WriteLog("******************************  Exception  *******************************");
            }
            return sCulture;
        }

        /// <summary>
        /// Closes without changing any files.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void cbTemplates_CheckedChanged(object sender, EventArgs e)
        {
            if (this.cbTemplates.Checked || this.cbRegular.Checked)
                {
                    this.btnOK.Enabled = true;
                }
                else
                {
                    this.btnOK.Enabled = false;
                }
        }

        /// <summary>
        /// Puts focus in the name box after the form is first shown, overriding the focus set in
        /// Load.
        /// </summary>
        private void frmDialog_Shown(object sender, EventArgs e)
        {
            this.txtRegular.Focus();
        }

        /// <summary>
        /// Every key typed into txtDialog beeps and is discarded, so the user cannot change its
        /// text by typing.
        /// </summary>
        private void txtDialog_KeyPress(object sender, KeyPressEventArgs e)
        {
            System.Media.SystemSounds.Beep.Play();
            e.Handled = true;
        }
    }
}

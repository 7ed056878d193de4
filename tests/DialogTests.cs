/*
 * Drives frmDialog through its private controls, reached by reflection, over a scratch install
 * folder rebuilt before each test. The tests cover several behaviours: a regular profile is copied
 * from the arcplus files under a new name before arcplus is refreshed from RESOURCE, and a bad or
 * taken name keeps the dialog open. Old templates are moved aside under the stamp shown in the
 * update text before new ones are copied. The checkboxes decide whether OK and the name box are
 * enabled, and the name box accepts only certain keys. Message boxes are answered by
 * Harness.Answer, which is armed before the click that opens one.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ArcUpdater;
using Xunit;
using static Harness;

public class DialogTests
{
    // A dialog as btnNext_Click opens it, with an install folder that holds ARCUSER, ARCALIB and RESOURCE.
    static frmDialog Open(bool regular, string name, bool templates)
    {
        Reset();
        // Leftover trees are deleted so files an earlier test made, such as USERDEF profiles,
        // cannot change this test's outcome.
        foreach (string d in new[] { "ARCUSER", "ARCALIB", "RESOURCE" })
            if (Directory.Exists(Local(d))) Directory.Delete(Local(d), true);
        // The live arcplus.pop carries the name between '%' and ';' on its first line; the
        // RESOURCE copies are the newer versions written after the profile is made.
        Write(Local(@"ARCUSER\arcplus.pop"), "P%arcplus;1;\r\nsecond line\r\n");
        Write(Local(@"ARCUSER\arcplus_third.pop"), "third");
        Write(Local(@"RESOURCE\ARCUSER\arcplus.pop"), "P%arcplus;2;\r\n");
        Write(Local(@"RESOURCE\ARCUSER\arcplus_third.pop"), "new third");
        Write(Local(@"ARCALIB\TEMPLATE\old.tpl"), "old");
        Write(Local(@"RESOURCE\TEMPLATE\a.tpl"), "a");
        Write(Local(@"RESOURCE\TEMPLATE\sub\b.tpl"), "b");
        frmDialog dialog = new frmDialog();
        dialog.Culture = "en-GB";
        dialog.Show();
        Field<CheckBox>(dialog, "cbRegular").Checked = regular;
        Field<TextBox>(dialog, "txtRegular").Text = name;
        Field<CheckBox>(dialog, "cbTemplates").Checked = templates;
        return dialog;
    }

    [Fact]
    public void ProfileIsMadeFromArcplusThenArcplusIsRefreshed()
    {
        frmDialog dialog = Open(true, "bob", false);
        Field<Button>(dialog, "btnOK").PerformClick();
        // Worked case: first line 'P%arcplus;1;' becomes 'P%bob;1' and 'second line' is kept;
        // arcplus_third.pop becomes bob_third.pop in ARCUSER itself, not in USERDEF.
        Assert.Equal(new[] { "P%bob;1", "second line" }, File.ReadAllLines(Local(@"ARCUSER\USERDEF\bob.pop")));
        Assert.Equal("third", File.ReadAllText(Local(@"ARCUSER\bob_third.pop")));
        // Only once the profile exists are both arcplus files overwritten with their RESOURCE
        // copies.
        Assert.Equal("P%arcplus;2;\r\n", File.ReadAllText(Local(@"ARCUSER\arcplus.pop")));
        Assert.Equal("new third", File.ReadAllText(Local(@"ARCUSER\arcplus_third.pop")));
        Assert.True(dialog.IsDisposed);

        // A profile that cannot be built (no ';' in the first line) leaves arcplus.pop as it was.
        dialog = Open(true, "ann", false);
        Write(Local(@"ARCUSER\arcplus.pop"), "P%arcplus\r\n");
        // Answer is armed before the click because the error box is modal and would otherwise
        // block PerformClick.
        Answer(DialogResult.OK);
        Field<Button>(dialog, "btnOK").PerformClick();
        Assert.Equal("P%arcplus\r\n", File.ReadAllText(Local(@"ARCUSER\arcplus.pop")));
    }

    /// <summary>
    /// The taken case plants another profile whose first line is 'P%BOBBY;1' and expects s39 for
    /// the name 'bob'; an empty name expects s40.
    /// </summary>
    [Theory]
    [InlineData("", false, "s40")]
    [InlineData("bob", true, "s39")]
    public void BadNameKeepsTheDialogOpen(string name, bool taken, string text)
    {
        frmDialog dialog = Open(true, name, true);
        if (taken) Write(Local(@"ARCUSER\USERDEF\other.pop"), "P%BOBBY;1");
        // asked[0] is filled by the timer when the box appears, so it is read only after
        // PerformClick returns.
        string[] asked = Answer(DialogResult.Cancel);
        Field<Button>(dialog, "btnOK").PerformClick();
        Assert.StartsWith(D(text), asked[0]);
        // A rejected name leaves the dialog shown and empties the name box, and nothing is done:
        // no profile is written and the old templates stay even though cbTemplates is checked.
        Assert.True(dialog.Visible);
        Assert.Equal("", Field<TextBox>(dialog, "txtRegular").Text);
        Assert.False(File.Exists(Local(@"ARCUSER\USERDEF\bob.pop")));
        Assert.True(File.Exists(Local(@"ARCALIB\TEMPLATE\old.tpl")));
        dialog.Close();
    }

    [Fact]
    public void TemplatesAreKeptWithTheShownStampAndReplaced()
    {
        frmDialog dialog = Open(false, "", true);
        string shown = Field<TextBox>(dialog, "txtUpdText").Text;
        // The stamp is the last 15 characters of the shown text: eight digits, an underscore and
        // six digits.
        string stamp = shown.Substring(shown.Length - 15);
        Assert.Matches(@"^\d{8}_\d{6}$", stamp);
        Field<Button>(dialog, "btnOK").PerformClick();
        // The old TEMPLATE folder is renamed with the stamp that was shown, not one taken at the
        // click, and RESOURCE\TEMPLATE is copied in with its subfolders.
        Assert.Equal("old", File.ReadAllText(Local(@"ARCALIB\TEMPLATE_" + stamp + @"\old.tpl")));
        Assert.False(File.Exists(Local(@"ARCALIB\TEMPLATE\old.tpl")));
        Assert.Equal("a", File.ReadAllText(Local(@"ARCALIB\TEMPLATE\a.tpl")));
        Assert.Equal("b", File.ReadAllText(Local(@"ARCALIB\TEMPLATE\sub\b.tpl")));
    }

    [Theory]
    [InlineData("en-US", "en-US")]
    [InlineData("", "en-GB")]
    public void OptionsEnableOkAndNameAndCancelCloses(string cultureCfg, string culture)
    {
        // culture.cfg is read while the dialog opens and is deleted in finally so that other tests
        // see no such file; an empty file gives en-GB.
        File.WriteAllText(Path.Combine(Bin, "culture.cfg"), cultureCfg);
        frmDialog dialog;
        try { dialog = Open(false, "", false); }
        finally { File.Delete(Path.Combine(Bin, "culture.cfg")); }
        Assert.Contains("Culture set to " + culture, Log);
        Button ok = Field<Button>(dialog, "btnOK");
        TextBox name = Field<TextBox>(dialog, "txtRegular");
        // With both boxes unchecked, neither OK nor the name box is enabled; templates alone
        // enable OK, and the name box follows cbRegular only.
        Assert.False(ok.Enabled || name.Enabled);
        Field<CheckBox>(dialog, "cbTemplates").Checked = true;
        Assert.True(ok.Enabled && !name.Enabled);
        Field<CheckBox>(dialog, "cbRegular").Checked = true;
        Assert.True(name.Enabled);
        Field<CheckBox>(dialog, "cbTemplates").Checked = false;
        Field<CheckBox>(dialog, "cbRegular").Checked = false;
        Assert.False(ok.Enabled || name.Enabled);
        // Cancel closes and disposes the dialog without asking.
        Field<Button>(dialog, "btnCancel").PerformClick();
        Assert.True(dialog.IsDisposed);
    }

    [Fact]
    public void NameTakesOnlyLettersDigitsDashUnderscoreAndBackspace()
    {
        frmDialog dialog = Open(true, "", false);
        // OnKeyPress is protected on Control, so it is invoked by reflection to run the TextBox's
        // KeyPress handlers as a typed key would.
        MethodInfo onKeyPress = typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance);
        foreach (char c in "aZ7-_\b* \uAC00")
        {
            KeyPressEventArgs e = new KeyPressEventArgs(c);
            onKeyPress.Invoke(Field<TextBox>(dialog, "txtRegular"), new object[] { e });
            // Handled means the key is refused: '*', space and the non-ASCII letter U+AC00 are
            // refused, while letters, digits, '-', '_' and backspace pass.
            Assert.True(e.Handled == (c == '*' || c == ' ' || c == '\uAC00'), "key " + (int)c);
        }
        dialog.Close();
    }
}

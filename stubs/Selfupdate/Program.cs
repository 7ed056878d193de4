// Stand-in for the product's self-updater (Selfupdate.exe), which is not part of this code.
// It downloads and replaces nothing: it appends the arguments it was started with, as one line,
// to Selfupdate.args in its own folder and exits 0, so that the updater's hand-over can be seen.
using System;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Selfupdate.args"), String.Join(" ", args) + Environment.NewLine);
        return 0;
    }
}

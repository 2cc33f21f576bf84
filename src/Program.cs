using System;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        var form = new MainForm();
        // "--demo [folder]" makes OnShown start a scan at once, of that folder if one is given.
        int i = Array.IndexOf(args, "--demo");
        if (i >= 0) { form.DemoMode = true; if (i + 1 < args.Length) form.DemoPath = args[i + 1]; }
        Application.Run(form);
    }
}

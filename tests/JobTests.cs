using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Every test drives one process-wide Windows Forms message loop under Xvfb.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The jobs, run through the real MainForm. The README's test command sets HOME and TMPDIR to a
/// scratch folder, so the trial, the history and the temp folder are this run's own.
/// </summary>
public class JobTests
{
    const BindingFlags ANY = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    static T Field<T>(object o, string name) { return (T)typeof(MainForm).GetField(name, ANY).GetValue(o); }
    static object Call(object o, string name, params object[] args) { return typeof(MainForm).GetMethod(name, ANY).Invoke(o, args); }
    static void Pump(Func<bool> done) {
        var sw = Stopwatch.StartNew();
        while (!done()) { Assert.True(sw.Elapsed.TotalSeconds < 30, "timed out"); Application.DoEvents(); Thread.Sleep(10); }
    }
    static MainForm Open() { var f = new MainForm(); f.Show(); Pump(() => f.IsHandleCreated); return f; }
    static void Scan(MainForm f, string dir) {
        Call(f, "SelectPage", 0);
        Field<TextBox>(f, "tbFolder").Text = dir;
        Field<Button>(f, "btnScan").PerformClick();
        Pump(() => !Field<bool>(f, "scanning"));
    }
    static string Home(params string[] parts) { return Path.Combine(new[] { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) }.Concat(parts).ToArray()); }
    static void Put(string file, long bytes) { Directory.CreateDirectory(Path.GetDirectoryName(file)); using (var s = File.Create(file)) s.SetLength(bytes); }
    static void Link(string target, string link) { Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"").WaitForExit(); }

    /// <summary>
    /// A new folder of 5,347,000 bytes in 4 files, outside the temp folder that Clean measures.
    /// </summary>
    static string Tree() {
        string d = Home("trees", Guid.NewGuid().ToString("N"));
        Put(Path.Combine(d, "a", "big.bin"), 3000000);
        Put(Path.Combine(d, "a", "b", "mid.iso"), 1500000);
        Put(Path.Combine(d, "c", "pic.jpg"), 700000);
        Put(Path.Combine(d, "small.txt"), 147000);
        return d;
    }

    [Fact]
    public void Start_ShowsFivePagesAndTheTrial() {
        using (var f = Open()) {
            Assert.Equal(new[] { "Scan", "Biggest files", "Changes", "Clean", "Get Pro" }, Field<Button[]>(f, "navBtns").Select(b => b.Text.Trim()));
            Assert.Equal("Scan", Field<Label>(f, "lblPageTitle").Text);
            var trial = Field<Label>(f, "lblTrial");
            Assert.Equal("Pro trial — 30 days left", trial.Text);
            typeof(Control).GetMethod("OnClick", ANY).Invoke(trial, new object[] { EventArgs.Empty });
            Assert.Equal("Get Pro", Field<Label>(f, "lblPageTitle").Text);
        }
    }

    [Fact]
    public void DemoStart_ScansTheGivenFolderOnceShown() {
        string dir = Tree(), status = null, scanned = null;
        var sw = Stopwatch.StartNew();
        // The window is closed once the scan is done, or after 30 seconds without one.
        EventHandler idle = (s, e) => {
            var f = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
            var root = f == null ? null : Field<ScopeNode>(f, "root");
            if (f == null || status != null || (root == null && sw.Elapsed.TotalSeconds < 30)) return;
            status = Field<Label>(f, "lblStatus").Text; scanned = root == null ? null : root.Path; f.Close();
        };
        Application.Idle += idle;
        try { typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--demo", dir } }); }
        finally { Application.Idle -= idle; }
        Assert.Equal(dir, scanned);
        Assert.StartsWith("Done — 5.1 MB across 4 files in ", status);
    }

    [Fact]
    public void Scan_FillsTreemapAndBiggestFiles_AndZooms() {
        string dir = Tree();
        using (var f = Open()) {
            Scan(f, dir);
            Assert.StartsWith("Done — 5.1 MB across 4 files in ", Field<Label>(f, "lblStatus").Text);
            Assert.Contains("Biggest file: big.bin (2.9 MB)", Field<TextBox>(f, "log").Text);
            var big = Field<ListView>(f, "lvBig").Items.Cast<ListViewItem>().ToList();
            Assert.Equal(new[] { "big.bin", "mid.iso", "pic.jpg", "small.txt" }, big.Select(i => i.Text));
            Assert.Equal(Path.Combine(dir, "a", "b"), big[1].SubItems[2].Text);

            // Each progress tick replaces the path label; the one it replaces is disposed.
            var crumbBar = Field<Panel>(f, "crumbBar");
            var tick = typeof(System.Windows.Forms.Timer).GetMethod("OnTick", ANY);
            tick.Invoke(Field<System.Windows.Forms.Timer>(f, "progTimer"), new object[] { EventArgs.Empty });
            var shown = crumbBar.Controls.OfType<Label>().Single();
            tick.Invoke(Field<System.Windows.Forms.Timer>(f, "progTimer"), new object[] { EventArgs.Empty });
            Assert.True(shown.IsDisposed);
            Assert.Same(shown.Font, crumbBar.Controls.OfType<Label>().Single().Font);

            // Hover names the block under the cursor; a click on it zooms into its folder "a".
            var treemap = Field<Panel>(f, "treemap"); treemap.Refresh();
            var rects = Field<Dictionary<ScopeNode, Rectangle>>(f, "rectFor");
            var r = rects.First(kv => kv.Key.Name == "big.bin").Value;
            var at = new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0);
            typeof(Control).GetMethod("OnMouseMove", ANY).Invoke(treemap, new object[] { at }); treemap.Refresh();
            Assert.Equal("big.bin — 2.9 MB", Field<Label>(f, "lblStatus").Text);
            Call(f, "TreemapClick", treemap, at);
            var crumbs = Field<List<ScopeNode>>(f, "crumbs");
            Assert.Equal(new[] { Path.GetFileName(dir), "a" }, crumbs.Select(n => n.Name));
            Assert.Same(crumbs[1], Field<ScopeNode>(f, "zoomRoot"));
            crumbBar.Controls.OfType<Button>().First().PerformClick();
            Assert.Same(Field<ScopeNode>(f, "root"), Field<ScopeNode>(f, "zoomRoot"));
            Assert.Single(Field<List<ScopeNode>>(f, "crumbs"));

            // One scan at a time, and a missing folder is refused.
            Call(f, "StartScan", dir); Call(f, "StartScan", dir);
            Pump(() => !Field<bool>(f, "scanning"));
            Call(f, "StartScan", dir + "-missing");
            Assert.Contains("Already scanning — one at a time.", Field<TextBox>(f, "log").Text);
            Assert.Contains("That folder doesn't exist: " + dir + "-missing", Field<TextBox>(f, "log").Text);
        }
    }

    [Fact]
    public void Scanner_AddsUpSizes_SkipsLinkedFolders_AndStopsWhenCancelled() {
        string dir = Tree();
        Link(dir, Path.Combine(dir, "c", "loop"));
        var prog = new ScanProgress();
        var root = Scanner.Scan(dir, prog, CancellationToken.None);
        Assert.Equal(dir, root.Path);
        Assert.Equal(5347000, root.Size);
        Assert.Equal(4500000, root.Children.Single(c => c.Name == "a").Size);
        Assert.Equal(4, prog.Files);
        Assert.Equal(5347000, prog.Bytes);
        Assert.DoesNotContain(root.Children.Single(c => c.Name == "c").Children, c => c.Name == "loop");
        Assert.Equal(new[] { "big.bin", "mid.iso" }, Scanner.BigFiles(root, 2).Select(n => n.Name));
        Assert.Throws<OperationCanceledException>(() => Scanner.Scan(dir, new ScanProgress(), new CancellationToken(true)));
    }

    [Fact]
    public void Changes_ShowsWhatGrewSinceTheScanBeforeARestart() {
        string dir = Tree();
        using (var f = Open()) {
            Scan(f, dir);
            Call(f, "SelectPage", 2);
            Assert.StartsWith("No comparison yet", Field<Label>(f, "lblChanges").Text);
        }
        Put(Path.Combine(dir, "c", "new.bin"), 5000000);
        using (var f = Open()) {
            Scan(f, dir);
            Call(f, "SelectPage", 2);
            var rows = Field<ListView>(f, "lvChanges").Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[1].Text);
            Assert.Equal(new[] { dir + " +4.8 MB", Path.Combine(dir, "c") + " +4.8 MB" }, rows.OrderBy(s => s.Length));
            Assert.StartsWith("Compared to the previous scan of ", Field<Label>(f, "lblChanges").Text);
            Scan(f, dir);
            Call(f, "SelectPage", 2);
            Assert.Equal("Compared to the previous scan: nothing grew or shrank by more than 4 MB.", Field<Label>(f, "lblChanges").Text);
        }
    }

    static List<Label> CleanSizes(MainForm f) {
        Call(f, "SelectPage", 3);
        var sizes = Field<FlowLayoutPanel>(f, "cleanList").Controls.Cast<Control>().Select(box => (Label)box.Controls[2]).ToList();
        Pump(() => sizes.All(l => l.Text != "measuring…"));
        return sizes;
    }

    [Fact]
    public void Clean_MeasuresEachPlace_AndCleanDirCountsOnlyWhatItDeleted() {
        // 3 GB, so what else the test run keeps in the temp folder doesn't show in the size.
        Put(Path.Combine(Path.GetTempPath(), "scratch.bin"), 3L << 30);
        Put(Home(".local", "share", "Trash", "files", "old.bin"), 2000000);
        using (var f = Open())
            Assert.Equal(new[] { "3.0 GB", "not found", "1.9 MB" }, CleanSizes(f).Select(l => l.Text));
        File.Delete(Path.Combine(Path.GetTempPath(), "scratch.bin"));

        // A linked folder is neither deleted through nor counted.
        string dir = Home("clean", Guid.NewGuid().ToString("N")), kept = Home("kept", Guid.NewGuid().ToString("N"), "k.bin");
        Put(Path.Combine(dir, "f.bin"), 1000); Put(Path.Combine(dir, "sub", "g.bin"), 2000); Put(kept, 5000);
        Link(Path.GetDirectoryName(kept), Path.Combine(dir, "link"));
        Assert.Equal(3000L, Call(null, "CleanDir", dir));
        Assert.True(File.Exists(kept));
        Assert.Equal(new[] { Path.Combine(dir, "link") }, Directory.GetFileSystemEntries(dir));
    }

    [Fact]
    public void GetPro_RefusesBadKeys_AndGatesProFeaturesOnceTheTrialEnds() {
        using (var f = Open()) {
            Call(f, "SelectPage", 4);
            var status = Field<Label>(f, "lblProStatus");
            Field<Button>(f, "btnActivate").PerformClick();
            Assert.Equal("Enter the email you used at checkout and the key.", status.Text);
            Field<TextBox>(f, "tbEmail").Text = "me@example.com"; Field<TextBox>(f, "tbKey").Text = "SSP-AAAA-BBBB-CCCC";
            Field<Button>(f, "btnActivate").PerformClick();
            Assert.StartsWith("That key doesn't match this email", status.Text);
            Assert.Equal(MainForm.DANGER, status.ForeColor);
        }

        // The first-run date, kept XOR-ed as FirstRun reads it, is set 40 days back.
        string fr = Home(".local", "share", "SizeScope", "fr.dat"), marker = Path.Combine(Path.GetTempPath(), "keep.bin");
        Put(fr, 0); File.WriteAllText(fr, (DateTime.Now.AddDays(-40).Ticks ^ 99344109427290L).ToString());
        Put(marker, 10);
        try {
            using (var f = Open()) {
                Assert.Equal("Trial ended — unlock Pro", Field<Label>(f, "lblTrial").Text);
                Call(f, "SelectPage", 2);
                Assert.StartsWith("Growth tracking is a Pro feature", Field<Label>(f, "lblChanges").Text);
                var clean = CleanSizes(f)[0].Parent.Controls.OfType<Button>().Single(b => b.Text == "Clean it");
                clean.PerformClick();
                Assert.Equal("Get Pro", Field<Label>(f, "lblPageTitle").Text);
                Assert.Equal("One-click cleanup is a Pro feature — unlock to use it.", Field<Label>(f, "lblProStatus").Text);
                Assert.True(File.Exists(marker));
            }
        } finally {
            // The other tests start from a fresh trial again.
            File.Delete(fr); File.Delete(marker);
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\SizeScope", true)) if (k != null) k.DeleteValue("fr", false);
        }
    }
}

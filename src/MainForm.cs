/*
 * Scans a chosen folder on a thread-pool thread into a tree of ScopeNode sizes and draws it as a
 * squarified treemap that the user zooms by clicking. It also shows four other pages: biggest
 * files, changes, cleanup and the Pro key. StartScan hands a fresh ScanProgress to Scanner.Scan on
 * the worker while a 200 ms UI timer polls it; the result comes back through BeginInvoke, which
 * sets root and zoomRoot, loads the previous history for that folder before saving the new run,
 * and fills the biggest-files list. Each paint recomputes the layout into rectFor, and hover,
 * clicks and hit-testing read that map until the next paint. The Changes and Clean pages are
 * rebuilt whenever they are selected, and both are gated by ProFeatures. ProFeatures passes during
 * a 30-day trial, counted from a first-run date kept in both the registry and a file, or when a
 * stored email and key pair matches an HMAC-derived key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// SizeScope — see the things eating your disk.
/// Point it at any folder and watch the whole disk become a squarified treemap:
/// every block is a file or folder, sized by how much space it really takes.
/// Click a block to zoom in, right-click to open it in Explorer, and the
/// biggest-files list shows 100 quick wins. Pro remembers previous scans so it
/// can show which folders grew this week, plus one-click cleanup of the
/// temp folders and Recycle Bin Windows never bothers telling you about.
/// Every feature is free for 30 days; afterwards scanning and the treemap keep
/// working forever, and a one-time $9.99 Pro key unlocks the conveniences.
/// </summary>
public class MainForm : Form
{
    // ----------------------------------------------------------------- theme
    public static readonly Color BG = Color.FromArgb(17, 20, 26);
    /// <summary>
    /// Dark palette used across every page; the fields are public and static, so other types can
    /// read them too.
    /// </summary>
    public static readonly Color PANEL = Color.FromArgb(25, 29, 38);
    public static readonly Color PANEL2 = Color.FromArgb(32, 37, 48);
    public static readonly Color INK = Color.FromArgb(235, 238, 245);
    public static readonly Color DIM = Color.FromArgb(148, 155, 170);
    public static readonly Color ACCENT = Color.FromArgb(251, 146, 60);
    public static readonly Color ACCENT2 = Color.FromArgb(253, 186, 116);
    public static readonly Color WARN = Color.FromArgb(250, 204, 21);
    public static readonly Color DANGER = Color.FromArgb(248, 113, 113);
    public static readonly Color GOOD = Color.FromArgb(52, 211, 153);

    /// <summary>
    /// Eight fill colours for folder blocks; DrawNode picks one from the hash of the folder name
    /// modulo the array length, so within a run the same name gets the same hue.
    /// </summary>
    static readonly Color[] HUES = new[] {
        Color.FromArgb(251,146,60), Color.FromArgb(96,165,250), Color.FromArgb(52,211,153),
        Color.FromArgb(167,139,250), Color.FromArgb(244,114,182), Color.FromArgb(250,204,21),
        Color.FromArgb(45,212,191), Color.FromArgb(248,113,113)
    };

    // ----------------------------------------------------------------- state
    Label lblPageTitle = new Label();
    Label lblStatus = new Label();
    Label lblTrial = new Label();
    Panel nav = new Panel(), content = new Panel();
    /// <summary>
    /// Page captions, indexed the same way as pages and navBtns; SelectPage relies on index 2 being
    /// Changes and 3 being Clean, and the last entry is the Pro page that the trial label and the
    /// Clean gate jump to.
    /// </summary>
    readonly string[] PAGES = { "Scan", "Biggest files", "Changes", "Clean", "Get Pro" };
    Button[] navBtns;
    /// <summary>
    /// Index of the page currently shown, written only by SelectPage.
    /// </summary>
    int page;

    /// <summary>
    /// When set before the form is shown, OnShown starts a scan at once, of DemoPath if that folder
    /// exists, otherwise of the folder box text.
    /// </summary>
    public bool DemoMode;
    public string DemoPath;

    // scan page
    List<ScopeNode> crumbs = new List<ScopeNode>();
    FlowLayoutPanel presets = new FlowLayoutPanel();
    TextBox tbFolder = new TextBox();
    Button btnBrowse = new Button(), btnScan = new Button();
    Panel treemap = new DoublePanel(), crumbBar = new Panel();
    TextBox log = new TextBox();
    GlowBar progBar = new GlowBar { Indeterminate = true };

    // scan data
    CancellationTokenSource cts;
    /// <summary>
    /// Set and cleared on the UI thread by StartScan and its completion callback; while true,
    /// StartScan refuses a second scan.
    /// </summary>
    volatile bool scanning;
    /// <summary>
    /// root is the whole tree from the last scan; zoomRoot is the node currently filling the
    /// treemap, either root or a folder below it reached by clicking.
    /// </summary>
    ScopeNode root, zoomRoot;
    string scanRoot;
    /// <summary>
    /// Node under the mouse; DrawNode outlines it and PaintTreemap describes it in the status
    /// label.
    /// </summary>
    ScopeNode hover;
    /// <summary>
    /// Replaced for each scan and handed to Scanner.Scan on the worker thread; the UI timer only
    /// reads its Files, Bytes and Current values.
    /// </summary>
    ScanProgress prog;
    System.Windows.Forms.Timer progTimer;
    Font progFont = new Font("Segoe UI", 8.5f);
    Stopwatch scanSw;

    // scan page (also holds the progress line)
    Panel scanPage;

    // big files page
    ListView lvBig = new ListView();

    // changes page
    ListView lvChanges = new ListView();
    /// <summary>
    /// Folder path to size from the previous scan of the same folder, loaded just before the new
    /// run is saved; null when no history existed for that path.
    /// </summary>
    Dictionary<string, long> lastScanMap;
    Label lblChanges = new Label();

    // clean page
    FlowLayoutPanel cleanList = new FlowLayoutPanel();

    // pro page
    TextBox tbEmail = new TextBox(), tbKey = new TextBox();
    Label lblProStatus = new Label();

    /// <summary>
    /// One slot per entry in PAGES, filled by AddPage from the Build calls in the constructor.
    /// </summary>
    Control[] pages = new Control[5];

    public MainForm() {
        Text = "SizeScope — see what's eating your disk";
        ClientSize = new Size(1180, 760);
        MinimumSize = new Size(980, 620);
        BackColor = BG;
        ForeColor = INK;
        Font = new Font("Segoe UI", 9.5f);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        StartPosition = FormStartPosition.CenterScreen;
        BuildNav();
        BuildHeader();
        BuildScanPage();
        BuildBigPage();
        BuildChangesPage();
        BuildCleanPage();
        BuildProPage();
        // Runs last because it touches navBtns and every page built above.
        SelectPage(0);
    }

    // ============================================================
    //  Layout (squarified treemap), after Bruls/Huijsen/Wijk (2000).
    // ============================================================
    readonly Dictionary<ScopeNode, Rectangle> rectFor = new Dictionary<ScopeNode, Rectangle>();
    /// <summary>
    /// rectFor maps each laid-out node to its pixel rectangle from the most recent paint, and
    /// hit-testing reads it between paints; tmpArea holds each child's target area in square pixels
    /// while Squarify is working.
    /// </summary>
    readonly Dictionary<ScopeNode, double> tmpArea = new Dictionary<ScopeNode, double>();

    static double Area(RectangleF r) { return (double)r.Width * r.Height; }
    /// <summary>
    /// Returns the worst aspect ratio the row would have with nextArea added, laid along a side of
    /// the given length: max(side²·max/sum², sum²/(side²·min)). Passing 0 measures the row as it
    /// is. Example: side 10 and areas 50 and 50 give sum 100, so max(100·50/10000, 10000/(100·50))
    /// = max(0.5, 2) = 2; a value of 1 means perfect squares.
    /// </summary>
    double Worst(List<ScopeNode> row, double nextArea, double side) {
        double sum = 0, max = 0, min = double.MaxValue;
        foreach (ScopeNode c in row) { double a = tmpArea[c]; sum += a; if (a > max) max = a; if (a < min) min = a; }
        if (nextArea > 0) { sum += nextArea; if (nextArea > max) max = nextArea; if (nextArea < min) min = nextArea; }
        // A zero side or a zero-area item returns MaxValue, so that candidate never compares as
        // better.
        if (side <= 0 || min <= 0) return double.MaxValue;
        double s2 = side * side;
        return Math.Max(s2 * max / (sum * sum), sum * sum / (s2 * min));
    }
    /// <summary>
    /// Lays the row out as one strip against the left edge when bounds is at least as wide as tall,
    /// otherwise against the top. The strip's thickness is the row's total area divided by the edge
    /// it runs along, and each item's length is its area over that thickness. The leftover
    /// rectangle is returned. Example: bounds 200×100 with areas 4000 and 2000 give a 60-wide
    /// column holding pieces 66.7 and 33.3 tall, leaving 140×100 starting at x+60.
    /// </summary>
    RectangleF LayoutRow(List<ScopeNode> row, RectangleF bounds) {
        double sum = 0; foreach (ScopeNode c in row) sum += tmpArea[c];
        bool horiz = bounds.Width >= bounds.Height;
        float thickness = (float)(sum / (horiz ? bounds.Height : bounds.Width));
        float pos = 0;
        foreach (ScopeNode c in row) {
            float len = (float)(tmpArea[c] / thickness);
            RectangleF r = horiz
                ? new RectangleF(bounds.X, bounds.Y + pos, thickness, len)
                : new RectangleF(bounds.X + pos, bounds.Y, len, thickness);
            // Stored rounded to whole pixels; Squarify later reads these integer rectangles back
            // as the bounds for each child's own children.
            rectFor[c] = Rectangle.Round(r);
            pos += len;
        }
        return horiz
            ? new RectangleF(bounds.X + thickness, bounds.Y, bounds.Width - thickness, bounds.Height)
            : new RectangleF(bounds.X, bounds.Y + thickness, bounds.Width, bounds.Height - thickness);
    }

    // ============================================================
    //  UI pages
    // ============================================================
    void BuildNav() {
        nav.Dock = DockStyle.Left; nav.Width = 190; nav.BackColor = PANEL;
        var logo = new Label {
            Text = "◉ SizeScope", Font = new Font("Segoe UI", 15, FontStyle.Bold),
            ForeColor = ACCENT, Dock = DockStyle.Top, Height = 64, TextAlign = ContentAlignment.MiddleCenter
        };
        nav.Controls.Add(logo);
        navBtns = new Button[PAGES.Length];
        // Buttons are created from last to first. idx copies i because every lambda in a for loop
        // shares the one loop variable; without the copy, all buttons would see its final value.
        for (int i = PAGES.Length - 1; i >= 0; i--) {
            var b = new Button {
                Text = "   " + PAGES[i], Dock = DockStyle.Top, Height = 46,
                FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = DIM, BackColor = PANEL, Font = new Font("Segoe UI", 10)
            };
            b.FlatAppearance.BorderSize = 0;
            int idx = i;
            b.Click += (s, e) => SelectPage(idx);
            nav.Controls.Add(b);
            navBtns[i] = b;
        }
        Controls.Add(nav);
    }
    void BuildHeader() {
        var hdr = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = PANEL };
        var tbl = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
        lblPageTitle.Font = new Font("Segoe UI", 12, FontStyle.Bold); lblPageTitle.AutoSize = true;
        lblPageTitle.TextAlign = ContentAlignment.MiddleLeft; lblPageTitle.Dock = DockStyle.Fill;
        lblPageTitle.Padding = new Padding(18, 0, 0, 0);
        lblStatus.Dock = DockStyle.Fill; lblStatus.TextAlign = ContentAlignment.MiddleLeft; lblStatus.ForeColor = DIM;
        lblTrial.Dock = DockStyle.Fill; lblTrial.TextAlign = ContentAlignment.MiddleRight;
        lblTrial.ForeColor = WARN; lblTrial.Cursor = Cursors.Hand; lblTrial.Padding = new Padding(0,0,16,0);
        // Clicking the trial label opens the last page, the Pro page.
        lblTrial.Click += (s, e) => SelectPage(PAGES.Length - 1);
        tbl.Controls.Add(lblPageTitle, 0, 0);
        tbl.Controls.Add(lblStatus, 1, 0);
        tbl.Controls.Add(lblTrial, 2, 0);
        hdr.Controls.Add(tbl);
        Controls.Add(hdr);
        content.Dock = DockStyle.Fill;
        Controls.Add(content);
        // Brought to the front so that, as the Fill control, it is docked last and takes only the
        // space the nav and header leave.
        content.BringToFront();
    }
    /// <summary>
    /// Pages start hidden; SelectPage makes exactly one visible.
    /// </summary>
    void AddPage(int i, Control c) { c.Dock = DockStyle.Fill; c.Visible = false; content.Controls.Add(c); pages[i] = c; }
    void SelectPage(int i) {
        page = i;
        // Shows only page i and highlights its nav button; unbuilt slots are skipped by the null
        // check.
        for (int k = 0; k < pages.Length; k++) { if (pages[k] != null) pages[k].Visible = (k == i); navBtns[k].BackColor = (k == i)? PANEL2:PANEL; navBtns[k].ForeColor = (k == i)? ACCENT:DIM; }
        lblPageTitle.Text = PAGES[i];
        // Changes and Clean are rebuilt on each visit, so they reflect the latest scan, trial
        // state and folder sizes.
        if (i == 2) RefreshChanges();
        if (i == 3) RefreshClean();
    }

    void BuildScanPage() {
        scanPage = new Panel { BackColor = BG };
        var top = new Panel { Dock = DockStyle.Top, Height = 108, BackColor = BG, Padding = new Padding(16, 10, 16, 0) };
        presets.Dock = DockStyle.Top; presets.Height = 40; presets.FlowDirection = FlowDirection.LeftToRight;
        presets.BackColor = BG;
        // The root of the system folder's drive, such as C:\. The system folder is empty under Mono,
        // and the separator added before taking the root makes that "/".
        AddPreset("This PC (C:\\)", Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System) + Path.DirectorySeparatorChar));
        // Falls back to the profile folder itself when no Downloads folder exists there.
        AddPreset("Downloads", KnownFolder("Downloads"));
        AddPreset("Documents", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
        AddPreset("Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        AddPreset("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        AddPreset("Videos", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
        top.Controls.Add(presets);

        var row = new Panel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(0, 10, 0, 0) };
        tbFolder.Dock = DockStyle.Fill; tbFolder.BackColor = PANEL2; tbFolder.ForeColor = INK;
        tbFolder.BorderStyle = BorderStyle.FixedSingle; tbFolder.Font = new Font("Segoe UI", 10);
        // The default scan target; a demo run uses it when DemoPath is missing.
        tbFolder.Text = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var rightBtns = new Panel { Dock = DockStyle.Right, Width = 300 };
        btnBrowse.Text = "Browse…"; StyleBtn(btnBrowse, PANEL2); btnBrowse.Width = 96; btnBrowse.Dock = DockStyle.Left;
        // The dialog opens at the current text and writes back only when the user presses OK.
        btnBrowse.Click += (s, e) => { using (var fb = new FolderBrowserDialog { SelectedPath = tbFolder.Text, ShowNewFolderButton = false })
            if (fb.ShowDialog(this) == DialogResult.OK) tbFolder.Text = fb.SelectedPath; };
        btnScan.Text = "📡 Scan this folder"; StyleBtn(btnScan, ACCENT); btnScan.ForeColor = Color.FromArgb(30, 20, 10);
        btnScan.Width = 190; btnScan.Dock = DockStyle.Right; btnScan.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        btnScan.Click += (s, e) => StartScan(tbFolder.Text);
        var spacer = new Panel { Width = 12, Dock = DockStyle.Left };
        rightBtns.Controls.Add(btnScan); rightBtns.Controls.Add(btnBrowse); rightBtns.Controls.Add(spacer);
        spacer.BringToFront(); btnBrowse.BringToFront();
        row.Controls.Add(tbFolder); row.Controls.Add(rightBtns);
        top.Controls.Add(row); row.BringToFront(); presets.BringToFront();
        scanPage.Controls.Add(top);

        crumbBar.Dock = DockStyle.Top; crumbBar.Height = 34; crumbBar.BackColor = BG;
        scanPage.Controls.Add(crumbBar);

        // The progress bar under the crumbs, shown only while scanning.
        progBar.Dock = DockStyle.Top; progBar.Height = 6; progBar.Visible = false;
        scanPage.Controls.Add(progBar);
        // Every 200 ms while a scan runs, the tick refreshes the status line from prog and the
        // elapsed time, and replaces the crumb bar with the path being scanned; RebuildCrumbs
        // restores the crumbs once the scan ends.
        progTimer = new System.Windows.Forms.Timer { Interval = 200 };
        progTimer.Tick += (s, e) => {
            if (prog == null) return;
            var el = scanSw.Elapsed;
            // Minutes are whole minutes and seconds are zero-padded, so 125 seconds shows as 2:05.
            lblStatus.Text = string.Format("Scanning — {0:N0} files · {1} found · {2}:{3:D2} elapsed",
                prog.Files, Fmt(prog.Bytes), (int)el.TotalMinutes, el.Seconds);
            string cur = prog.Current;
            // Long paths keep their last 90 characters behind an ellipsis; a 130-character path
            // loses its first 40.
            if (cur != null && cur.Length > 90) cur = "…" + cur.Substring(cur.Length - 90);
            // The replaced labels are disposed and every tick shares one font, so that a long scan
            // doesn't run out of window and GDI handles.
            foreach (var old in crumbBar.Controls.Cast<Control>().ToList()) old.Dispose();
            crumbBar.Controls.Clear();
            var cl = new Label { Text = "🔎 " + cur, ForeColor = DIM, AutoSize = true,
                                 Location = new Point(10, 8), Font = progFont };
            crumbBar.Controls.Add(cl);
        };

        treemap.Dock = DockStyle.Fill; treemap.BackColor = PANEL; treemap.Padding = new Padding(8);
        treemap.Paint += PaintTreemap;
        // Repaints only when the hovered node changes, so plain mouse movement inside one block
        // costs a hit test and nothing more.
        treemap.MouseMove += (s, e) => { var h = NodeAt(e.Location); if (h != hover) { hover = h; treemap.Invalidate(); } };
        treemap.MouseLeave += (s, e) => { hover = null; treemap.Invalidate(); };
        treemap.MouseClick += TreemapClick;
        // Brought forward so the Fill treemap docks after the top row, crumb bar and progress bar
        // have taken their edges.
        scanPage.Controls.Add(treemap); treemap.BringToFront();

        log.Dock = DockStyle.Bottom; log.Height = 84; log.Multiline = true; log.ReadOnly = true;
        log.BackColor = PANEL; log.ForeColor = DIM; log.BorderStyle = BorderStyle.None;
        log.ScrollBars = ScrollBars.Vertical;
        scanPage.Controls.Add(log);

        AddPage(0, scanPage);
    }
    void AddPreset(string label, string path) {
        var b = new Button { Text = label, AutoSize = true, Height = 30, FlatStyle = FlatStyle.Flat,
                             ForeColor = INK, BackColor = PANEL2, Margin = new Padding(0, 4, 8, 0), Padding = new Padding(10, 0, 10, 0) };
        b.FlatAppearance.BorderSize = 0;
        // The folder is checked when the button is clicked; a preset whose folder is missing does
        // nothing.
        b.Click += (s, e) => { if (Directory.Exists(path)) { tbFolder.Text = path; StartScan(path); } };
        presets.Controls.Add(b);
    }
    static string KnownFolder(string name) {
        string p = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string d = Path.Combine(p, name);
        return Directory.Exists(d) ? d : p;
    }

    void StartScan(string path) {
        // Refusing here keeps prog, cts and scanSw owned by a single running scan.
        if (scanning) { Log("Already scanning — one at a time."); return; }
        if (!Directory.Exists(path)) { Log("That folder doesn't exist: " + path); return; }
        scanning = true; scanRoot = path;
        // A new token source for each scan; its token goes to Scanner.Scan.
        cts = new CancellationTokenSource();
        prog = new ScanProgress();
        scanSw = Stopwatch.StartNew();
        progBar.Visible = true; progBar.SetRunning(true); progTimer.Start();
        btnScan.Text = "Scanning…"; btnScan.Enabled = false;
        lblStatus.Text = "Scanning " + path + " …";
        Log("Scanning " + path + " …");
        // The scan runs on a pool thread so the window stays responsive; every control update
        // happens in the BeginInvoke callback on the UI thread.
        ThreadPool.QueueUserWorkItem(_ => {
            ScopeNode r = null; string err = null;
            // Any exception from the scan is kept as a message and reported in place of a tree.
            try { r = Scanner.Scan(path, prog, cts.Token); }
            catch (Exception ex) { err = ex.Message; }
            BeginInvoke((Action)(() => {
                // The UI is reset before the error check, so a failed scan also re-enables the
                // button and hides the bar.
                progTimer.Stop(); progBar.SetRunning(false); progBar.Visible = false;
                scanning = false; btnScan.Enabled = true; btnScan.Text = "📡 Scan this folder";
                if (err != null) { Log("Scan failed: " + err); lblStatus.Text = "Scan failed"; return; }
                // keep previous scan for the "what grew" comparison
                lastScanMap = History.Has(path) ? History.Load(path) : null;
                // A new scan resets the zoom to the top and leaves a single home crumb.
                root = r; zoomRoot = r; crumbs.Clear(); crumbs.Add(r);
                RebuildCrumbs(); treemap.Invalidate();
                // The single largest file, used only for the log line below.
                var big = Scanner.BigFiles(r, 1).FirstOrDefault();
                lblStatus.Text = "Done — " + Fmt(r.Size) + " across " + CountFiles(r) + " files in " +
                                 scanSw.Elapsed.TotalSeconds.ToString("0.0") + "s";
                Log("Done: " + Fmt(r.Size) + " total. Biggest file: " +
                    (big == null ? "—" : big.Name + " (" + Fmt(big.Size) + ")"));
                Log("Click any block to zoom in. Right-click opens it in Explorer.");
                // Save runs after the Load above, so lastScanMap holds the earlier run and not
                // this one.
                History.Save(r);   // remember this run for later comparisons
                // Only the biggest-files list is refreshed here; Changes and Clean refresh when
                // they are next selected.
                RefreshBig();
            }));
        });
    }
    /// <summary>
    /// Counts file leaves recursively, with folders adding nothing themselves; a folder with two
    /// files and a subfolder holding one file gives 3.
    /// </summary>
    static int CountFiles(ScopeNode n) {
        int c = n.IsFile ? 1 : 0;
        foreach (var ch in n.Children) c += CountFiles(ch);
        return c;
    }

    // ============================================================
    //  Treemap rendering
    // ============================================================
    ScopeNode NodeAt(Point p) {
        // Nothing can be hit before the first scan finishes.
        if (zoomRoot == null) return null;
        return Hit(zoomRoot, p);
    }
    /// <summary>
    /// Depth-first search that returns the deepest node whose rectangle from the last paint
    /// contains the point, with the first matching child winning. Nodes that got no rectangle, such
    /// as zero-size or too-small ones, are never hit, and neither is anything under them.
    /// </summary>
    ScopeNode Hit(ScopeNode n, Point p) {
        Rectangle r;
        if (!rectFor.TryGetValue(n, out r) || !r.Contains(p)) return null;
        foreach (var c in n.Children) { var h = Hit(c, p); if (h != null) return h; }
        return n;
    }
    void TreemapClick(object s, MouseEventArgs e) {
        var n = NodeAt(e.Location);
        if (n == null) return;
        // Right-click on a file passes /select so Explorer opens its folder with the file
        // highlighted; a folder is opened directly. A failed launch is ignored.
        if (e.Button == MouseButtons.Right) {
            try { Process.Start("explorer.exe", n.IsFile ? "/select,\"" + n.Path + "\"" : "\"" + n.Path + "\""); } catch { }
            return;
        }
        // Every folder is drawn over by its children, so the block under the cursor is nearly
        // always a file or an empty folder: a left-click then zooms into the folder just below the
        // zoom root that holds it. Left-click zooms only into folders that have children.
        if (e.Button == MouseButtons.Left && n.Children.Count == 0)
            n = zoomRoot.Children.FirstOrDefault(c => c.Children.Count > 0 && rectFor.ContainsKey(c) && rectFor[c].Contains(e.Location)) ?? n;
        // Files and empty folders never become the zoom root, so zoomRoot always has children to
        // lay out.
        if (e.Button == MouseButtons.Left && !n.IsFile && n.Children.Count > 0) {
            zoomRoot = n; crumbs.Add(n); RebuildCrumbs(); treemap.Invalidate();
        }
    }
    /// <summary>
    /// One button per crumb from the scan root down to zoomRoot, with the last shown bold in the
    /// accent colour. x advances by each button's preferred width plus 18, and the separator is
    /// drawn inside that gap.
    /// </summary>
    void RebuildCrumbs() {
        crumbBar.Controls.Clear();
        int x = 10;
        for (int i = 0; i < crumbs.Count; i++) {
            var node = crumbs[i];
            var b = new Button {
                Text = (i == 0 ? "🏠 " : "") + node.Name, AutoSize = true, Height = 26,
                FlatStyle = FlatStyle.Flat, ForeColor = (i == crumbs.Count - 1) ? ACCENT : DIM, BackColor = (i == crumbs.Count - 1) ? PANEL2 : BG,
                Font = new Font("Segoe UI", 8.5f, i == crumbs.Count - 1 ? FontStyle.Bold : FontStyle.Regular)
            };
            b.FlatAppearance.BorderSize = 0; b.Location = new Point(x, 4);
            int idx = i;
            // Clicking crumb idx zooms back to it and drops the crumbs after it; with root › a ›
            // b, clicking a leaves root › a.
            b.Click += (s, e) => { zoomRoot = crumbs[idx]; crumbs = crumbs.Take(idx + 1).ToList(); RebuildCrumbs(); treemap.Invalidate(); };
            crumbBar.Controls.Add(b);
            x += b.PreferredSize.Width + 18;
            if (i < crumbs.Count - 1) { var sep = new Label { Text = "›", ForeColor = DIM, AutoSize = true, Location = new Point(x - 16, 6) }; crumbBar.Controls.Add(sep); }
        }
    }
    void PaintTreemap(object s, PaintEventArgs e) {
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(PANEL);
        // Layout is recomputed on every paint from the current client size, so resizing reflows
        // the map and rectFor never keeps nodes from an earlier zoom.
        rectFor.Clear();
        if (zoomRoot == null) { TextRenderer.DrawText(g, "Pick a folder above and hit “Scan this folder” — the map fills in with your files.", Font, treemap.ClientRectangle, DIM, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak); return; }
        var inner = treemap.ClientRectangle; inner.Inflate(-6, -6);
        LayoutNode(zoomRoot, inner);
        // zoomRoot is drawn at depth 0, so its visible children start at depth 1 for shading.
        DrawNode(g, zoomRoot, 0);
        // The hover text is updated only when the hovered node got a rectangle in this paint.
        if (hover != null && rectFor.ContainsKey(hover))
            lblStatus.Text = hover.Name + " — " + Fmt(hover.Size) + (hover.IsFile ? "" : "  (click to zoom)");
    }
    /// <summary>
    /// Records the node's rectangle, then subdivides only folders with children whose rectangle is
    /// at least 4×4 pixels. Zero-size children are dropped and the rest are sorted largest first,
    /// the order the squarified layout needs.
    /// </summary>
    void LayoutNode(ScopeNode node, RectangleF rect) {
        rectFor[node] = Rectangle.Round(rect);
        if (node.IsFile || node.Children.Count == 0 || rect.Width < 4 || rect.Height < 4) return;
        var kids = node.Children.Where(c => c.Size > 0).OrderByDescending(c => c.Size).ToList();
        long total = kids.Sum(c => c.Size);
        // A zero total would divide by zero in Squarify, so such a folder is left undivided.
        if (total <= 0) return;
        Squarify(kids, rect, total);
    }
    /// <summary>
    /// Scales each size to pixel area: in a 200×100 rectangle (20000 px²) with 1000 bytes in total,
    /// a 250-byte child gets 5000 px². Children are then packed greedily: the next one joins the
    /// current row while that does not make the row's worst ratio larger; otherwise the row is laid
    /// out and a new one starts in the leftover space.
    /// </summary>
    void Squarify(List<ScopeNode> kids, RectangleF rect, double total) {
        double totalArea = Area(rect);
        foreach (var c in kids) tmpArea[c] = c.Size / total * totalArea;
        var row = new List<ScopeNode>();
        int i = 0; RectangleF bounds = rect;
        while (i < kids.Count) {
            float side = Math.Min(bounds.Width, bounds.Height);
            // An empty row always takes the next child, so every pass of the loop makes progress.
            if (row.Count == 0 || Worst(row, tmpArea[kids[i]], side) <= Worst(row, 0, side)) { row.Add(kids[i]); i++; continue; }
            bounds = LayoutRow(row, bounds); row.Clear();
        }
        // Lays out the final row, which the loop never flushes.
        if (row.Count > 0) LayoutRow(row, bounds);
        // Recurses into each child using its rounded rectangle; children 2 pixels or less on a
        // side are not subdivided.
        foreach (var c in kids) { RectangleF cr = rectFor.ContainsKey(c) ? rectFor[c] : RectangleF.Empty; if (cr.Width > 2 && cr.Height > 2) LayoutNode(c, cr); }
    }
    /// <summary>
    /// zoomRoot itself is not painted, only its descendants, so it acts as the frame for the view.
    /// </summary>
    void DrawNode(Graphics g, ScopeNode n, int depth) {
        Rectangle r;
        if (!rectFor.TryGetValue(n, out r) || r.Width < 2 || r.Height < 2) return;
        if (n != zoomRoot) {
            // Files are coloured by extension and folders by the hash of their name.
            var baseCol = n.IsFile ? ColorForFile(n.Name) : HUES[Math.Abs(n.Name.GetHashCode()) % HUES.Length];
            // Deeper nodes get darker.
            var shade = Shade(baseCol, depth);
            var f = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1);
            // The corner radius is a fifth of the shorter side, capped at 7: a block 20 pixels
            // wide gets 4.
            float rad = Math.Max(0, Math.Min(7, Math.Min(f.Width, f.Height) / 5f));
            // The gradient runs from a lighter top to the base shade; Shade with depth -1 gives a
            // factor of 1.14, so a channel of 200 becomes 228 and anything that would pass 255 is
            // capped.
            using (var path = GlowBar.Round(f, rad))
            using (var br = new LinearGradientBrush(f, Shade(shade, -1), shade, LinearGradientMode.Vertical))
            using (var pen = new Pen(PANEL, 1.4f)) {
                g.FillPath(br, path); g.DrawPath(pen, path);
                // The hovered block gets an extra thick outline over its normal border.
                if (n == hover) { using (var hp = new Pen(ACCENT2, 2.2f)) g.DrawPath(hp, path); }
            }
            // Labels appear only on blocks wider than 46 and taller than 20 pixels. Blocks taller
            // than 38 also show the size on a second line, and the smaller font is used under 120
            // pixels wide.
            if (r.Width > 46 && r.Height > 20) {
                string label = n.Name;
                if (r.Height > 38) label = label + "\n" + Fmt(n.Size);
                using (var font = new Font("Segoe UI", r.Width > 120 ? 8.5f : 7.5f))
                    TextRenderer.DrawText(g, label, font,
                        new Rectangle(r.X + 4, r.Y + 3, r.Width - 8, r.Height - 6), Color.FromArgb(240, 240, 240),
                        TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);
            }
        }
        // Children are drawn after their parent, so they paint over it.
        if (!n.IsFile) foreach (var c in n.Children) DrawNode(g, c, depth + 1);
    }
    static Color ColorForFile(string name) {
        // The extension is lowercased, so .JPG matches .jpg; an unknown extension or none gives
        // grey.
        string ext = (Path.GetExtension(name) ?? "").ToLowerInvariant();
        if (new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".heic", ".webp" }.Contains(ext)) return Color.FromArgb(244, 114, 182);
        if (new[] { ".mp4", ".mov", ".mkv", ".avi", ".wmv" }.Contains(ext)) return Color.FromArgb(167, 139, 250);
        if (new[] { ".mp3", ".wav", ".flac", ".m4a" }.Contains(ext)) return Color.FromArgb(52, 211, 153);
        if (new[] { ".zip", ".rar", ".7z", ".iso" }.Contains(ext)) return Color.FromArgb(250, 204, 21);
        if (new[] { ".exe", ".msi", ".msix" }.Contains(ext)) return Color.FromArgb(248, 113, 113);
        if (new[] { ".pdf", ".docx", ".doc", ".xlsx", ".pptx", ".txt" }.Contains(ext)) return Color.FromArgb(96, 165, 250);
        return Color.FromArgb(148, 155, 170);
    }
    static Color Shade(Color c, int depth) {
        // The factor drops by 0.14 per level with a floor of 0.35: depth 2 gives 0.72, turning a
        // red of 251 into 180, and depth 5 or more gives 0.35.
        double f = Math.Max(0.35, 1.0 - depth * 0.14);
        return Color.FromArgb(c.A, Math.Min(255, (int)(c.R * f)), Math.Min(255, (int)(c.G * f)), Math.Min(255, (int)(c.B * f)));
    }

    // ============================================================
    //  Biggest files page
    // ============================================================
    void BuildBigPage() {
        var p = new Panel { BackColor = BG, Padding = new Padding(16) };
        var head = new Label { Text = "The 100 largest files in the last scan — the quickest wins for freeing space.",
            Dock = DockStyle.Top, Height = 40, ForeColor = DIM, Font = new Font("Segoe UI", 10) };
        lvBig.Dock = DockStyle.Fill; lvBig.View = View.Details; lvBig.FullRowSelect = true;
        lvBig.BackColor = PANEL; lvBig.ForeColor = INK; lvBig.BorderStyle = BorderStyle.None;
        lvBig.Columns.Add("File", 340); lvBig.Columns.Add("Size", 100); lvBig.Columns.Add("Folder", 520);
        // Double-click selects the file in Explorer using the node kept in the item's Tag.
        lvBig.DoubleClick += (s, e) => {
            if (lvBig.SelectedItems.Count == 0) return;
            var n = lvBig.SelectedItems[0].Tag as ScopeNode;
            if (n != null) try { Process.Start("explorer.exe", "/select,\"" + n.Path + "\""); } catch { }
        };
        p.Controls.Add(lvBig); p.Controls.Add(head);
        AddPage(1, p);
    }
    /// <summary>
    /// Rebuilt after each scan with up to 100 rows from Scanner.BigFiles; the Tag keeps the node
    /// for the double-click handler.
    /// </summary>
    void RefreshBig() {
        lvBig.Items.Clear();
        if (root == null) return;
        foreach (var n in Scanner.BigFiles(root, 100)) {
            var it = new ListViewItem(n.Name); it.SubItems.Add(Fmt(n.Size)); it.SubItems.Add(Path.GetDirectoryName(n.Path));
            it.Tag = n; lvBig.Items.Add(it);
        }
    }

    // ---------------------------------------------------------- changes page
    void BuildChangesPage() {
        var p = new Panel { BackColor = BG, Padding = new Padding(16) };
        lblChanges.Text = "Scan the same folder twice and this page shows which folders grew or shrank — the “what filled my disk this week?” answer.";
        lblChanges.Dock = DockStyle.Top; lblChanges.Height = 44; lblChanges.ForeColor = DIM; lblChanges.Font = new Font("Segoe UI", 10);
        lvChanges.Dock = DockStyle.Fill; lvChanges.View = View.Details; lvChanges.FullRowSelect = true;
        lvChanges.BackColor = PANEL; lvChanges.ForeColor = INK; lvChanges.BorderStyle = BorderStyle.None;
        lvChanges.Columns.Add("Folder", 560); lvChanges.Columns.Add("Change", 140); lvChanges.Columns.Add("Now", 120);
        p.Controls.Add(lvChanges); p.Controls.Add(lblChanges);
        AddPage(2, p);
    }
    void RefreshChanges() {
        lvChanges.Items.Clear();
        // The gate comes first: without Pro or trial days left, nothing is listed even when
        // comparison data exists.
        if (!ProFeatures()) { lblChanges.Text = "Growth tracking is a Pro feature — every scan still works, but Pro remembers previous scans and shows what changed."; return; }
        lblChanges.Text = "Scan the same folder twice and this page shows which folders grew or shrank.";
        // Needs both a current tree and a map loaded from history for this folder.
        if (root == null || lastScanMap == null) { lblChanges.Text = "No comparison yet — this page fills in after your second scan of the same folder."; return; }
        ShowChangeRows(root, lastScanMap);
    }
    /// <summary>
    /// Walks folders with an explicit stack; file nodes are neither listed nor descended. Each
    /// folder's change is its size now minus its size before, looked up by full path, and a folder
    /// absent from the earlier map counts its whole size as growth.
    /// </summary>
    void ShowChangeRows(ScopeNode current, Dictionary<string, long> before) {
        var rows = new List<Tuple<string, long, long>>();
        var stack = new Stack<ScopeNode>(); stack.Push(current);
        while (stack.Count > 0) {
            var n = stack.Pop();
            if (!n.IsFile) {
                long old;
                bool ok = before.TryGetValue(n.Path, out old); long delta = n.Size - (ok ? old : 0);
                // The threshold is strictly more than 4 MiB (4,194,304 bytes): a folder growing
                // from 10 MB to 13 MB is left out, one growing from 3 MB to 10 MB is listed.
                if (Math.Abs(delta) > 4L * 1024 * 1024) rows.Add(Tuple.Create(n.Path, delta, n.Size));
                foreach (var c in n.Children) stack.Push(c);
            }
        }
        // Keeps the 60 largest changes by magnitude, growth and shrinkage alike.
        foreach (var row in rows.OrderByDescending(t => Math.Abs(t.Item2)).Take(60)) {
            var it = new ListViewItem(row.Item1);
            // The sign is written separately from the magnitude, so a delta of -5242880 shows as
            // "−5.0 MB".
            it.SubItems.Add((row.Item2 >= 0 ? "+" : "−") + Fmt(Math.Abs(row.Item2)));
            it.SubItems.Add(Fmt(row.Item3));
            // Growth is drawn in the light accent colour and shrinkage in green.
            it.ForeColor = row.Item2 >= 0 ? ACCENT2 : GOOD;
            lvChanges.Items.Add(it);
        }
        if (rows.Count == 0) lblChanges.Text = "Compared to the previous scan: nothing grew or shrank by more than 4 MB.";
        else lblChanges.Text = "Compared to the previous scan of " + current.Name + " — orange grew, green shrank:";
    }

    // ---------------------------------------------------------- clean page
    void BuildCleanPage() {
        var p = new Panel { BackColor = BG, Padding = new Padding(16) };
        var head = new Label { Text = "Places Windows loves to hide junk. Sizes are measured live — cleanup buttons are a Pro convenience.",
            Dock = DockStyle.Top, Height = 44, ForeColor = DIM, Font = new Font("Segoe UI", 10) };
        cleanList.Dock = DockStyle.Fill; cleanList.FlowDirection = FlowDirection.TopDown;
        cleanList.WrapContents = false; cleanList.AutoScroll = true;
        p.Controls.Add(cleanList); p.Controls.Add(head);
        AddPage(3, p);
    }
    /// <summary>
    /// Rows are recreated on each visit, and their sizes are measured again in the background.
    /// </summary>
    void RefreshClean() {
        cleanList.Controls.Clear();
        AddCleanRow("Your temp files", Path.GetTempPath(), "Windows and apps dump scratch files here. Safe to clear — anything in use is skipped.",
            dir => { long f = CleanDir(dir); Log("Temp cleared — freed " + Fmt(f) + "."); });
        AddCleanRow("Windows temp", @"C:\Windows\Temp", "System-level scratch files. Some may need admin rights; whatever can't move stays put.",
            dir => { long f = CleanDir(dir); Log("Windows temp cleared — freed " + Fmt(f) + "."); });
        // A null path marks the Recycle Bin row: it has no Open button and its size comes from the
        // shell.
        AddCleanRow("Recycle Bin", null, "Files you already deleted. Emptying it is permanent — there's no safety net here.",
            dir => { EmptyRecycleBin(); Log("Recycle Bin emptied."); });
    }
    void AddCleanRow(string title, string path, string desc, Action<string> onClean) {
        var box = new Panel { Width = 880, Height = 78, BackColor = PANEL, Margin = new Padding(0, 0, 0, 10) };
        var t = new Label { Text = title, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = INK, Location = new Point(14, 10), AutoSize = true };
        var d = new Label { Text = desc, ForeColor = DIM, Location = new Point(14, 34), Width = 640, Height = 36 };
        var size = new Label { Text = "measuring…", ForeColor = ACCENT2, Location = new Point(660, 12), AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
        var open = new Button { Text = "Open folder", Width = 100, Height = 30, Location = new Point(660, 38), FlatStyle = FlatStyle.Flat, ForeColor = INK, BackColor = PANEL2 };
        open.FlatAppearance.BorderSize = 0;
        if (path != null) open.Click += (s, e) => { try { Process.Start("explorer.exe", path); } catch { } };
        else open.Visible = false;
        var clean = new Button { Text = "Clean it", Width = 100, Height = 30, Location = new Point(768, 38), FlatStyle = FlatStyle.Flat,
                                  ForeColor = Color.FromArgb(30, 20, 10), BackColor = ACCENT, Font = new Font("Segoe UI", 9, FontStyle.Bold) };
        clean.FlatAppearance.BorderSize = 0;
        clean.Click += (s, e) => {
            // Without Pro features, the click jumps to the Pro page and explains why instead of
            // cleaning.
            if (!ProFeatures()) { SelectPage(PAGES.Length - 1); lblProStatus.Text = "One-click cleanup is a Pro feature — unlock to use it."; lblProStatus.ForeColor = WARN; return; }
            if (MessageBox.Show(this, "Clean " + title + "?", "SizeScope", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                // onClean receives the row's path, null for the Recycle Bin, and then the page is
                // rebuilt so the sizes are measured again.
                onClean(path); RefreshClean();
            }
        };
        box.Controls.Add(t); box.Controls.Add(d); box.Controls.Add(size); box.Controls.Add(open); box.Controls.Add(clean);
        cleanList.Controls.Add(box);
        // Sizes are measured on pool threads and written back through BeginInvoke: an existing
        // folder uses DirSize, a null path uses RecycleBinSize with -1 shown as a dash, and a
        // missing folder shows "not found".
        if (path != null && Directory.Exists(path)) {
            ThreadPool.QueueUserWorkItem(_ => { long len = DirSize(path); BeginInvoke((Action)(() => size.Text = Fmt(len))); });
        } else if (path == null) {
            ThreadPool.QueueUserWorkItem(_ => { long len = RecycleBinSize(); BeginInvoke((Action)(() => size.Text = len >= 0 ? Fmt(len) : "—")); });
        } else size.Text = "not found";
    }

    /// <summary>
    /// Sums file lengths under path using an explicit stack instead of recursion. Reparse points
    /// such as junctions and symbolic links are not followed, so linked trees are not counted or
    /// looped through. Files or folders that throw are skipped, so the result covers only what
    /// could be read.
    /// </summary>
    static long DirSize(string path) {
        long total = 0; var stack = new Stack<string>(); stack.Push(path);
        while (stack.Count > 0) {
            string dir = stack.Pop();
            try {
                foreach (var f in Directory.EnumerateFiles(dir)) { try { total += new FileInfo(f).Length; } catch { } }
                foreach (var d in Directory.EnumerateDirectories(dir)) { try { if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0) stack.Push(d); } catch { } }
            } catch { }
        }
        return total;
    }
    /// <summary>
    /// Deletes the files directly in path, then each subfolder recursively, skipping reparse
    /// points. The returned total counts only items whose delete call returned without throwing; a
    /// file in use throws and is skipped. A subfolder's size is measured before it is deleted.
    /// </summary>
    static long CleanDir(string path) {
        long freed = 0;
        try {
            foreach (var f in Directory.EnumerateFiles(path)) { try { long l = new FileInfo(f).Length; File.Delete(f); freed += l; } catch { } }
            foreach (var d in Directory.EnumerateDirectories(path)) { try { if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue; long l = DirSize(d); Directory.Delete(d, true); freed += l; } catch { } }
        } catch { }
        return freed;
    }

    /// <summary>
    /// Pack = 4 places i64Size right after the 4-byte cbSize, making the struct 20 bytes, which is
    /// the value cbSize reports to the shell.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }
    [DllImport("shell32.dll", EntryPoint = "SHQueryRecycleBin")]
    static extern int SHQueryRecycleBin(string pszRootPath, ref SHQUERYRBINFO p);
    [DllImport("shell32.dll", EntryPoint = "SHEmptyRecycleBin")]
    static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint dwFlags);

    static long RecycleBinSize() {
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO)) };
        // A null root path asks about the bins on all drives; 0 is S_OK, and any other result
        // returns -1.
        if (SHQueryRecycleBin(null, ref info) == 0) return info.i64Size;
        return -1;
    }
    /// <summary>
    /// The flags suppress the confirmation prompt, the progress UI and the sound; a null root
    /// empties the bins on all drives, and the returned HRESULT is not checked.
    /// </summary>
    static void EmptyRecycleBin() { SHEmptyRecycleBin(IntPtr.Zero, null, 0x0001 | 0x0002 | 0x0004); }

    // ---------------------------------------------------------- pro page
    const string LIC_SECRET = "LICENSE_SECRET_PLACEHOLDER";
    const string BUY_URL = "https://buy.stripe.com/PAYMENT_LINK_ID";
    /// <summary>
    /// Trial length in days, used by DaysLeft.
    /// </summary>
    const int TRIAL_DAYS = 30;

    void BuildProPage() {
        var p = new Panel { BackColor = BG, Padding = new Padding(30) };
        var title = new Label { Text = "SizeScope Pro — $9.99 once, yours forever", Font = new Font("Segoe UI", 16, FontStyle.Bold), ForeColor = INK, Dock = DockStyle.Top, Height = 50 };
        var desc = new Label { Text =
            "Every feature is free for your first 30 days. After that, scanning, the treemap,\n" +
            "and the biggest-files list keep working forever — Pro brings back the conveniences:\n\n" +
            "   •  Growth tracking — see which folders grew since your last scan\n" +
            "   •  One-click cleanup of temp files and the Recycle Bin\n" +
            "   •  Whatever we add next — Pro covers every future update\n\n" +
            "No subscription. No account. The key works offline on this PC.", ForeColor = DIM, Dock = DockStyle.Top, Height = 170, Font = new Font("Segoe UI", 10.5f) };
        var btn = new Button { Text = "Buy a Pro key — $9.99", Width = 220, Height = 40,
                               FlatStyle = FlatStyle.Flat, BackColor = ACCENT, ForeColor = Color.FromArgb(30, 20, 10),
                               Font = new Font("Segoe UI", 10, FontStyle.Bold), Dock = DockStyle.Top };
        btn.FlatAppearance.BorderSize = 0;
        // Opens the purchase address with the system's default handler; a failed launch is
        // ignored.
        btn.Click += (s, e) => { try { Process.Start(BUY_URL); } catch { } };

        var gap = new Panel { Dock = DockStyle.Top, Height = 24 };
        var form = new TableLayoutPanel { Dock = DockStyle.Top, Height = 130, ColumnCount = 2, Width = 560 };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var el = new Label { Text = "Email", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = DIM };
        var kl = new Label { Text = "License key", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = DIM };
        StyleInput(tbEmail); StyleInput(tbKey); tbEmail.Dock = DockStyle.Fill; tbKey.Dock = DockStyle.Fill;
        var act = new Button { Text = "Activate", Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = ACCENT, ForeColor = Color.FromArgb(30, 20, 10), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        act.FlatAppearance.BorderSize = 0;
        act.Click += (s, e) => ActivatePro();
        form.Controls.Add(el, 0, 0); form.Controls.Add(tbEmail, 1, 0);
        form.Controls.Add(kl, 0, 1); form.Controls.Add(tbKey, 1, 1);
        form.Controls.Add(new Label(), 0, 2); form.Controls.Add(act, 1, 2);
        lblProStatus.Dock = DockStyle.Top; lblProStatus.Height = 40; lblProStatus.ForeColor = DIM; lblProStatus.Font = new Font("Segoe UI", 9.5f);
        p.Controls.Add(lblProStatus); p.Controls.Add(form); p.Controls.Add(gap); p.Controls.Add(btn); p.Controls.Add(desc); p.Controls.Add(title);
        AddPage(4, p);
        // Kept in a field so RefreshTrialUI can disable Activate once Pro is active.
        btnActivate = act;
    }
    Button btnActivate;
    static void StyleInput(TextBox t) { t.BackColor = PANEL2; t.ForeColor = INK; t.BorderStyle = BorderStyle.FixedSingle; t.Font = new Font("Segoe UI", 10); }
    static void StyleBtn(Button b, Color bg) { b.FlatStyle = FlatStyle.Flat; b.BackColor = bg; b.ForeColor = INK; b.FlatAppearance.BorderSize = 0; b.Height = 32; }

    // ------------------------------------------------------ licensing / trial
    static DateTime FirstRun() {
        // Reads the first-run date from a registry value and from a file, each stored as ticks
        // XORed with the same constant, and keeps the earlier of the two, so removing one copy
        // does not restart the trial. A value that is missing or fails to parse is skipped. When
        // neither copy can be read, now becomes the first run and is written to both places.
        var dates = new List<DateTime>();
        try { using (var k = Registry.CurrentUser.OpenSubKey(@"Software\SizeScope"))
                if (k != null && k.GetValue("fr") != null) dates.Add(new DateTime(long.Parse(k.GetValue("fr").ToString()) ^ 99344109427290L)); } catch { }
        string df = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SizeScope", "fr.dat");
        try { if (File.Exists(df)) dates.Add(new DateTime(long.Parse(File.ReadAllText(df).Trim()) ^ 99344109427290L)); } catch { }
        DateTime f = dates.Count == 0 ? DateTime.Now : dates.Min();
        if (dates.Count == 0) {
            string val = (f.Ticks ^ 99344109427290L).ToString();
            try { using (var k = Registry.CurrentUser.CreateSubKey(@"Software\SizeScope")) k.SetValue("fr", val); } catch { }
            try { Directory.CreateDirectory(Path.GetDirectoryName(df)); File.WriteAllText(df, val); } catch { }
        }
        return f;
    }
    /// <summary>
    /// Days are truncated: 29.9 days after first run counts as 29, leaving 1; at 30.0 this returns
    /// 0 and ProFeatures fails unless Pro is active.
    /// </summary>
    int DaysLeft() { return TRIAL_DAYS - (int)((DateTime.Now - FirstRun()).TotalDays); }
    /// <summary>
    /// Recomputes the expected key from the stored email on every call; a missing subkey, a missing
    /// value or any exception means not Pro.
    /// </summary>
    bool IsPro() {
        try {
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\SizeScope")) {
                string email = k == null ? null : k.GetValue("em") as string;
                string key = k == null ? null : k.GetValue("ky") as string;
                return email != null && key != null && CheckKey(email, key);
            }
        } catch { return false; }
    }
    /// <summary>
    /// The single gate used by the Changes page and the cleanup buttons.
    /// </summary>
    bool ProFeatures() { return IsPro() || DaysLeft() > 0; }

    /// <summary>
    /// HMAC-SHA256, keyed with LIC_SECRET, over the trimmed, lowercased email plus "|ssp1", so case
    /// and surrounding spaces in the email don't change the key. The digest is read 5 bits at a
    /// time from the most significant end, each group indexing a 32-symbol alphabet that leaves out
    /// I, O, 0 and 1; 12 symbols use 60 bits, which come from the first 8 bytes.
    /// </summary>
    static string ExpectedKey(string email) {
        using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(LIC_SECRET))) {
            byte[] m = h.ComputeHash(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant() + "|ssp1"));
            // base32-ish, 12 chars, grouped 4-4-4
            var sb = new StringBuilder();
            string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            int bits = 0, val = 0; int count = 0;
            foreach (byte b in m) {
                val = (val << 8) | b; bits += 8;
                // The first byte gives 8 bits, so one symbol comes from its top 5 and 3 bits
                // remain; the second byte raises that to 11, giving two symbols with 1 bit left.
                // Only the low bits of val are read after the shift, so high bits lost as val
                // grows past an int don't change the symbols.
                while (bits >= 5 && count < 12) { bits -= 5; sb.Append(chars[(val >> bits) & 31]); count++; }
                if (count >= 12) break;
            }
            string s = sb.ToString(0, 12);
            // Grouped as SSP-XXXX-XXXX-XXXX.
            return "SSP-" + s.Substring(0, 4) + "-" + s.Substring(4, 4) + "-" + s.Substring(8, 4);
        }
    }
    static bool CheckKey(string email, string key) {
        // The entered key is trimmed and uppercased and then compared ordinally ignoring case; the
        // email is normalised inside ExpectedKey.
        return string.Equals(ExpectedKey(email), (key ?? "").Trim().ToUpperInvariant(), StringComparison.OrdinalIgnoreCase);
    }
    void ActivatePro() {
        string email = (tbEmail.Text ?? "").Trim();
        string key = (tbKey.Text ?? "").Trim();
        // Both fields are required before any check.
        if (email.Length == 0 || key.Length == 0) { lblProStatus.Text = "Enter the email you used at checkout and the key."; lblProStatus.ForeColor = WARN; return; }
        if (!CheckKey(email, key)) { lblProStatus.Text = "That key doesn't match this email — double-check for typos (the key looks like SSP-XXXX-XXXX-XXXX)."; lblProStatus.ForeColor = DANGER; return; }
        // Both values are stored normalised; IsPro re-derives and compares them on each call, and
        // a failed registry write is swallowed.
        try { using (var k = Registry.CurrentUser.CreateSubKey(@"Software\SizeScope")) { k.SetValue("em", email.ToLowerInvariant()); k.SetValue("ky", key.ToUpperInvariant()); } } catch { }
        // RefreshTrialUI re-reads the registry, so the label switches to Pro only if the values
        // above were written.
        RefreshTrialUI();
        lblProStatus.Text = "Pro activated — thank you!"; lblProStatus.ForeColor = ACCENT;
        Log("Pro license activated for " + email + ".");
    }

    /// <summary>
    /// The trial label is set once the window is first shown, then a demo scan starts if DemoMode
    /// is on.
    /// </summary>
    protected override void OnShown(EventArgs e) { base.OnShown(e); RefreshTrialUI();
        if (DemoMode) StartScan(DemoPath != null && Directory.Exists(DemoPath) ? DemoPath : tbFolder.Text); }
    void RefreshTrialUI() {
        // Once Pro is active, the email, key and Activate controls are disabled, and the trial
        // countdown is skipped.
        if (IsPro()) { lblTrial.Text = "⭐  Pro"; lblTrial.ForeColor = ACCENT; lblProStatus.Text = "Pro is active on this PC — thank you!"; lblProStatus.ForeColor = ACCENT;
            tbEmail.Enabled = tbKey.Enabled = btnActivate.Enabled = false; return; }
        int d = DaysLeft();
        // Uses the singular for exactly one day, as in "1 day left".
        if (d > 0) { lblTrial.Text = "Pro trial — " + d + " day" + (d == 1 ? "" : "s") + " left"; lblTrial.ForeColor = WARN; }
        else { lblTrial.Text = "Trial ended — unlock Pro"; lblTrial.ForeColor = DANGER; }
    }

    // ============================================================
    //  Helpers
    // ============================================================
    void Log(string m) { if (log.IsDisposed) return; log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + m + Environment.NewLine); }
    /// <summary>
    /// Binary units with one decimal: 1536 gives "1.5 KB", 5368709120 gives "5.0 GB", and anything
    /// under 1024 prints exactly, such as "512 B".
    /// </summary>
    static string Fmt(long b) {
        if (b >= 1073741824L) { double x = b / 1073741824.0; return x.ToString("0.0") + " GB"; }
        if (b >= 1048576L) { double x = b / 1048576.0; return x.ToString("0.0") + " MB"; }
        if (b >= 1024) return (b / 1024.0).ToString("0.0") + " KB";
        return b + " B";
    }
}

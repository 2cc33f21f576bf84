using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The folder sizes of the last scan of each root, kept so the Changes page can compare a new
/// scan with it, also after a restart. Each root has one plain-text file under
/// LocalApplicationData\SizeScope, beside fr.dat, with a line per folder: its size, a tab and its
/// path.
/// </summary>
public static class History
{
    static string FileFor(string path) {
        // The file is named from a hash of the root path, so any path gives a valid file name.
        using (var h = SHA256.Create()) {
            string hex = BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(path)), 0, 16).Replace("-", "");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SizeScope", "scan-" + hex + ".txt");
        }
    }
    public static bool Has(string path) { return File.Exists(FileFor(path)); }
    public static Dictionary<string, long> Load(string path) {
        var map = new Dictionary<string, long>();
        foreach (var line in File.ReadAllLines(FileFor(path), Encoding.UTF8)) {
            // The path is everything after the first tab, so tabs inside a path survive.
            int tab = line.IndexOf('\t'); long size;
            if (tab > 0 && long.TryParse(line.Substring(0, tab), out size)) map[line.Substring(tab + 1)] = size;
        }
        return map;
    }
    /// <summary>
    /// Replaces the stored scan of root.Path with this one. Only folders are kept, since Changes
    /// compares folders alone. A failed write is skipped, as FirstRun does, and leaves the older scan.
    /// </summary>
    public static void Save(ScopeNode root) {
        var lines = new List<string>(); var stack = new Stack<ScopeNode>(); stack.Push(root);
        while (stack.Count > 0) {
            var n = stack.Pop();
            if (n.IsFile) continue;
            lines.Add(n.Size + "\t" + n.Path);
            foreach (var c in n.Children) stack.Push(c);
        }
        string f = FileFor(root.Path);
        try { Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllLines(f, lines, Encoding.UTF8); } catch { }
    }
}

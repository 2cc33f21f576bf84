using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

/// <summary>
/// One file or folder of a scan. A folder's Size is the sum of its children's. Children is empty,
/// never null, for files and empty folders.
/// </summary>
public class ScopeNode
{
    public string Name, Path;
    public long Size;
    public bool IsFile;
    public List<ScopeNode> Children = new List<ScopeNode>();
}

/// <summary>
/// Written by the scan's pool thread and read by the UI timer every 200 ms.
/// </summary>
public class ScanProgress
{
    public volatile int Files;
    public long Bytes;
    public volatile string Current;
}

public static class Scanner
{
    /// <summary>
    /// The whole tree under path, with the same rules as MainForm.DirSize: reparse points such as
    /// junctions and symbolic links are not followed, and unreadable files and folders are skipped.
    /// The root's Path is path exactly, since History keys on it. A cancelled token throws.
    /// </summary>
    public static ScopeNode Scan(string path, ScanProgress prog, CancellationToken token) {
        // DirectoryInfo.Name is the folder's name, or the whole path for a root such as "/" or C:\.
        return ScanDir(new DirectoryInfo(path), path, prog, token);
    }
    static ScopeNode ScanDir(DirectoryInfo dir, string path, ScanProgress prog, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        prog.Current = path;
        var node = new ScopeNode { Name = dir.Name, Path = path };
        try {
            foreach (var f in dir.EnumerateFiles()) {
                try {
                    var c = new ScopeNode { Name = f.Name, Path = f.FullName, Size = f.Length, IsFile = true };
                    node.Children.Add(c); node.Size += c.Size; prog.Files++; prog.Bytes += c.Size;
                } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            foreach (var d in dir.EnumerateDirectories()) {
                if ((d.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                var c = ScanDir(d, d.FullName, prog, token);
                node.Children.Add(c); node.Size += c.Size;
            }
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return node;
    }

    /// <summary>
    /// The n largest files under root, largest first.
    /// </summary>
    public static List<ScopeNode> BigFiles(ScopeNode root, int n) {
        var files = new List<ScopeNode>(); var stack = new Stack<ScopeNode>(); stack.Push(root);
        while (stack.Count > 0) { var x = stack.Pop(); if (x.IsFile) files.Add(x); foreach (var c in x.Children) stack.Push(c); }
        return files.OrderByDescending(f => f.Size).Take(n).ToList();
    }
}

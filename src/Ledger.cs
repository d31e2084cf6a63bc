/*
 * Holds the paths of the entries JSON file and the strip-side file inside one folder, and loads or
 * saves the whole entry list as a single document. Nothing is cached, so each Load reads the disk
 * again.
 */
using System.Collections.Generic;
using System.IO;

/// <summary>
/// このPCの予定と To Do を置くファイル。設定や同期の状態も同じフォルダに置く。
/// </summary>
sealed class Ledger
{
    readonly string path;
    public readonly string FolderPath;
    /// <summary>
    /// タスクバーの帯を置く側（"Left" か "Right"）を書くファイル。
    /// </summary>
    public readonly string MiniSidePath;

    public Ledger(string folder)
    {
        FolderPath = folder;
        path = Path.Combine(folder, "entries.json");
        MiniSidePath = Path.Combine(folder, "mini-side.txt");
    }

    public bool Exists { get { return File.Exists(path); } }

    /// <summary>
    /// 無ければ空の一覧。読めなければ例外をそのまま投げる。
    /// </summary>
    public List<Entry> Load()
    {
        // A missing file counts as a fresh start, so the first run gets an empty list instead of
        // an error.
        if (!File.Exists(path)) return new List<Entry>();
        return Json.Read<List<Entry>>(File.ReadAllBytes(path));
    }

    /// <summary>
    /// 一覧をまるごと書く。失敗しても前のファイルが残る。
    /// </summary>
    public void Save(List<Entry> list)
    {
        Json.Save(path, Json.Write(list));
    }
}

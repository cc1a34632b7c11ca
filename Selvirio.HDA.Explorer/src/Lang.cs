/*
 * Keeps one shared language flag that T uses to pick Chinese or English text; Load reads it from a
 * per-tool file, Save writes it back, and file errors are ignored.
 */
using System;
using System.IO;

// 双语开关：状态存 %LocalAppData%\Selvirio\<tool>.lang，跨重启记忆用户上次语言。
internal static class Lang
{
    public static bool En;

    public static string T(string zh, string en) { return En ? en : zh; }

    public static void Load(string tool)
    {
        try
        {
            string f = FileOf(tool);
            // Trim accepts a trailing newline; other content, even "EN", selects Chinese, and a
            // missing file leaves En unchanged.
            if (File.Exists(f)) En = File.ReadAllText(f).Trim() == "en";
        }
        catch { }
    }

    public static void Save(string tool)
    {
        try
        {
            string f = FileOf(tool);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, En ? "en" : "zh");
        }
        catch { }
    }

    private static string FileOf(string tool)
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selvirio", tool + ".lang");
    }
}

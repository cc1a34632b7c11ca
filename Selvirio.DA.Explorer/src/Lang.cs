/*
 * Keeps one shared language flag that T reads to choose Chinese or English text, and loads or
 * saves it in a per-tool file under local application data.
 */
using System;
using System.IO;

/// <summary>全局中英切换：静态类，所有工具共用 Lang.T("中文","English")。
/// 语言持久化到 %LocalAppData%\Selvirio\{工具}.lang，下次启动沿用。</summary>
internal static class Lang
{
    public static bool En;
    public static string T(string zh, string en) => En ? en : zh;

    public static void Load(string tool)
    {
        try
        {
            var f = FileOf(tool);
            // Only trimmed text exactly "en" selects English; a missing file leaves En unchanged,
            // and read errors are swallowed.
            if (File.Exists(f)) En = File.ReadAllText(f).Trim() == "en";
        }
        catch { }
    }
    public static void Save(string tool)
    {
        try
        {
            var f = FileOf(tool);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, En ? "en" : "zh");
        }
        catch { }
    }
    private static string FileOf(string tool) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selvirio", tool + ".lang");
}

/*
 * Where the workbench keeps its files and how it names itself: the program folder, the config file
 * beside the executable, and the output and log folders under it.
 */
namespace DorriTix.Core;

public static class Workbench
{
    public static string AppDir => AppDomain.CurrentDomain.BaseDirectory;

    public static string Version { get; } = typeof(Workbench).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static string AppTitle => "DorriTix 仓储工作台 v" + Version;

    public static string ConfigPath => Path.Combine(AppDir, "config.json");

    public static string OutputDir => Path.Combine(AppDir, "输出");

    public static string LogDir => Path.Combine(AppDir, "日志");
}

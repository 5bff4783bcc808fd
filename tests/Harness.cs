using System.Diagnostics;

namespace BelteTec.Tests;

// What a user sees after one run of the program: its console output and BelteTec.log, and the folder it ran in.
public record Run(string Dir, string Console, string Log)
{
    public string File(string name) => Path.Combine(Dir, name);
}

// Runs the built BelteTec.exe as its users run it: under Mono, in a folder of its own beside a config.ini.
public static class Harness
{
    public static readonly string Root = FindRoot();
    public static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    public static readonly string ExeDir = Path.Combine(Root, "src", "bin", Configuration, "net48");

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!System.IO.File.Exists(Path.Combine(dir.FullName, "BelteTec.sln")))
        {
            dir = dir.Parent!;
        }
        return dir.FullName;
    }

    // The shipped config.ini with the given key=value settings put over it; "key=" drops that key.
    public static Dictionary<string, string> Settings(params string[] settings)
    {
        var config = new Dictionary<string, string>();
        foreach (var line in System.IO.File.ReadAllLines(Path.Combine(ExeDir, "config.ini")).Concat(settings))
        {
            int at = line.IndexOf('=');
            config[line[..at]] = line[(at + 1)..];
        }
        return config;
    }

    public static string Config(params string[] settings) =>
        string.Concat(Settings(settings).Where(kv => kv.Value != "").Select(kv => kv.Key + "=" + kv.Value + "\n"));

    public static Run RunProgram(string config, Action<string> prepare = null)
    {
        var dir = Directory.CreateTempSubdirectory("beltetec-run-").FullName;
        foreach (var file in new[] { "BelteTec.exe", "Newtonsoft.Json.dll" })
        {
            System.IO.File.Copy(Path.Combine(ExeDir, file), Path.Combine(dir, file));
        }
        if (config != null)
        {
            System.IO.File.WriteAllText(Path.Combine(dir, "config.ini"), config);
        }
        prepare?.Invoke(dir);
        var start = new ProcessStartInfo("mono", "BelteTec.exe")
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment["MONO_IOMAP"] = "all";
        using var process = Process.Start(start)!;
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(300_000), "the program did not end");
        var log = Path.Combine(dir, "BelteTec.log");
        return new Run(dir, output.Result, System.IO.File.Exists(log) ? System.IO.File.ReadAllText(log) : "");
    }
}

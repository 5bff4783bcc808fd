/*
 * Starts the SqlServer and Api programs from stubs/ as child processes on fixed ports and waits
 * for each to print a line containing "listening". It gives tests a data file and a files folder
 * that the Api is pointed at when it starts, with Serve and SetVersion to rewrite them. Output
 * lines from both processes are collected in one locked list for OutputSince. Scalar and Count
 * query PostgreSQL directly with positional parameters.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Npgsql;

namespace BelteTec.Tests;

[CollectionDefinition("stand-ins")]
public class StandInsCollection : ICollectionFixture<StandIns> { }

// Starts the stand-ins of stubs/ on ports of their own for the tests, and reads PostgreSQL behind them.
public sealed class StandIns : IDisposable
{
    public const int SqlPort = 14331, ApiPort = 15081;
    public const string Key = "beltetec-local-key";
    /// <summary>
    /// DataFile and FilesDir live in a fresh temp folder per fixture and are passed to the Api
    /// process on its command line.
    /// </summary>
    public readonly string DataFile, FilesDir;
    /// <summary>
    /// Output lines from both child processes, added from the output event thread, so every read
    /// and write takes the lock.
    /// </summary>
    readonly List<string> apiOutput = new();
    readonly List<Process> processes = new();
    readonly string database;

    public StandIns()
    {
        var dir = Directory.CreateTempSubdirectory("beltetec-stubs-").FullName;
        DataFile = Path.Combine(dir, "data.json");
        FilesDir = Directory.CreateDirectory(Path.Combine(dir, "current")).FullName;
        // Written before Start, so the data file and version.txt already exist when the Api
        // process is handed their paths.
        Serve(Data());
        SetVersion(File.ReadAllText(Path.Combine(Harness.Root, "stubs", "Api", "current", "version.txt")));
        Start("SqlServer", $"--port {SqlPort}");
        Start("Api", $"--port {ApiPort} --data {DataFile} --files {FilesDir}");
        var ini = Harness.Settings();
        // No Port is given, so Npgsql's default port is used, not SqlPort.
        database = $"Host=127.0.0.1;Database={ini["database_name"]};Username={ini["database_user"]};Password={ini["database_password"]}";
    }

    /// <summary>
    /// Runs the built stub dll with dotnet and blocks until it prints "listening". If that takes
    /// longer than 60 seconds, every process started so far is killed and the test fails.
    /// </summary>
    void Start(string name, string options)
    {
        var dll = Path.Combine(Harness.Root, "stubs", name, "bin", Harness.Configuration, "net10.0", name + ".dll");
        var process = Process.Start(new ProcessStartInfo("dotnet", $"{dll} {options}") { RedirectStandardOutput = true })!;
        processes.Add(process);
        var ready = new TaskCompletionSource();
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (apiOutput) apiOutput.Add(e.Data);
            if (e.Data.Contains("listening")) ready.TrySetResult();
        };
        process.BeginOutputReadLine();
        if (!ready.Task.Wait(60_000))
        {
            Dispose();
            Assert.Fail(name + " stand-in did not start");
        }
    }

    /// <summary>
    /// Kill(true) also ends the child processes of each dotnet process.
    /// </summary>
    public void Dispose() => processes.ForEach(p => p.Kill(true));

    // The shipped config.ini pointed at these stand-ins, without the update check or the closing pause.
    public string Config(params string[] settings) => Harness.Config(new[]
    {
        $"api_url=http://127.0.0.1:{ApiPort}/api/v1",
        $"update_version_url=http://127.0.0.1:{ApiPort}/current/version.txt",
        $"update_url=http://127.0.0.1:{ApiPort}/current/sync.exe",
        $"database_host=127.0.0.1,{SqlPort}",
        "update_mode=false",
        "debug_mode=true",
    }.Concat(settings).ToArray());

    // A fresh copy of the shipped API data.
    public static JsonObject Data() => JsonNode.Parse(File.ReadAllText(Path.Combine(Harness.Root, "stubs", "Api", "data.json")))!.AsObject();

    /// <summary>
    /// Rewrites the whole data file. Tests call this before a run so the Api serves the new JSON.
    /// </summary>
    public void Serve(JsonObject data) => File.WriteAllText(DataFile, data.ToJsonString());

    public void SetVersion(string version) => File.WriteAllText(Path.Combine(FilesDir, "version.txt"), version);

    // The stand-ins' output lines since the given count (the API prints each status post it parses).
    public string[] OutputSince(int count)
    {
        // Output arrives on another thread, so the half-second wait gives lines printed at the end
        // of a run time to reach the list.
        Thread.Sleep(500);
        lock (apiOutput) return apiOutput.Skip(count).ToArray();
    }

    public int OutputCount { get { lock (apiOutput) return apiOutput.Count; } }

    // Drops everything the program made, so that the next run is a first one.
    public void ResetDatabase() => Scalar<object>("DROP SCHEMA IF EXISTS dbo CASCADE");

    /// <summary>
    /// Each unnamed parameter binds to $1, $2 and so on in order. A null or DBNull result becomes
    /// default(T), so a DROP gives null for object and an empty result gives 0 for long.
    /// </summary>
    public T Scalar<T>(string sql, params object[] values)
    {
        using var connection = new NpgsqlConnection(database);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (var value in values) command.Parameters.Add(new NpgsqlParameter { Value = value });
        var result = command.ExecuteScalar();
        return result is DBNull or null ? default : (T)Convert.ChangeType(result, typeof(T));
    }

    /// <summary>
    /// relation and where are pasted into the SQL as given, and only values are bound. The default
    /// where of true counts every row.
    /// </summary>
    public long Count(string relation, string where = "true", params object[] values) => Scalar<long>($"SELECT count(*) FROM {relation} WHERE {where}", values);
}

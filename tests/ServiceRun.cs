using System.Diagnostics;
using System.Text;
using Microsoft.Data.Sqlite;
using Xunit;

// The service and the stand-in use fixed ports and one log per directory: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceLVision.Tests;

/// <summary>
/// A fresh temporary directory in which the built service runs under mono-service, as it runs,
/// beside the SQL Server stand-in serving logistic.mdf in that directory.
/// </summary>
sealed class ServiceRun : IDisposable
{
    static readonly string Root = FindRoot();
    public readonly string Dir = Directory.CreateTempSubdirectory("lvision-").FullName + "/";
    Process server;

    static ServiceRun() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public string Ini => Path.Combine(Dir, "ServiceLVision.ini");
    public string Log => File.Exists(Dir + "ServiceLVision.log") ? File.ReadAllText(Dir + "ServiceLVision.log") : "";
    string Lock => Path.Combine(Dir, "ServiceLVision.lock");

    static string FindRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "src", "ServiceLVision.csproj"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    /// <summary>Starts the stand-in on a new logistic.mdf with the schema and this data script.</summary>
    public void Database(string data)
    {
        File.WriteAllText(Path.Combine(Dir, "data.sql"), data);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (string arg in new[] { "stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll", Dir + "logistic.mdf", "src/logistic.sql", Dir + "data.sql" })
            start.ArgumentList.Add(Path.Combine(Root, arg));
        server = Process.Start(start);
        Assert.StartsWith("Serving", server.StandardOutput.ReadLine());
    }

    public void WriteIni(string path, int interval) =>
        File.WriteAllText(Ini, $"[DB]\nDatabase=SQLEXPRESS\nServer=localhost\nPath={path}\nUser=sa\nPassword=x\nInterval={interval}\n");

    /// <summary>Writes an order file as the service reads it: Windows-1251 text.</summary>
    public void WriteOrder(string name, params string[] lines)
    {
        Directory.CreateDirectory(Dir + "in");
        File.WriteAllLines(Dir + "in/" + name, lines, Encoding.GetEncoding(1251));
    }

    public void Start()
    {
        Run("mono-service", "-d:" + Dir, "-l:" + Lock, Path.Combine(Root, "src/bin/Debug/net48/ServiceLVision.exe"));
        // Started once mono-service catches SIGTERM, which it does after OnStart.
        Wait(() => Running && (Convert.ToUInt64(File.ReadAllLines($"/proc/{Pid}/status").First(line => line.StartsWith("SigCgt:"))[7..].Trim(), 16) & 0x4000) != 0);
    }

    string Pid => File.Exists(Lock) ? File.ReadAllText(Lock).Trim() : "";
    bool Running => Pid != "" && Directory.Exists("/proc/" + Pid);

    public void Stop()
    {
        Run("kill", Pid);
        Wait(() => !Running);
    }

    static void Run(string program, params string[] args)
    {
        using var process = Process.Start(program, args);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    public static void Wait(Func<bool> done)
    {
        var until = DateTime.Now.AddSeconds(40);
        while (!done())
        {
            Assert.True(DateTime.Now < until, "timed out");
            Thread.Sleep(100);
        }
    }

    /// <summary>Reads rows back from the data file that the stand-in serves, each as its values joined by '|'.</summary>
    public List<string> Rows(string sql)
    {
        using var db = new SqliteConnection("Data Source=" + Dir + "logistic.mdf;Pooling=False");
        db.Open();
        using var command = db.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(string.Join("|", row));
        }
        return rows;
    }

    public void Dispose()
    {
        if (Running) Stop();
        server?.Kill();
        server?.WaitForExit();
        Directory.Delete(Dir, true);
    }
}

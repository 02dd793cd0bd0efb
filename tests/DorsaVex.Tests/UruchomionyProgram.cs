using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SqlServerStandIn;

namespace DorsaVex.Tests;

/// <summary>
/// The program started as a user starts it: DorsaVex.dll from its own build folder, with its
/// appsettings.json and the settings a test changes given as environment variables, against the
/// SQL Server stand-in from stubs/ (one per test run, started in this process on a free port).
/// </summary>
public sealed class UruchomionyProgram : IDisposable
{
    public static readonly string Repo = ZnajdzRepo();
    /// <summary>
    /// The test project's own build configuration picks the folder: a base directory of
    /// …/bin/Debug/net10.0/ has its trailing separator trimmed, its parent name is Debug, and this
    /// gives Repo/004_DorsaVex/bin/Debug/net10.0.
    /// </summary>
    public static readonly string Folder = Path.Combine(Repo, "004_DorsaVex", "bin",
        new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name, "net10.0");
    public static readonly StandInServer Sql = StandInServer.Start(0, Path.Combine(Repo, "stubs", "SqlServerStandIn", "seed.xml"));
    public static string SqlServer => "127.0.0.1," + Sql.Port;

    private readonly Process _proces;
    private readonly StringBuilder _wyjscie = new StringBuilder();
    public HttpClient Http { get; }

    public UruchomionyProgram(string plugin, params (string Klucz, string Wartosc)[] ustawienia)
    {
        int port = WolnyPort();
        var start = new ProcessStartInfo("dotnet", $"DorsaVex.dll --urls http://127.0.0.1:{port}")
        {
            WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false
        };
        // Defaults are set first so the loop below can overwrite any of them, and the double
        // underscore is the configuration section separator, so "CustomSettings__ComPath" sets
        // ComPath in CustomSettings.
        start.Environment["ConnectionPluginSettings__PluginName"] = plugin;
        start.Environment["ConnectionPluginSettings__SqlServer"] = SqlServer;
        start.Environment["CustomSettings__NexoSDKPath"] = Folder;
        start.Environment["CustomSettings__ComPath"] = Folder;
        foreach (var (klucz, wartosc) in ustawienia)
            start.Environment[klucz] = wartosc;
        _proces = Process.Start(start)!;
        // Output and error events can arrive on different threads, so both append under the same
        // lock that Wyjscie takes.
        _proces.OutputDataReceived += (_, e) => { lock (_wyjscie) _wyjscie.AppendLine(e.Data); };
        _proces.ErrorDataReceived += (_, e) => { lock (_wyjscie) _wyjscie.AppendLine(e.Data); };
        _proces.BeginOutputReadLine();
        _proces.BeginErrorReadLine();
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(60) };
        // Polls every 200 ms for up to 60 s; while the port is not yet listening, the blocking
        // .Result throws an AggregateException, which only means "try again".
        for (var koniec = DateTime.Now.AddSeconds(60); ; Thread.Sleep(200))
        {
            try
            {
                if (Http.GetAsync("/health").Result.StatusCode == HttpStatusCode.OK) break;
            }
            catch (AggregateException) { }
            // An early exit or the deadline ends the wait: the process is killed and the captured
            // log goes into the exception, so a failed start shows its cause.
            if (DateTime.Now > koniec || _proces.HasExited)
            {
                Dispose();
                throw new InvalidOperationException("Program nie wystartował:\n" + Wyjscie);
            }
        }
    }

    /// <summary>What the program wrote to its console so far.</summary>
    public string Wyjscie { get { lock (_wyjscie) return _wyjscie.ToString(); } }

    /// <summary>
    /// GetStringAsync throws on a non-success status, while Post returns the status and body and
    /// leaves checking them to the caller.
    /// </summary>
    public string Get(string adres) => Http.GetStringAsync(adres).Result;

    public (HttpStatusCode Status, string Tresc) Post(string adres, string json)
    {
        var odp = Http.PostAsync(adres, new StringContent(json, Encoding.UTF8, "application/json")).Result;
        return (odp.StatusCode, odp.Content.ReadAsStringAsync().Result);
    }

    public void Dispose()
    {
        Http.Dispose();
        // Kill(true) also ends any processes the program started itself.
        if (!_proces.HasExited) _proces.Kill(true);
        _proces.Dispose();
    }

    private static int WolnyPort()
    {
        // Port 0 lets the system choose a free port, which is read back and released for the
        // program to bind.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static string ZnajdzRepo()
    {
        // Walks up from the test binaries until a folder holds DorsaVex.slnx, which marks the
        // repository root.
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "DorsaVex.slnx"))) d = d.Parent!;
        return d.FullName;
    }
}

/// <summary>One running program per plugin, shared by the tests of its collection.</summary>
public sealed class ProgramNexo : IDisposable
{
    public UruchomionyProgram P { get; } = new UruchomionyProgram("NEXO");
    public void Dispose() => P.Dispose();
}

public sealed class ProgramOptima : IDisposable
{
    public UruchomionyProgram P { get; } = new UruchomionyProgram("OPTIMA");
    public void Dispose() => P.Dispose();
}

/// <summary>
/// Tests marked [Collection("Nexo")] share one ProgramNexo, created before the first of them and
/// disposed after the last.
/// </summary>
[CollectionDefinition("Nexo")]
public class KolekcjaNexo : ICollectionFixture<ProgramNexo> { }

[CollectionDefinition("Optima")]
public class KolekcjaOptima : ICollectionFixture<ProgramOptima> { }

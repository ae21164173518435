namespace BridaZo.Tests;

/// <summary>
/// A copy of the sample PC in stubs/machine, in a temporary folder of the test's own, with the
/// environment that points the program and the stand-in at it (as stubs/run sets it).
/// </summary>
internal sealed class StandInMachine
{
    /// <summary>The repository's root, found from the test's own folder.</summary>
    public static string Repo { get; } = FindRepo();

    public string Folder { get; } = Directory.CreateTempSubdirectory("machine-").FullName;

    public StandInMachine()
    {
        var source = Path.Combine(Repo, "stubs", "machine");
        foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(source, Folder));
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(source, Folder));
        // .NET on Linux gives an empty LocalApplicationData (and the program then writes beside
        // itself) unless the folder exists.
        Directory.CreateDirectory(Path.Combine(Folder, "home", ".local", "share"));
    }

    /// <summary>WINDOWS_STANDIN, SystemRoot and PATH for this machine, and a home of its own for the program's files.</summary>
    public Dictionary<string, string> Environment => new()
    {
        ["WINDOWS_STANDIN"] = Folder,
        ["SystemRoot"] = Path.Combine(Folder, "Windows"),
        ["PATH"] = Path.Combine(Repo, "stubs", "bin") + ":" + System.Environment.GetEnvironmentVariable("PATH"),
        ["HOME"] = Path.Combine(Folder, "home"),
        ["XDG_DATA_HOME"] = Path.Combine(Folder, "home", ".local", "share"),
    };

    /// <summary>Runs the built program on this machine with <paramref name="args"/>.</summary>
    public (int Code, string Out, string Err) Run(params string[] args) => BridaZoProgram.Start(BridaZoProgram.File, Environment, args);

    /// <summary>Points this process's stand-in at this machine, for calling the library directly; undone by <see cref="Leave"/>.</summary>
    public void Enter()
    {
        System.Environment.SetEnvironmentVariable("WINDOWS_STANDIN", Folder);
        System.Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(Folder, "Windows"));
    }

    public static void Leave()
    {
        System.Environment.SetEnvironmentVariable("WINDOWS_STANDIN", null);
        System.Environment.SetEnvironmentVariable("SystemRoot", null);
    }

    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "BridaZo.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("BridaZo.sln not found above " + AppContext.BaseDirectory);
    }
}

using System.Diagnostics;
using Xunit;

namespace Nd.Tests;

/// <summary>The game-server stand-in with its example world, started once for every test that needs it.</summary>
public sealed class StandInFixture
{
    public static readonly string Lump = Path.Combine(Path.GetTempPath(), "ndtests-lump.dat");

    public StandInFixture()
    {
        var key = new byte[4096];
        new Random(7).NextBytes(key);
        File.WriteAllBytes(Lump, key);
        Nd.StandIn.GameServer.Start(Path.Combine(AppContext.BaseDirectory, "world.txt"), Lump);
    }

    /// <summary>Runs one of the programs beside the tests and returns its exit code and output.</summary>
    public static (int Code, string Output) Run(string dll, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }
}

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandInFixture> { }

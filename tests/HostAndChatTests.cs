/*
 * Runs ndbot2.dll in --serve mode as a line-based TCP control host and checks its spawn, list and
 * stop replies and its error lines. The remaining tests work in process: RotatingWriter's size
 * cap, AiChatSource's background buffer of generated lines against OllamaStandIn on a free
 * loopback port, and the fallbacks of the canned and LLM chat sources. Each command is one line on
 * its own connection, answered by one line.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using NdBot;
using Xunit;

namespace Nd.Tests;

[Collection("stand-in")]
public class HostAndChatTests
{
    static int FreePort()
    {
        // Port 0 lets the OS choose an unused port, which is released at once for the host or
        // server to bind.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static string Ask(int port, string line)
    {
        for (int i = 0; ; i++)
        {
            try
            {
                using var c = new TcpClient("127.0.0.1", port);
                var w = new StreamWriter(c.GetStream()) { AutoFlush = true };
                w.WriteLine(line);
                return new StreamReader(c.GetStream()).ReadLine() ?? "";
            }
            catch (SocketException) when (i < 50) { Thread.Sleep(200); }
        }
    }

    [Fact]
    public void Host_SpawnsListsAndStopsABotAndAnswersErrors()
    {
        int port = FreePort();
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "ndbot2.dll")}\" --serve={port}") { RedirectStandardOutput = true };
        using var host = Process.Start(psi)!;
        try
        {
            // The spawn makes the folder and starts the log afresh before it answers.
            var log = Path.Combine(Path.GetTempPath(), "ndbot", "bot3.log");
            Assert.Equal("OK da goi bot3", Ask(port, $"spawn account=bot3 password=secret character=bot3 gsport=25001 lump={StandInFixture.Lump}"));
            Assert.Equal("OK bot3", Ask(port, "list"));
            string text = "";
            // Polls the log for up to 10 s until the bot reaches its hunt step;
            // FileShare.ReadWrite lets it be read while the bot still writes to it.
            for (int i = 0; i < 50 && !text.Contains("[4] HUNT"); i++)
            {
                Thread.Sleep(200);
                using var f = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                text = new StreamReader(f).ReadToEnd();
            }
            Assert.Contains("[4] HUNT start", text);
            Assert.Equal("OK dung bot3", Ask(port, "stop bot3"));
            // With no bots left the list reply is just "OK ".
            Assert.Equal("OK ", Ask(port, "list"));
            Assert.Equal("ERR khong thay bot3", Ask(port, "stop bot3"));
            Assert.Equal("ERR lenh rong", Ask(port, ""));
            Assert.Equal("ERR khong hieu lenh dance", Ask(port, "dance now"));
            // A character name of ../x is refused with an ERR line naming it.
            Assert.Equal("ERR ten nhan vat khong hop le: ../x", Ask(port, "spawn char=../x"));
        }
        finally { host.Kill(); }
    }

    [Fact]
    public void RotatingWriter_RollsToOldLogPastItsCap()
    {
        var dir = Directory.CreateTempSubdirectory("ndtests-").FullName;
        var path = Path.Combine(dir, "bot.log");
        using (var w = new RotatingWriter(path, 100))
        {
            // This line, 120 characters, already passes the 100 cap, so the next write moves it
            // whole to bot.old.log and "after" starts a fresh bot.log.
            w.WriteLine(new string('a', 120));
            w.WriteLine("after");
        }
        Assert.StartsWith(new string('a', 120), File.ReadAllText(Path.Combine(dir, "bot.old.log")));
        Assert.Equal("after", File.ReadAllText(path).Trim());
    }

    [Fact]
    public void AiChatSource_UsesEachGeneratedLineOnceThenFallsBack()
    {
        int port = FreePort();
        Nd.StandIn.OllamaStandIn.Start(port);
        var canned = new CannedChatSource(new List<string> { "canned" }, new List<string> { "idle" });
        var ai = new AiChatSource(canned, new OllamaClient($"http://127.0.0.1:{port}/", "m1", "p"), _ => { });
        string line = "canned";
        // Generation runs in the background, so the loop polls for up to 5 s, getting canned lines
        // until a generated one arrives with its model name in brackets.
        for (int i = 0; i < 50 && line == "canned"; i++) { Thread.Sleep(100); line = ai.KillLine(3, 1); }
        Assert.StartsWith("[m1] ", line);
        ai.Dispose();
        int generated = 0;
        while ((line = ai.KillLine(3, 1)) != "canned") generated++;
        Assert.InRange(generated, 0, 4);
        // Ping must also work with a base address lacking the trailing slash; info doubles as the
        // failure message.
        Assert.True(new OllamaClient($"http://127.0.0.1:{port}", "m1", "p").Ping(out var info), info);
    }

    [Fact]
    public void ChatSources_ReplacePlaceholdersAndFallBack()
    {
        var canned = new CannedChatSource(new List<string> { "con {mob} thu {n}" }, null);
        Assert.Equal("con 42 thu 7", canned.KillLine(42, 7));
        Assert.Equal("...", canned.IdleLine());
        // LlmChatSource falls back to the canned line when the generator returns only spaces or
        // throws, and trims a reply it keeps.
        Assert.Equal("con 1 thu 2", new LlmChatSource(canned, _ => "  ").KillLine(1, 2));
        Assert.Equal("con 1 thu 2", new LlmChatSource(canned, _ => throw new InvalidOperationException()).KillLine(1, 2));
        Assert.Equal("hay", new LlmChatSource(canned, _ => " hay ").IdleLine());
    }
}

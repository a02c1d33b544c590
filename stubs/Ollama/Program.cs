// STAND-IN for an Ollama server, which cannot be had here. It is not a language model: it answers
// GET /api/tags and POST /api/chat on loopback in Ollama's JSON shape, and its chat reply is made
// from the request it got (the model name and the words of the last user message, in reverse).
using System.Net;
using System.Text;
using System.Text.Json;

namespace Nd.StandIn;

public static class OllamaStandIn
{
    public static int Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 11434;
        Start(port);
        Console.WriteLine($"ollama stand-in: http://127.0.0.1:{port}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    public static void Start(int port)
    {
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        new Thread(() => { while (true) Answer(http.GetContext()); }) { IsBackground = true }.Start();
    }

    private static void Answer(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url!.AbsolutePath, body;
        int status = 200;
        if (path == "/api/tags") body = """{"models":[{"name":"stand-in","model":"stand-in"}]}""";
        else if (path == "/api/chat" && ctx.Request.HttpMethod == "POST")
        {
            using var doc = JsonDocument.Parse(new StreamReader(ctx.Request.InputStream).ReadToEnd());
            string model = doc.RootElement.TryGetProperty("model", out var m) ? m.GetString() ?? "" : "";
            string user = doc.RootElement.GetProperty("messages").EnumerateArray()
                .Where(x => x.GetProperty("role").GetString() == "user").Select(x => x.GetProperty("content").GetString() ?? "").LastOrDefault() ?? "";
            var words = user.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(6).Reverse();
            body = JsonSerializer.Serialize(new
            {
                model, created_at = DateTime.UtcNow.ToString("o"), done = true,
                message = new { role = "assistant", content = $"[{model}] {string.Join(' ', words)}" },
            });
        }
        else { status = 404; body = """{"error":"not found"}"""; }
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }
}

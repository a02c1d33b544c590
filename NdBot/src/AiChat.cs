/*
 * Produces short Vietnamese chat lines for a game bot. OllamaClient sends one chat request to an
 * Ollama server and tidies the reply. AiChatSource keeps two small queues of these lines filled
 * from a background loop, filling the kill queue first and the idle queue second. KillLine and
 * IdleLine each take one queued line, so a generated line is handed out once, and use the wrapped
 * static source when the queue is empty.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NdBot;

/// <summary>Ollama tiếng Việt, ngắn, trong thể loại kiếm hiệp.</summary>
public sealed class OllamaClient
{
    /// <summary>
    /// One client is shared by all instances, and its 20-second limit applies to every call.
    /// Generate also cancels after _timeoutMs (6000 by default), so the shorter of the two limits
    /// ends that request.
    /// </summary>
    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

    readonly string _url;
    readonly string _model;
    readonly string _persona;
    readonly int _timeoutMs;

    public OllamaClient(string url, string model, string persona, int timeoutMs = 6000)
    {
        // The trailing slash is trimmed so that adding "/api/tags" or "/api/chat" yields a single
        // slash.
        _url = string.IsNullOrWhiteSpace(url) ? "http://127.0.0.1:11434" : url.TrimEnd('/');
        _model = string.IsNullOrWhiteSpace(model) ? "qwen2.5:7b-instruct" : model;
        _persona = persona ?? "";
        _timeoutMs = timeoutMs;
    }

    /// <summary>Kiểm tra kết nối. Trả info để ghi log lúc khởi động.</summary>
    public bool Ping(out string info)
    {
        try
        {
            // This blocks the caller. Any exception, such as a refused connection, is caught below
            // and reported through info with a false result.
            var r = Http.GetAsync(_url + "/api/tags").GetAwaiter().GetResult();
            info = r.IsSuccessStatusCode ? "Ollama OK (" + _model + ")" : "Ollama tra ve " + (int)r.StatusCode;
            return r.IsSuccessStatusCode;
        }
        catch (Exception e) { info = "Khong noi duoc Ollama: " + e.Message; return false; }
    }

    /// <summary>userPrompt: yêu cầu ngắn. Trả chuỗi đã rút gọn, hoặc null nếu lỗi/quá hạn.</summary>
    public string Generate(string userPrompt)
    {
        try
        {
            var body = new
            {
                model = _model,
                stream = false,
                options = new { temperature = 1.0, top_p = 0.95, num_predict = 48 },
                messages = new object[]
                {
                    new { role = "system", content = _persona },
                    new { role = "user", content = userPrompt }
                }
            };
            var json = JsonSerializer.Serialize(body);
            var req = new StringContent(json, Encoding.UTF8, "application/json");
            // When the time limit passes, the post throws. The catch below turns that, and any
            // parse error, into null.
            using var cts = new CancellationTokenSource(_timeoutMs);
            var resp = Http.PostAsync(_url + "/api/chat", req, cts.Token).GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode) return null;
            var txt = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(txt);
            if (!doc.RootElement.TryGetProperty("message", out var msg)) return null;
            if (!msg.TryGetProperty("content", out var c)) return null;
            // GetString can return null here, and Tidy maps that to null.
            return Tidy(c.GetString());
        }
        catch { return null; }
    }

    static string Tidy(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Line breaks become spaces, and surrounding straight or curly quotes are stripped so the
        // reply reads as one bare line.
        s = s.Replace("\r", " ").Replace("\n", " ").Trim().Trim('"', '\'', '“', '”');
        while (s.Contains("  ")) s = s.Replace("  ", " ");
        // A 120-character reply is cut to 90 characters, then its trailing whitespace is dropped.
        if (s.Length > 90) s = s.Substring(0, 90).TrimEnd();
        return s.Length == 0 ? null : s;
    }
}

/// <summary>
/// Dùng AI nếu có, lỗi/không kịp thì rơi về chat tĩnh.
/// Mỗi tin nhắn AI sinh ra được dùng MỘT lần.
/// </summary>
public sealed class AiChatSource : IChatSource, IDisposable
{
    readonly IChatSource _fallback;
    readonly OllamaClient _ai;
    readonly Action<string> _log;
    readonly CancellationTokenSource _stop = new CancellationTokenSource();
    const int Want = 4;

    /// <summary>
    /// FillLoop fills these queues and Take empties them, both only under _gate.
    /// </summary>
    readonly Queue<string> _kill = new Queue<string>();
    readonly Queue<string> _idle = new Queue<string>();
    readonly object _gate = new object();

    /// <summary>
    /// This field is read without a lock and copied once for each prompt.
    /// </summary>
    public string Situation = "";

    public AiChatSource(IChatSource fallback, OllamaClient ai, Action<string> log)
    {
        _fallback = fallback;
        _ai = ai;
        _log = log ?? delegate { };
        // The loop starts here and runs until Dispose.
        Task.Run(FillLoop);
    }

    async Task FillLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            // Errors other than cancellation are logged, and the loop waits five seconds before
            // trying again.
            try
            {
                int k, i;
                // The lock is held only to read the counts, so callers are not blocked during the
                // slow Generate call.
                lock (_gate) { k = _kill.Count; i = _idle.Count; }
                // The kill queue has priority. The idle queue is refilled only once the kill queue
                // holds four lines.
                if (k < Want)
                {
                    var sit = Situation;
                    var gen = _ai.Generate("Bot vua ha guc mot con quai." + (string.IsNullOrEmpty(sit) ? "" : " Boi canh: " + sit) + " Noi DUNG MOT cau khich bac ngan bang tieng Viet, duoi 12 tu, khong dau ngoac kep.");
                    // A null result adds nothing, so the next pass tries again at once.
                    if (gen != null) lock (_gate) _kill.Enqueue(gen);
                }
                else if (i < Want)
                {
                    var sit = Situation;
                    var gen = _ai.Generate("Bot dang ranh, dung giua ban do." + (string.IsNullOrEmpty(sit) ? "" : " Boi canh: " + sit) + " Noi DUNG MOT cau khieu khich ngan bang tieng Viet, duoi 10 tu, khong dau ngoac kep.");
                    if (gen != null) lock (_gate) _idle.Enqueue(gen);
                }
                else
                {
                    // The wait uses the stop token, so Dispose ends it with
                    // OperationCanceledException and the loop breaks.
                    await Task.Delay(1500, _stop.Token);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e) { _log("ai: " + e.Message); await Task.Delay(5000); }
        }
    }

    // Lần hai trở đi không lặp lại tin nhắn AI đã dùng xong: nếu kho rỗng thì rơi về chat tĩnh.
    string Take(Queue<string> q) { lock (_gate) return q.Count > 0 ? q.Dequeue() : null; }

    public string KillLine(ushort mobId, int killCount) => Take(_kill) ?? _fallback.KillLine(mobId, killCount);
    public string IdleLine() => Take(_idle) ?? _fallback.IdleLine();
    public void Dispose() => _stop.Cancel();
}

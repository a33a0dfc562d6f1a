using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace GaldaZa.Launcher.Core.Tests;

/// <summary>An in-memory web server: serves <see cref="Files"/> by absolute url (HEAD and GET with Content-Length
/// and an ETag, Range answered 206), or whatever <see cref="Answer"/> gives.</summary>
sealed class FakeServer : HttpMessageHandler
{
    public readonly Dictionary<string, byte[]> Files = new();
    public readonly List<string> Requests = new();
    public Func<HttpRequestMessage, HttpResponseMessage>? Answer;
    /// <summary>Cuts the next GET body off with an IOException after this many bytes.</summary>
    public int? BreakAfter;

    public HttpClient Client() => new(this);
    public void Add(string url, string text) => Files[url] = Encoding.UTF8.GetBytes(text);

    public static HttpResponseMessage Reply(int status, string body) =>
        new((HttpStatusCode)status) { Content = new StringContent(body) };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        var url = req.RequestUri!.ToString();
        var from = req.Headers.Range?.Ranges.First().From ?? 0;
        Requests.Add($"{req.Method} {url}" + (from > 0 ? $" from {from}" : ""));
        if (Answer != null) return Task.FromResult(Answer(req));
        if (!Files.TryGetValue(url, out var body)) return Task.FromResult(Reply(404, ""));
        var res = new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK);
        res.Headers.ETag = new EntityTagHeaderValue("\"v1\"");
        var cut = req.Method == HttpMethod.Get ? BreakAfter : null;
        if (cut != null) BreakAfter = null;
        res.Content = new StreamContent(new Cut(body[(int)from..], cut ?? int.MaxValue));
        res.Content.Headers.ContentLength = body.Length - from;
        return Task.FromResult(res);
    }

    sealed class Cut(byte[] data, int at) : MemoryStream(data)
    {
        public override int Read(byte[] b, int o, int c) => Position >= at
            ? throw new IOException("connection reset")
            : base.Read(b, o, Math.Min(c, at - (int)Position));
    }
}

/// <summary>A fresh temp folder for each test, deleted afterwards.</summary>
public abstract class TempFolder : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("ddl-").FullName;

    protected string Put(string rel, string text) => Put(rel, Encoding.UTF8.GetBytes(text));

    protected string Put(string rel, byte[] data)
    {
        var p = Path.Combine(Dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, data);
        return p;
    }

    protected static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public void Dispose() => Directory.Delete(Dir, recursive: true);
}

/// <summary>An IProgress that records at once (Progress&lt;T&gt; posts later, on the thread pool).</summary>
sealed class SyncLog<T>(List<T> lines) : IProgress<T>
{
    public void Report(T value) => lines.Add(value);
}

// Stand-in for UnityEngine.Networking (Unity engine): UnityWebRequest.Get over HttpClient (normal certificate validation), DownloadHandler.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking;

public sealed class DownloadHandler
{
    public byte[] data { get; internal set; }
    public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
}

public sealed class UnityWebRequest : IDisposable
{
    public enum Result { Success = 1, ConnectionError, ProtocolError }
    public string url;
    /// <summary>Seconds; 0 waits without limit.</summary>
    public int timeout;
    public DownloadHandler downloadHandler { get; } = new();
    public Result result { get; private set; }
    public string error { get; private set; }

    public static UnityWebRequest Get(string url) => new UnityWebRequest { url = url };

    /// <summary>Starts the GET; the returned operation's isDone turns true when result, error and data are set.</summary>
    public AsyncOperation SendWebRequest()
    {
        var op = new AsyncOperation();
        // Unity also defines DataProcessingError, which this stub never sets.
        Task.Run(async () =>
        {
            await Fetch();
            op.isDone = true;
        });
        return op;
    }

    async Task Fetch()
    {
        using var client = new HttpClient { Timeout = timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan };
        try
        {
            using HttpResponseMessage resp = await client.GetAsync(url);
            downloadHandler.data = await resp.Content.ReadAsByteArrayAsync();
            result = resp.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
            error = resp.IsSuccessStatusCode ? null : $"HTTP/1.1 {(int)resp.StatusCode} {resp.ReasonPhrase}";
        }
        catch (Exception e)
        {
            result = Result.ConnectionError;
            error = e is TaskCanceledException ? "Request timeout" : e.GetBaseException().Message;
        }
    }

    /// <summary>
    /// Dispose does nothing in this stub, whereas Unity's Dispose releases the request's native
    /// resources.
    /// </summary>
    public void Dispose() { }
}

// Stand-in for Unity's UnityWebRequest, over HttpClient. WEB_REDIRECT holds space-separated "from=to" URL
// prefixes (e.g. "https://api.github.com=http://127.0.0.1:8765") that send the code's fixed hosts to this machine.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking;

public class UnityWebRequest
{
    /// <summary>
    /// Unity's enum also has DataProcessingError, which this stub never sets.
    /// </summary>
    public enum Result { InProgress, Success, ConnectionError, ProtocolError }

    static readonly HttpClient Client = new HttpClient();
    string url;
    public Result result;
    public DownloadHandler downloadHandler = new DownloadHandler();

    public static UnityWebRequest Get(string uri) => new UnityWebRequest { url = uri };

    public void Dispose() => downloadHandler = null;

    public AsyncOperation SendWebRequest()
    {
        var operation = new AsyncOperation();
        operation.task = Receive(operation);
        return operation;
    }

    async Task Receive(AsyncOperation operation)
    {
        foreach (var pair in (Environment.GetEnvironmentVariable("WEB_REDIRECT") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var prefixes = pair.Split('=');
            if (url.StartsWith(prefixes[0])) url = prefixes[1] + url.Substring(prefixes[0].Length);
        }
        try
        {
            using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            result = Result.ProtocolError;
            // A failing status leaves data null here, whereas Unity's download handler still
            // receives an error response's body.
            if (!response.IsSuccessStatusCode) return;
            var length = response.Content.Headers.ContentLength ?? 0;
            var stream = await response.Content.ReadAsStreamAsync();
            var data = new MemoryStream();
            var buffer = new byte[8192];
            for (int read; (read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0; operation.progress = (float)data.Length / length)
                data.Write(buffer, 0, read);
            downloadHandler.data = data.ToArray();
            result = Result.Success;
        }
        catch (Exception)
        {
            result = Result.ConnectionError;
        }
    }
}

public class DownloadHandler
{
    public byte[] data;
    public string text => data == null ? null : Encoding.UTF8.GetString(data);
}

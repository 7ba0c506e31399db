// A stand-in for the NVD data-feed server, for tests and local tries: serves its own feeds/ data on 127.0.0.1.
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace NvdFeedServer;

/// <summary>
/// Answers the CPE dictionary (a tar.gz of the feeds/nvdcpe-2.0-chunk-*.json files) and every CVE
/// feed from 2002 to this year plus "modified" (feeds/nvdcve-2.0-&lt;name&gt;.json gzipped, or an empty
/// feed when there is no such file). Anything else is 404. The archives are packed per request.
/// </summary>
public sealed class FeedServer : IDisposable
{
    private static readonly byte[] EmptyCveFeed = Encoding.UTF8.GetBytes(
        """{"resultsPerPage":0,"startIndex":0,"totalResults":0,"format":"NVD_CVE","version":"2.0","vulnerabilities":[]}""");
    private readonly TcpListener _listener;

    /// <summary>Listens on the given port, or on a free one when it is 0.</summary>
    public FeedServer(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The value for ASSETCOLLECTOR_NVD_BASE_URL.</summary>
    public string BaseUrl { get; }

    public static void Main(string[] args)
    {
        using var server = new FeedServer(args.Length > 0 ? int.Parse(args[0]) : 8089);
        Console.WriteLine($"NVD feed stand-in at {server.BaseUrl} (ASSETCOLLECTOR_NVD_BASE_URL={server.BaseUrl}); Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => _listener.Stop();

    private async Task ServeAsync()
    {
        // AcceptTcpClientAsync throws once the listener is stopped, which ends the loop.
        while (true)
        {
            var client = await _listener.AcceptTcpClientAsync();
            _ = Task.Run(() => AnswerAsync(client));
        }
    }

    /// <summary>Answers one GET and closes the connection.</summary>
    private static async Task AnswerAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var target = (await reader.ReadLineAsync() ?? "").Split(' ') is [_, var path, ..] ? path : "";
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
                {
                }

                var body = Pack(target);
                var status = body is null ? "404 Not Found" : "200 OK";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {status}\r\nContent-Type: application/octet-stream\r\nContent-Length: {body?.Length ?? 0}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(body ?? []);
            }
            catch (IOException)
            {
                // The client went away.
            }
        }
    }

    private static byte[]? Pack(string path)
    {
        var name = Regex.Match(path, @"^/feeds/json/cve/2\.0/nvdcve-2\.0-(modified|\d{4})\.json\.gz$").Groups[1].Value;
        var year = int.TryParse(name, out var parsed) ? parsed : 0;
        var isCpe = path == "/feeds/json/cpe/2.0/nvdcpe-2.0.tar.gz";
        if (!isCpe && name != "modified" && (year < 2002 || year > DateTime.UtcNow.Year))
        {
            return null;
        }

        using var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionLevel.Fastest))
        {
            if (isCpe)
            {
                using var tar = new TarWriter(gzip);
                foreach (var chunk in typeof(FeedServer).Assembly.GetManifestResourceNames().Where(n => n.StartsWith("nvdcpe-2.0-chunk-")).Order())
                {
                    tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "nvdcpe-2.0-chunks/" + chunk) { DataStream = new MemoryStream(Read(chunk)!) });
                }
            }
            else
            {
                gzip.Write(Read($"nvdcve-2.0-{name}.json") ?? EmptyCveFeed);
            }
        }

        return packed.ToArray();
    }

    /// <summary>Reads a feeds/ file without its first line, the comment that says what it is.</summary>
    private static byte[]? Read(string resource)
    {
        using var stream = typeof(FeedServer).Assembly.GetManifestResourceStream(resource);
        if (stream is null)
        {
            return null;
        }

        using var reader = new StreamReader(stream);
        reader.ReadLine();
        return Encoding.UTF8.GetBytes(reader.ReadToEnd());
    }
}

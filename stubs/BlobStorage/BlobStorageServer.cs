// Stand-in for the maker's Azure blob storage (deployer.zip and package icons), which cannot be had here. It serves a folder
// over HTTP on 127.0.0.1 in the path-style form of storage emulators, /ACCOUNT/CONTAINER/BLOB: GET and HEAD return the file
// with its Last-Modified, or 404; PUT stores the request body at that path (a blob upload) and answers 201. It checks no signatures.
using System.Net;

namespace BlobStorage;

public sealed class BlobStorageServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _root;

    public BlobStorageServer(int port, string folder)
    {
        _root = Path.GetFullPath(folder);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            _ = Task.Run(() => Handle(context));
        }
    }

    private async Task Handle(HttpListenerContext context)
    {
        var request = context.Request;
        using var response = context.Response;
        var path = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(request.Url!.AbsolutePath).TrimStart('/')));
        if (!path.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            response.StatusCode = 400;
            return;
        }

        if (request.HttpMethod == "PUT")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var file = File.Create(path))
                await request.InputStream.CopyToAsync(file);
            response.StatusCode = 201;
            response.AddHeader("ETag", $"\"{File.GetLastWriteTimeUtc(path).Ticks}\"");
            response.AddHeader("Last-Modified", File.GetLastWriteTimeUtc(path).ToString("R"));
            return;
        }

        if (request.HttpMethod is not ("GET" or "HEAD"))
        {
            response.StatusCode = 405;
            return;
        }

        if (!File.Exists(path))
        {
            response.StatusCode = 404;
            return;
        }

        response.AddHeader("Last-Modified", File.GetLastWriteTimeUtc(path).ToString("R"));
        response.ContentLength64 = new FileInfo(path).Length;
        if (request.HttpMethod == "GET")
        {
            await using var file = File.OpenRead(path);
            await file.CopyToAsync(response.OutputStream);
        }
    }

    public void Dispose()
    {
        _listener.Close();
    }
}

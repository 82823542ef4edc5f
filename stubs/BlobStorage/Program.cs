// Starts the blob storage stand-in: BlobStorage PORT FOLDER.
using BlobStorage;

if (args.Length != 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: BlobStorage PORT FOLDER");
    return 2;
}

using var server = new BlobStorageServer(port, args[1]);
Console.WriteLine($"Serving {Path.GetFullPath(args[1])} on http://127.0.0.1:{port}/");
await Task.Delay(Timeout.Infinite);
return 0;

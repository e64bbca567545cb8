// Stand-in for the EvoKitchen and configuration server: GET /NAME gives, POST /NAME stores, the document NAME.
using System.Collections.Concurrent;
using System.Net;
using System.Text;

public class EvoKitchenServer : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();

    public ConcurrentDictionary<string, string> Documents { get; } = new ConcurrentDictionary<string, string>();

    public EvoKitchenServer(string prefix, string folder)
    {
        foreach (var file in Directory.GetFiles(folder))
        {
            Documents[Path.GetFileName(file)] = File.ReadAllText(file);
        }

        _listener.Prefixes.Add(prefix);
        _listener.Start();
        Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            var name = context.Request.Url.AbsolutePath.Trim('/');
            if (context.Request.HttpMethod == "POST")
            {
                Documents[name] = new StreamReader(context.Request.InputStream).ReadToEnd();
                Console.WriteLine($"POST /{name}: {Documents[name]}");
            }
            else if (Documents.TryGetValue(name, out var document))
            {
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(document));
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        using var server = new EvoKitchenServer(args[0], args[1]);
        Console.WriteLine($"Listening on {args[0]}");
        Thread.Sleep(Timeout.Infinite);
    }
}

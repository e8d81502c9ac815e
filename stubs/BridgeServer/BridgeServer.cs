// Stand-in for the MIDANIX handover server, which can't be had here: it stores each upload with its query
// values under a new id and gives it back on the canvas address. Nothing is rendered or shared.
// Start: mono BridgeServer.exe http://127.0.0.1:PORT/ STORE_DIR
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

internal static class BridgeServer
{
    private static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5000/";
        var store = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "bridge-server");
        Directory.CreateDirectory(store);
        var root = new Uri(prefix).AbsolutePath.TrimEnd('/');
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine("BridgeServer listening on " + prefix + ", storing in " + store);
        while (true)
        {
            var context = listener.GetContext();
            var request = context.Request;
            string note;
            try { note = Handle(context, request.Url.AbsolutePath.Substring(root.Length), store); }
            catch (Exception ex) { context.Response.StatusCode = 500; note = ex.Message; }
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {context.Response.StatusCode} {note}");
            context.Response.Close();
        }
    }

    private static string Handle(HttpListenerContext context, string path, string store)
    {
        var request = context.Request;
        var response = context.Response;
        if (request.HttpMethod == "POST" && path == "/api/rhino/ingest")
        {
            var id = Guid.NewGuid().ToString("N");
            using (var file = File.Create(Path.Combine(store, id)))
                request.InputStream.CopyTo(file);
            var query = request.QueryString;
            File.WriteAllLines(Path.Combine(store, id + ".query"), query.AllKeys.Select(key => key + "=" + query[key]));
            Write(response, "application/json", Encoding.UTF8.GetBytes("{\"handover_id\":\"" + id + "\"}"));
            return "stored " + query["mode"] + " " + query["filename"] + " as " + id;
        }
        var handover = request.QueryString["handover"];
        if (request.HttpMethod == "GET" && path == "/canvas" && Guid.TryParseExact(handover, "N", out _)
            && File.Exists(Path.Combine(store, handover)))
        {
            var filename = File.ReadAllLines(Path.Combine(store, handover + ".query")).FirstOrDefault(l => l.StartsWith("filename=")) ?? string.Empty;
            Write(response, filename.EndsWith(".png") ? "image/png" : "application/octet-stream", File.ReadAllBytes(Path.Combine(store, handover)));
            return "sent " + handover;
        }
        response.StatusCode = 404;
        return "not found";
    }

    private static void Write(HttpListenerResponse response, string contentType, byte[] body)
    {
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }
}

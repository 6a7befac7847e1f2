// Stand-in for the shard's two servers, for runs and tests on this machine; it is not the shard's
// own code. On one loopback port it is the patch server (the manifest that Manifest reads, built
// from a folder, and the files themselves) and the launcher service (the web socket that
// DrasarioWebSocket reaches at ws://127.0.0.1:59997/<client id> with the debug host 127.0.0.1).
//
//   DrasarioServer <folder> [port]     (port 59997 by default)
//
// <folder>/launcher/... are the launcher's files, <folder>/game/... the game's, <folder>/mft.myp
// the client's current patch manifest. Each line typed on the console goes to every connected
// launcher: "<type> <data>" as a JSON message, "bin <hex>" as one binary frame.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: DrasarioServer <folder> [port]");
    return 2;
}

string root = Path.GetFullPath(args[0]);
int port = args.Length > 1 ? int.Parse(args[1]) : 59997;
var launchers = new ConcurrentDictionary<string, WebSocket>();
var sendLock = new SemaphoreSlim(1);

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"DrasarioServer listening on http://127.0.0.1:{port}/ for {root}");
_ = Task.Run(ReadConsole);

while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(context));
}

async Task Handle(HttpListenerContext context)
{
    string path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
    try
    {
        if (context.Request.IsWebSocketRequest)
        {
            await Session(context, path);
            return;
        }

        byte[]? body = null;
        if (path == "manifest")
            body = Encoding.UTF8.GetBytes(BuildManifest());
        else if (path.StartsWith("launcher/") || path.StartsWith("game/"))
        {
            string file = Path.GetFullPath(Path.Combine(root, path));
            if (file.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(file))
                body = await File.ReadAllBytesAsync(file);
        }
        else if (path.StartsWith("login/"))
            body = await Login(path.Substring("login/".Length), context.Request.QueryString["a"]);

        Console.WriteLine($"GET /{path} {(body == null ? 404 : 200)}");
        context.Response.StatusCode = body == null ? 404 : 200;
        if (body != null)
            await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();
    }
    catch (Exception ex)
    {
        Console.WriteLine($"/{path}: {ex.Message}");
        context.Response.Abort();
    }
}

// One line a file: "launcher <sha256> <path>", "game <sha256> <path>", and "mft <sha256>".
string BuildManifest()
{
    var manifest = new StringBuilder();
    foreach (string kind in new[] { "launcher", "game" })
    {
        string folder = Path.Combine(root, kind);
        if (!Directory.Exists(folder))
            continue;
        foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order())
            manifest.Append($"{kind} {Hash(file)} {Path.GetRelativePath(folder, file).Replace('\\', '/')}\n");
    }
    string mft = Path.Combine(root, "mft.myp");
    if (File.Exists(mft))
        manifest.Append($"mft {Hash(mft)}\n");
    return manifest.ToString();
}

string Hash(string file)
{
    using FileStream stream = File.OpenRead(file);
    return Convert.ToHexStringLower(SHA256.HashData(stream));
}

// The login page that "oauth" points to: it sends that launcher "oauth2" with a login link for
// the game server on 127.0.0.1:10300, the account given as ?a= ("player" without one).
async Task<byte[]?> Login(string clientId, string? account)
{
    if (!launchers.TryGetValue(clientId, out WebSocket? socket))
        return null;
    string json = JsonSerializer.Serialize(new { ip = "127.0.0.1", p = 10300, a = account ?? "player", t = Guid.NewGuid().ToString("N") });
    string link = Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    await Send(socket, "oauth2", link);
    return Encoding.UTF8.GetBytes("<html><body>Logged in: back to the launcher.</body></html>");
}

async Task Session(HttpListenerContext context, string clientId)
{
    WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
    launchers[clientId] = socket;
    Console.WriteLine($"launcher {clientId} connected");
    await Send(socket, "status", "open");

    var buffer = new byte[65536];
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            using var data = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                data.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Close)
                break;

            Message message = JsonSerializer.Deserialize<Message>(data.ToArray())!;
            Console.WriteLine($"launcher {clientId} {message.t}: {message.d}");
            if (message.t == "login")
            {
                if (!string.IsNullOrEmpty(message.a) && !string.IsNullOrEmpty(message.p))
                {
                    await Send(socket, "token", Guid.NewGuid().ToString("N"));
                    await Send(socket, "login", "1|ok");
                }
                else
                    await Send(socket, "login", "0|bad");
            }
            else if (message.t == "oauth")
                await Send(socket, "oauth", $"http://127.0.0.1:{port}/login/{clientId}");
        }
    }
    catch (Exception ex) when (ex is WebSocketException || ex is JsonException)
    {
        Console.WriteLine($"launcher {clientId}: {ex.Message}");
    }
    launchers.TryRemove(clientId, out _);
    Console.WriteLine($"launcher {clientId} gone");
}

Task Send(WebSocket socket, string type, string data)
{
    return SendFrame(socket, JsonSerializer.SerializeToUtf8Bytes(new Message(null, null, type, data)), WebSocketMessageType.Text);
}

async Task SendFrame(WebSocket socket, byte[] frame, WebSocketMessageType type)
{
    await sendLock.WaitAsync();
    try
    {
        await socket.SendAsync(frame, type, true, CancellationToken.None);
    }
    finally
    {
        sendLock.Release();
    }
}

async Task ReadConsole()
{
    string? line;
    while ((line = Console.ReadLine()) != null)
    {
        int space = line.IndexOf(' ');
        string type = space < 0 ? line : line.Substring(0, space);
        string data = space < 0 ? "" : line.Substring(space + 1);
        foreach (WebSocket socket in launchers.Values)
        {
            try
            {
                if (type == "bin")
                    await SendFrame(socket, Convert.FromHexString(data), WebSocketMessageType.Binary);
                else
                    await Send(socket, type, data);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"send {type}: {ex.Message}");
            }
        }
    }
}

// The launcher's JSON message: p password or token, a account, t type, d data.
record Message(string? p, string? a, string? t, string? d);

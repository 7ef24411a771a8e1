// Stand-in for an NTRIP caster, the correction server that GARRINIX's NTRIP client (NtripSourceTable, NtripStream,
// NtripController) connects to. NTRIP v1 over TCP on 127.0.0.1: "GET /" or an unknown mount point is answered with
// "SOURCETABLE 200 OK" and the source table file; "GET /MOUNT" with "ICY 200 OK" and then the correction file's
// bytes, a chunk every interval, over and over, until the client leaves. With a user and password given, a stream
// needs the matching "Authorization: Basic" header, else "401 Unauthorized". NMEA (GGA) the client sends is logged.
//
//   dotnet run --project stubs/NtripCaster -- [--port 2101] [--table FILE] [--corrections FILE]
//                                             [--user NAME --password PASS] [--interval MS] [--chunk BYTES]
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NtripCaster;

public static class Program
{
    public static int Main(string[] args)
    {
        CasterOptions options;
        try
        {
            options = CasterOptions.Parse(args);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine(CasterOptions.Usage);
            return 2;
        }

        options.Log = message => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");
        using var caster = Caster.Start(options);
        Console.WriteLine($"NTRIP caster on 127.0.0.1:{caster.Port}, mount points: {string.Join(", ", caster.MountPoints)}"
                          + (options.User != null ? $", user {options.User}" : ", no credentials") + " (Ctrl+C stops)");

        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Set();
        };
        stop.Wait();
        return 0;
    }
}

/// <summary>What the caster serves and how; <see cref="Parse"/> reads it from the command line.</summary>
public sealed class CasterOptions
{
    public const string Usage = "usage: NtripCaster [--port N (0: any free port)] [--table FILE] [--corrections FILE] "
                                + "[--user NAME --password PASS] [--interval MS] [--chunk BYTES]";

    /// <summary>TCP port on 127.0.0.1; 0 takes any free port (read it back from <see cref="Caster.Port"/>).</summary>
    public int Port { get; set; } = 2101;

    public string SourceTableFile { get; set; } = Path.Combine(AppContext.BaseDirectory, "sample", "sourcetable.txt");

    public string CorrectionFile { get; set; } = Path.Combine(AppContext.BaseDirectory, "sample", "corrections.rtcm");

    /// <summary>With a user, streams need Basic credentials matching <see cref="User"/> and <see cref="Password"/>.</summary>
    public string? User { get; set; }

    public string? Password { get; set; }

    /// <summary>Time between two chunks of the correction stream.</summary>
    public int IntervalMilliseconds { get; set; } = 1000;

    public int ChunkBytes { get; set; } = 256;

    public Action<string> Log { get; set; } = _ => { };

    public static CasterOptions Parse(string[] args)
    {
        var options = new CasterOptions();
        for (var i = 0; i < args.Length; i++)
        {
            string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
            int Number(int min)
            {
                var name = args[i];
                return int.TryParse(Value(), out var n) && n >= min ? n : throw new ArgumentException($"{name} needs a number from {min}");
            }

            switch (args[i])
            {
                case "--port": options.Port = Number(0); break;
                case "--table": options.SourceTableFile = Value(); break;
                case "--corrections": options.CorrectionFile = Value(); break;
                case "--user": options.User = Value(); break;
                case "--password": options.Password = Value(); break;
                case "--interval": options.IntervalMilliseconds = Number(1); break;
                case "--chunk": options.ChunkBytes = Number(1); break;
                default: throw new ArgumentException($"unknown argument {args[i]}");
            }
        }

        if ((options.User == null) != (options.Password == null))
        {
            throw new ArgumentException("--user and --password go together");
        }

        return options;
    }
}

/// <summary>The running caster: one listener on 127.0.0.1, one task per client.</summary>
public sealed class Caster : IDisposable
{
    private const int MaxRequestBytes = 8192;
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);

    private readonly CasterOptions _options;
    private readonly TcpListener _listener;
    private readonly byte[] _sourceTable;
    private readonly byte[] _corrections;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Socket> _streamClients = new();
    private readonly List<string> _receivedNmea = new();
    private int _streamsServed;

    private Caster(CasterOptions options)
    {
        _options = options;
        var table = File.ReadAllText(options.SourceTableFile);
        MountPoints = table.Split('\r', '\n')
                           .Where(line => line.StartsWith("STR;", StringComparison.Ordinal))
                           .Select(line => line.Split(';')[1])
                           .ToArray();
        if (!table.Contains("ENDSOURCETABLE", StringComparison.Ordinal))
        {
            table = table.TrimEnd('\r', '\n') + "\r\nENDSOURCETABLE\r\n";
        }

        _sourceTable = Encoding.ASCII.GetBytes(table);
        // The file is replayed in a loop (see Stream), so a client gets the same recorded
        // corrections over and over rather than the live data a real caster relays from its
        // reference stations.
        _corrections = File.ReadAllBytes(options.CorrectionFile);
        if (_corrections.Length == 0)
        {
            throw new ArgumentException($"{options.CorrectionFile} is empty");
        }

        // Listens on loopback only, so only clients on this machine can connect, whereas a real
        // caster accepts clients over the network.
        _listener = new TcpListener(IPAddress.Loopback, options.Port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>The mount points of the source table's STR records.</summary>
    public IReadOnlyList<string> MountPoints { get; }

    /// <summary>How many streams were answered "ICY 200 OK" since the start.</summary>
    public int StreamsServed => Volatile.Read(ref _streamsServed);

    /// <summary>The NMEA sentences the clients sent, in order.</summary>
    public IReadOnlyList<string> ReceivedNmea
    {
        get
        {
            lock (_receivedNmea)
            {
                return _receivedNmea.ToArray();
            }
        }
    }

    public static Caster Start(CasterOptions options)
    {
        var caster = new Caster(options);
        caster._listener.Start();
        _ = caster.AcceptLoop();
        return caster;
    }

    /// <summary>Ends every open stream as a caster that goes away does: the clients read the end of the stream.</summary>
    public void DropClients()
    {
        lock (_streamClients)
        {
            foreach (var client in _streamClients)
            {
                try
                {
                    client.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException)
                {
                }
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        DropClients();
    }

    private void Log(string message) => _options.Log(message);

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            Socket client;
            try
            {
                client = await _listener.AcceptSocketAsync(_stop.Token);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }

            _ = Serve(client);
        }
    }

    private async Task Serve(Socket client)
    {
        var peer = client.RemoteEndPoint?.ToString();
        try
        {
            var (header, body) = await ReadRequest(client);
            if (header == null)
            {
                Log($"{peer}: no complete request");
                return;
            }

            var lines = header.Split("\r\n");
            var requestLine = lines[0].Split(' ');
            if (requestLine.Length < 2 || requestLine[0] != "GET" || !requestLine[1].StartsWith('/'))
            {
                Log($"{peer}: bad request \"{lines[0]}\"");
                await Send(client, "HTTP/1.0 400 Bad Request\r\n\r\n");
                return;
            }

            var mountPoint = requestLine[1].Substring(1);
            if (!MountPoints.Contains(mountPoint))
            {
                Log($"{peer}: GET /{mountPoint} -> source table");
                await Send(client, "SOURCETABLE 200 OK\r\nServer: NTRIP caster stand-in/1.0\r\nContent-Type: text/plain\r\n"
                                   + $"Content-Length: {_sourceTable.Length}\r\n\r\n");
                await client.SendAsync(_sourceTable, SocketFlags.None);
                return;
            }

            if (_options.User != null && !HasCredentials(lines))
            {
                Log($"{peer}: GET /{mountPoint} -> 401 Unauthorized");
                await Send(client, $"HTTP/1.0 401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"/{mountPoint}\"\r\n\r\n");
                return;
            }

            Log($"{peer}: GET /{mountPoint} -> ICY 200 OK, streaming {_corrections.Length} bytes every {_options.IntervalMilliseconds} ms in chunks of {_options.ChunkBytes}");
            var pending = new StringBuilder(body);
            TakeNmeaLines(pending, peer);
            await Send(client, "ICY 200 OK\r\n");
            Interlocked.Increment(ref _streamsServed);
            await Stream(client, peer, pending);
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException or ObjectDisposedException)
        {
            Log($"{peer}: {ex.Message}");
        }
        finally
        {
            client.Close();
            Log($"{peer}: closed");
        }
    }

    /// <summary>Reads up to the blank line that ends the headers; what follows (a GGA sentence) is the body.</summary>
    private async Task<(string? Header, string Body)> ReadRequest(Socket client)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        timeout.CancelAfter(RequestTimeout);
        var received = new List<byte>();
        var buffer = new byte[1024];
        while (received.Count < MaxRequestBytes)
        {
            var read = await client.ReceiveAsync(buffer, SocketFlags.None, timeout.Token);
            if (read == 0)
            {
                break;
            }

            received.AddRange(buffer.AsSpan(0, read).ToArray());
            var text = Encoding.Latin1.GetString(received.ToArray());
            var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end >= 0)
            {
                return (text.Substring(0, end), text.Substring(end + 4));
            }
        }

        return (null, string.Empty);
    }

    private bool HasCredentials(IEnumerable<string> headerLines)
    {
        const string prefix = "Authorization: Basic ";
        var expected = Convert.ToBase64String(Encoding.Latin1.GetBytes(_options.User + ":" + _options.Password));
        return headerLines.Any(line => line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                                       && line.Substring(prefix.Length).Trim() == expected);
    }

    /// <summary>Sends the correction file round and round while a reader takes the client's further NMEA lines.</summary>
    private async Task Stream(Socket client, string? peer, StringBuilder pending)
    {
        lock (_streamClients)
        {
            _streamClients.Add(client);
        }

        using var gone = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        var reader = ReadNmea(client, peer, pending, gone);
        try
        {
            var offset = 0;
            while (!gone.IsCancellationRequested)
            {
                await Task.Delay(_options.IntervalMilliseconds, gone.Token);
                var chunk = new byte[Math.Min(_options.ChunkBytes, _corrections.Length)];
                for (var i = 0; i < chunk.Length; i++)
                {
                    chunk[i] = _corrections[(offset + i) % _corrections.Length];
                }

                offset = (offset + chunk.Length) % _corrections.Length;
                await client.SendAsync(chunk, SocketFlags.None, gone.Token);
            }
        }
        catch (OperationCanceledException)
        {
            Log($"{peer}: stream ended");
        }
        finally
        {
            lock (_streamClients)
            {
                _streamClients.Remove(client);
            }

            gone.Cancel();
            await reader;
        }
    }

    private async Task ReadNmea(Socket client, string? peer, StringBuilder pending, CancellationTokenSource gone)
    {
        var buffer = new byte[1024];
        try
        {
            while (true)
            {
                var read = await client.ReceiveAsync(buffer, SocketFlags.None, gone.Token);
                if (read == 0)
                {
                    break;
                }

                pending.Append(Encoding.ASCII.GetString(buffer, 0, read));
                TakeNmeaLines(pending, peer);
            }
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ObjectDisposedException)
        {
        }

        // The client left (or was dropped): the stream ends too.
        gone.Cancel();
    }

    private void TakeNmeaLines(StringBuilder pending, string? peer)
    {
        var text = pending.ToString();
        var end = text.LastIndexOf('\n');
        if (end < 0)
        {
            return;
        }

        pending.Remove(0, end + 1);
        foreach (var line in text.Substring(0, end).Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith('$')))
        {
            lock (_receivedNmea)
            {
                _receivedNmea.Add(line);
            }

            // GGA sentences are only logged and recorded here and never change what is streamed,
            // whereas a caster serving a virtual reference station uses the client's position to
            // compute its corrections.
            Log($"{peer}: NMEA {line}");
        }
    }

    private static async Task Send(Socket client, string text)
    {
        await client.SendAsync(Encoding.ASCII.GetBytes(text), SocketFlags.None);
    }
}

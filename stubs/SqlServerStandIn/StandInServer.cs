// Stand-in for Microsoft SQL Server (see README): a small TDS server answering from a seed file.
// This file: the listener and one connection's TDS 7.4 conversation (PRELOGIN, LOGIN7, SQL batch,
// RPC, attention). What a statement returns is decided in Answers.cs.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public sealed class StandInServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly Seed _seed;
    private readonly List<TcpClient> _clients = new List<TcpClient>();

    private StandInServer(TcpListener listener, Seed seed)
    {
        _listener = listener;
        _seed = seed;
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Loads the seed and listens on 127.0.0.1:port (0 picks a free port).</summary>
    public static StandInServer Start(int port, string seedPath)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        var server = new StandInServer(listener, new Seed(seedPath));
        new Thread(server.AcceptLoop) { IsBackground = true, Name = "SqlServerStandIn accept" }.Start();
        return server;
    }

    private void AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch (Exception) { return; } // the listener was stopped
            lock (_clients) _clients.Add(client);
            new Thread(() =>
            {
                // A connection that breaks (client gone, server disposed) ends alone.
                try { new Connection(client.GetStream(), _seed).Run(); }
                catch (Exception) { }
                finally
                {
                    client.Close();
                    lock (_clients) _clients.Remove(client);
                }
            }) { IsBackground = true, Name = "SqlServerStandIn connection" }.Start();
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        lock (_clients) foreach (var c in _clients) c.Close();
    }
}

/// <summary>One client's session: reads TDS messages and writes the replies.</summary>
internal sealed class Connection
{
    private readonly Stream _net;
    private readonly Seed _seed;
    private int _packetSize = 4096;
    private string _database;

    public Connection(Stream net, Seed seed)
    {
        _net = net;
        _seed = seed;
    }

    public void Run()
    {
        while (ReadMessage(out byte type, out byte[] data))
        {
            switch (type)
            {
                case 0x12: Send(Prelogin()); break;
                case 0x10: if (!Login(data)) return; break;
                case 0x01: Send(Batch(data)); break;
                case 0x03: Send(Rpc(data)); break;
                case 0x06: Send(new Tds().Done(0xFD, 0x20, 0).ToArray()); break;
            }
        }
    }

    /// <summary>Reassembles packets up to the one whose status has EOM (0x01).</summary>
    private bool ReadMessage(out byte type, out byte[] data)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        type = 0;
        data = null;
        while (true)
        {
            if (_net.ReadAtLeast(header, 8, false) < 8) return false;
            type = header[0];
            var part = new byte[(header[2] << 8 | header[3]) - 8];
            if (_net.ReadAtLeast(part, part.Length, false) < part.Length) return false;
            body.Write(part);
            if ((header[1] & 0x01) != 0) break;
        }
        data = body.ToArray();
        return true;
    }

    /// <summary>Sends a reply (type 0x04) in packets of the negotiated size.</summary>
    private void Send(byte[] payload)
    {
        int chunk = _packetSize - 8, id = 1;
        for (int at = 0; at < payload.Length; at += chunk)
        {
            int n = Math.Min(chunk, payload.Length - at);
            bool last = at + n >= payload.Length;
            var packet = new byte[n + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            // Every packet carries this same SPID, whereas SQL Server gives each session its own.
            packet[5] = 0x33; // SPID 51
            packet[6] = (byte)id++;
            Array.Copy(payload, at, packet, 8, n);
            _net.Write(packet);
        }
    }

    /// <summary>PRELOGIN answer: VERSION, ENCRYPTION = not supported, INSTOPT, THREADID, MARS off.</summary>
    private static byte[] Prelogin()
    {
        var options = new (byte Token, byte[] Data)[]
        {
            (0x00, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), // 15.0.2000.0
            (0x01, new byte[] { 0x02 }),                     // ENCRYPT_NOT_SUP
            (0x02, new byte[] { 0x00 }),
            (0x03, Array.Empty<byte>()),
            (0x04, new byte[] { 0x00 }),
        };
        var t = new Tds();
        int offset = options.Length * 5 + 1;
        foreach (var (token, d) in options)
        {
            t.U8(token).U8(offset >> 8).U8(offset).U8(d.Length >> 8).U8(d.Length);
            offset += d.Length;
        }
        t.U8(0xFF);
        foreach (var (_, d) in options) t.Bytes(d);
        return t.ToArray();
    }

    /// <summary>LOGIN7: checks user, password and database against the seed. False when refused.</summary>
    private bool Login(byte[] d)
    {
        string Field(int at) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, at), BitConverter.ToUInt16(d, at + 2) * 2);
        string user = Field(40), database = Field(68);
        var pwd = new byte[BitConverter.ToUInt16(d, 46) * 2];
        Array.Copy(d, BitConverter.ToUInt16(d, 44), pwd, 0, pwd.Length);
        for (int i = 0; i < pwd.Length; i++)
        {
            int b = pwd[i] ^ 0xA5;
            pwd[i] = (byte)((b >> 4) | (b << 4));
        }
        int requested = BitConverter.ToInt32(d, 8);

        var (opened, error, errorClass, message) = _seed.Login(user, Encoding.Unicode.GetString(pwd), database);
        var t = new Tds();
        if (opened == null)
        {
            Send(t.Error(error, errorClass, message).Done(0xFD, 0x02, 0).ToArray());
            return false;
        }
        _database = opened;
        t.EnvChange(1, opened, "master");
        t.Token(0xE3, x => x.U8(7).U8(Tds.Collation.Length).Bytes(Tds.Collation).U8(0));
        t.Token(0xAD, x => x.U8(1).U8(0x74).U8(0).U8(0).U8(4).BVarChar("SqlServerStandIn").U8(15).U8(0).U8(0x07).U8(0xD0));
        if (requested > 0) t.EnvChange(4, requested.ToString(), _packetSize.ToString());
        Send(t.Done(0xFD, 0, 0).ToArray());
        if (requested > 0) _packetSize = requested;
        return true;
    }

    /// <summary>SQL batch: ALL_HEADERS, then the UCS-2 text.</summary>
    private byte[] Batch(byte[] d)
    {
        // Only the ALL_HEADERS length is read, to skip the block; the transaction descriptor and
        // other headers inside it are ignored here, whereas SQL Server acts on them.
        int headers = BitConverter.ToInt32(d, 0);
        string text = Encoding.Unicode.GetString(d, headers, d.Length - headers);
        return new Tds().Result(Answers.Statement(_seed, _database, text, Params()), false).ToArray();
    }

    /// <summary>RPC: sp_executesql (id 10 or by name) runs its @stmt; any other name is a stored procedure.</summary>
    private byte[] Rpc(byte[] d)
    {
        var r = new Reader(d, BitConverter.ToInt32(d, 0));
        int nameLength = r.U16();
        string proc = nameLength == 0xFFFF ? "#" + r.U16() : r.Ucs2(nameLength);
        r.U16(); // option flags
        var values = new List<(string Name, string Value)>();
        Result result;
        try
        {
            while (r.More)
            {
                string name = r.Ucs2(r.U8());
                r.U8(); // status flags
                values.Add((name.TrimStart('@'), r.Value()));
            }
            // Only procedure id 10 runs here. SQL Server also accepts the other numbered system
            // procedures, such as sp_prepare, sp_execute and the sp_cursor family, but in this
            // stub they fail with error 208.
            if (proc == "#10" || proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                result = Answers.Statement(_seed, _database, values[0].Value, Params(values.Skip(2)));
            else if (proc.StartsWith('#'))
                result = Result.Fail(208, $"Invalid object name 'procedure id {proc[1..]}'.");
            else
                result = Answers.Procedure(_seed, _database, proc, Params(values));
        }
        catch (NotSupportedException e)
        {
            result = Result.Fail(8016, e.Message);
        }
        return new Tds().Result(result, true).ToArray();
    }

    private static Dictionary<string, string> Params(IEnumerable<(string Name, string Value)> values = null)
    {
        var ps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in values ?? [])
            if (value != null) ps[name] = value;
        return ps;
    }
}

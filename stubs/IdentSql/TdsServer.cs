// Stand-in for the clinic's IDENT SQL Server (see README): accepts Microsoft.Data.SqlClient
// connections (TDS 7.4: PRELOGIN with TLS, LOGIN7, SQL batch, RPC sp_executesql, attention) and
// answers each statement with the rows PostgreSQL computes for its translation.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Npgsql;

namespace IdentSql;

public sealed class TdsServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly NpgsqlDataSource _pg;
    private readonly string _user, _password, _database;
    private readonly X509Certificate2 _certificate;
    private readonly CancellationTokenSource _stop = new();

    /// <param name="database">The name the clients give as Initial Catalog; any other answers 4060.</param>
    public TdsServer(IPAddress address, int port, string pgConnectionString, string user, string password, string database)
    {
        _listener = new TcpListener(address, port);
        _pg = NpgsqlDataSource.Create(pgConnectionString);
        (_user, _password, _database) = (user, password, database);
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=IdentSql stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        _certificate = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        client.NoDelay = true;
        var ct = _stop.Token;
        var net = client.GetStream();
        var tds = new TdsFraming(net);
        try
        {
            var prelogin = await tds.ReadMessageAsync(ct);
            if (prelogin is not { type: TdsFraming.PreLogin }) return;
            byte clientEncryption = ReadPreLoginEncryption(prelogin.Value.body);
            // A client that can do without TLS gets none; one that wants it gets TLS for the whole session.
            byte answer = clientEncryption is 0 or 2 ? (byte)2 : (byte)1;
            await tds.WriteMessageAsync(TdsFraming.Reply, PreLoginResponse(answer), ct);
            if (answer == 1)
            {
                var wrapper = new PreLoginTlsStream(net);
                var ssl = new SslStream(wrapper, false);
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = _certificate,
                    EnabledSslProtocols = SslProtocols.Tls12,
                    ClientCertificateRequired = false,
                }, ct);
                wrapper.Handshaking = false;
                tds.Stream = ssl;
            }

            var login = await tds.ReadMessageAsync(ct);
            if (login is not { type: TdsFraming.Login7 }) return;
            if (!await LoginAsync(tds, login.Value.body, ct)) return;

            var session = new TdsSession(_pg);
            while (!ct.IsCancellationRequested)
            {
                // Messages are read only after the previous reply is written, so an attention sent
                // while a statement runs cancels nothing and is answered afterwards; SQL Server
                // cancels the running statement.
                var message = await tds.ReadMessageAsync(ct);
                if (message == null) return;
                byte[] reply = message.Value.type switch
                {
                    TdsFraming.SqlBatch => await session.RunBatchAsync(message.Value.body, ct),
                    TdsFraming.Rpc => await session.RunRpcAsync(message.Value.body, ct),
                    TdsFraming.Attention => TdsSession.Done(0xFD, 0x0020, 0, 0),
                    _ => TdsSession.Error(50000, 16, $"TDS message type 0x{message.Value.type:X2} is not served.", 0xFD),
                };
                await tds.WriteMessageAsync(TdsFraming.Reply, reply, ct);
            }
        }
        catch (Exception ex) when (ex is IOException or AuthenticationException or OperationCanceledException or SocketException or ObjectDisposedException)
        {
            // the client went away
        }
    }

    private static byte ReadPreLoginEncryption(byte[] body)
    {
        for (int i = 0; i < body.Length && body[i] != 0xFF; i += 5)
        {
            if (body[i] == 0x01)
            {
                int offset = body[i + 1] << 8 | body[i + 2];
                return body[offset];
            }
        }
        return 2;
    }

    private static byte[] PreLoginResponse(byte encryption)
    {
        // VERSION (6 bytes), ENCRYPTION (1), INSTOPT (1), MARS (1), terminator.
        byte[][] values = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new[] { encryption }, new byte[] { 0 }, new byte[] { 0 } };
        byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
        var w = new TdsWriter();
        int offset = tokens.Length * 5 + 1;
        for (int i = 0; i < tokens.Length; i++)
        {
            w.Byte(tokens[i]).Byte((byte)(offset >> 8)).Byte((byte)offset).Byte(0).Byte((byte)values[i].Length);
            offset += values[i].Length;
        }
        w.Byte(0xFF);
        foreach (var v in values) w.Bytes(v);
        return w.ToArray();
    }

    private async Task<bool> LoginAsync(TdsFraming tds, byte[] body, CancellationToken ct)
    {
        var r = new TdsReader(body);
        r.Pos = 8;
        int packetSize = r.Int();
        string Field(int index)
        {
            r.Pos = 36 + index * 4;
            int offset = r.UShort(), length = r.UShort();
            r.Pos = offset;
            return r.Unicode(length);
        }
        string user = Field(1);
        r.Pos = 36 + 2 * 4;
        int pwOffset = r.UShort(), pwLength = r.UShort();
        var pw = new byte[pwLength * 2];
        for (int i = 0; i < pw.Length; i++)
        {
            byte b = (byte)(body[pwOffset + i] ^ 0xA5);
            pw[i] = (byte)(b << 4 | b >> 4);
        }
        string password = Encoding.Unicode.GetString(pw);
        string database = Field(8);

        if (user != _user || password != _password)
        {
            await tds.WriteMessageAsync(TdsFraming.Reply, TdsSession.Error(18456, 14, $"Login failed for user '{user}'.", 0xFD), ct);
            return false;
        }
        if (database.Length > 0 && !string.Equals(database, _database, StringComparison.OrdinalIgnoreCase))
        {
            await tds.WriteMessageAsync(TdsFraming.Reply, TdsSession.Error(4060, 11,
                $"Cannot open database \"{database}\" requested by the login. The login failed.", 0xFD), ct);
            return false;
        }

        var w = new TdsWriter();
        void EnvChange(byte type, byte[] value, byte[] old)
        {
            w.Byte(0xE3).UShort(1 + value.Length + old.Length).Byte(type).Bytes(value).Bytes(old);
        }
        static byte[] BVar(string s) => new TdsWriter().BVarChar(s).ToArray();
        // Only the database, collation and packet size changes are sent; SQL Server also sends a
        // language change and informational messages at login.
        EnvChange(1, BVar(_database), BVar("master"));
        EnvChange(7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[] { 0 });
        packetSize = Math.Clamp(packetSize, 512, 32767);
        EnvChange(4, BVar(packetSize.ToString()), BVar("4096"));
        var ack = new TdsWriter().Byte(1).Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }).BVarChar("IdentSql").Bytes(new byte[] { 16, 0, 0x07, 0xD0 }).ToArray();
        w.Byte(0xAD).UShort(ack.Length).Bytes(ack);
        w.Bytes(TdsSession.Done(0xFD, 0, 0, 0));
        await tds.WriteMessageAsync(TdsFraming.Reply, w.ToArray(), ct);
        tds.PacketSize = packetSize;
        return true;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        _pg.Dispose();
    }
}

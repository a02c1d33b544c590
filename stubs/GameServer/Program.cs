// STAND-IN for the game's login server and game server, which cannot be had here. It is not that
// server: it speaks the protocol of Nd.Net/Nd.Packets on loopback, login on 48300 and one game-server port per
// zone of its world file (25000 + zone), and computes every answer from that world file and from
// what the client sends.
using System.Net;
using System.Net.Sockets;
using Nd.Net;
using Nd.Packets;

namespace Nd.StandIn;

public static class GameServer
{
    public const int LoginPort = 48300, GsPortBase = 25000;

    public static int Main(string[] args)
    {
        if (args.Length < 2) { Console.WriteLine("usage: GameServer <world.txt> <lump.dat>"); return 2; }
        var ports = Start(args[0], args[1]);
        Console.WriteLine($"stand-in: login 127.0.0.1:{LoginPort}, game servers on {string.Join(", ", ports)}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>Loads the world and the lump and starts listening; returns the game-server ports.</summary>
    public static List<int> Start(string worldPath, string lumpPath)
    {
        var world = World.Load(worldPath);
        var lump = new NdCrypto();
        if (!lump.LoadLump(lumpPath)) throw new IOException("lump not loaded: " + lumpPath);
        var ports = new List<int>();
        Listen(LoginPort, c => new LoginClient(world, lump).Run(c));
        foreach (var zone in world.Zones)
        {
            ports.Add(GsPortBase + zone);
            Listen(GsPortBase + zone, c => new GsClient(world, lump, zone).Run(c));
        }
        return ports;
    }

    private static void Listen(int port, Action<TcpClient> serve)
    {
        var l = new TcpListener(IPAddress.Loopback, port);
        l.Start();
        new Thread(() =>
        {
            while (true)
            {
                var c = l.AcceptTcpClient();
                new Thread(() => { try { using (c) serve(c); } catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { } }) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>One client frame: the store header gives the total length.</summary>
    public static byte[] ReadClientFrame(Stream st)
    {
        var hdr = ReadExact(st, 2);
        int total = Wire.U16(hdr, 0);
        if (total < 5) throw new IOException("bad client frame length " + total);
        var f = new byte[total];
        hdr.CopyTo(f, 0);
        ReadExact(st, total - 2).CopyTo(f, 2);
        return f;
    }

    private static byte[] ReadExact(Stream st, int n)
    {
        var b = new byte[n];
        for (int o = 0; o < n;)
        {
            int r = st.Read(b, o, n - o);
            if (r <= 0) throw new IOException("closed");
            o += r;
        }
        return b;
    }
}

/// <summary>The login exchange: SEQ challenge, passport check, LOGIN_SUCCESS or LOGIN_FAIL.</summary>
internal sealed class LoginClient(World world, NdCrypto lump)
{
    public void Run(TcpClient c)
    {
        var st = c.GetStream();
        byte startSeq = (byte)Random.Shared.Next(256);
        var key = new byte[16];
        Random.Shared.NextBytes(key);
        var seq = new byte[20];
        Wire.WritePrefix(seq, seq.Length, Msg.SEQUENCE_NUMBER);
        seq[3] = startSeq;
        key.CopyTo(seq, 4);
        st.Write(seq);

        var cr = lump.Clone();
        cr.SetSeq(startSeq);
        cr.SetPattern(startSeq);
        var body = cr.Decapsulate(GameServer.ReadClientFrame(st), hasBodyTail: true);
        if (body == null || body[2] != Msg.LOGIN) return;
        var (id, pw, _) = NdPassport.Decode(key, body.AsSpan(Wire.PrefixSize));
        byte code = !world.Accounts.TryGetValue(id, out var pass) ? (byte)1 : pass != pw ? (byte)4 : (byte)0;
        if (code != 0)
        {
            var fail = new byte[4];
            Wire.WritePrefix(fail, fail.Length, Msg.LOGIN_FAIL);
            fail[3] = code;
            st.Write(fail);
            return;
        }
        var first = world.Characters.FirstOrDefault(ch => ch.Account == id);
        var ok = new LoginSuccess
        {
            Uid = world.NewUid(id), Account = id, Ip = IPAddress.Loopback.GetAddressBytes(),
            ServerPort = (ushort)(GameServer.GsPortBase + (first?.Zone ?? world.Zones.First())),
        };
        st.Write(ok.ToBytes());
    }
}

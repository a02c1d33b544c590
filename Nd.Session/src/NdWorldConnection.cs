/*
 * Drives a client connection to a login server and then a game server over TCP. Each packet is
 * framed and encapsulated by its own NdCrypto, cloned from a master instance that the constructor
 * loads from a lump file. Login runs on a short-lived socket and returns the game-server details.
 * The caller then calls EnterGameServer, which opens the long-lived game-server socket and crypto
 * that every later method needs; until then those methods throw InvalidOperationException. Every
 * read goes through ReadFrame, which uses the 2-byte length header to read exactly one whole
 * frame.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Nd.Net;

namespace Nd.Session;

/// <summary>
/// Wire-level connection: login handshake, game-server entry, character
/// selection and framed, encrypted send/receive on the game-server socket.
/// </summary>
internal sealed class NdWorldConnection : IDisposable
{
    /// <summary>
    /// Never used for traffic itself; it is only cloned, so every connection starts from the same
    /// loaded but unseeded state.
    /// </summary>
    private readonly NdCrypto _master;
    private TcpClient? _gs;
    private NetworkStream? _gsStream;
    private Socket? _gsSock;
    /// <summary>
    /// Seeded once in EnterGameServer and shared by SendRaw and Send, so all game-server sends pass
    /// through this one instance in call order; null before that, which RequireGs guards for the
    /// public callers.
    /// </summary>
    private NdCrypto? _gsCrypto;

    /// <summary>
    /// Zero until Login succeeds; set from the LoginSuccess reply.
    /// </summary>
    public ushort Uid { get; private set; }

    public NdWorldConnection(string lumpPath)
    {
        _master = new NdCrypto();
        // A constructed instance therefore always has a loaded master; a bad path fails here with
        // IOException.
        if (!_master.LoadLump(lumpPath))
            throw new IOException($"failed to load lump.dat: {lumpPath}");
    }

    // ---------------- login phase ----------------

    public LoginSuccess Login(string host, int port, string id, string pw)
    {
        using var tc = new TcpClient { NoDelay = true };
        tc.Connect(host, port);
        using var st = tc.GetStream();
        // After 15 seconds without data, Read throws IOException instead of blocking forever.
        st.ReadTimeout = 15000;

        // 1) server opens the seq challenge (plaintext)
        byte[] seq = ReadFrame(st);
        // The challenge must hold the 2-byte header, the message id at [2], the start sequence at
        // [3] and the 16-byte session key at [4..19], which is 20 bytes in total.
        if (seq.Length < 20 || seq[2] != Msg.SEQUENCE_NUMBER)
            throw new IOException($"login: unexpected seq packet (len={seq.Length})");
        byte startSeq = seq[3];
        byte[] sessionKey = new byte[16];
        Array.Copy(seq, 4, sessionKey, 0, 16);

        // clone login NdCrypto BEFORE adding seq/pattern state
        var loginCrypto = _master.Clone();
        loginCrypto.SetSeq(startSeq);      // IN_seed_key
        loginCrypto.SetPattern(startSeq);  // packStreamPattern -- SAME startSeq

        // 2) login packet
        byte[] passport = NdPassport.Encode(sessionKey, id, pw, -1);
        byte[] body = PacketBuilder.Login(passport, 256);
        // Encapsulate works on the body buffer and returns how many bytes to write, which may
        // differ from the 214 body length passed in.
        int w = loginCrypto.Encapsulate(body, 214, hasBodyTail: true); // bodyLen=214 with body tail
        st.Write(body, 0, w);

        // 3) response
        byte[] resp = ReadFrame(st);
        // The error code is the byte at [3], or -1 is shown when the frame ends at the message id.
        if (resp[2] == Msg.LOGIN_FAIL)
            throw new IOException(
                $"LOGIN_FAIL errorCode={(resp.Length > 3 ? resp[3] : -1)} (1=baduser 4=badpw 5=already-online)");
        if (resp[2] != Msg.LOGIN_SUCCESS)
            throw new IOException($"login: unexpected response msg={resp[2]}");

        var ok = LoginSuccess.Parse(resp);
        // Stored so the caller can pass it on to EnterGameServer.
        Uid = ok.Uid;
        Log($"login OK uid={ok.Uid} account='{ok.Account}' gs={ok.IpString()}:{ok.ServerPort}");
        return ok;
    }

    // ---------------- game-server phase ----------------

    /// <summary>
    /// Connect to GS, read SEQ, send ENTERGSERVER, then read until ENTER_RESULT.
    /// Returns true when ENTER_RESULT.cResult == 0.
    /// </summary>
    public bool EnterGameServer(string host, int port, string id, ushort uid)
    {
        // Kept in fields rather than a using block because the socket lives until Dispose.
        _gs = new TcpClient { NoDelay = true };
        _gs.Connect(host, port);
        _gsSock = _gs.Client;
        _gsStream = _gs.GetStream();
        _gsStream.ReadTimeout = 20000;

        byte[] seq = ReadFrame(_gsStream);
        // Only 4 bytes are needed here because only the start sequence at [3] is used; the game
        // server sends no session key.
        if (seq.Length < 4 || seq[2] != Msg.SEQUENCE_NUMBER)
            throw new IOException($"GS: unexpected seq packet (len={seq.Length})");

        // fresh instance, seeded exactly like the server's
        _gsCrypto = _master.Clone();
        _gsCrypto.SetSeq(seq[3]);
        _gsCrypto.SetPattern(seq[3]);
        Log($"gs startSeq={seq[3]}");

        // ENTERGSERVER: bodyLen=70, totalStore=72
        SendRaw(PacketBuilder.EnterGServer(id, uid), 70);

        byte[]? er = null;
        // Up to 32 frames are read; each non-matching one is logged and er is reset to null, so
        // after 32 misses the check below throws.
        for (int i = 0; i < 32; i++)
        {
            er = ReadFrame(_gsStream);
            if (er.Length >= 3 && er[2] == Msg.SV_ENTER_RESULT) break;
            Log($"gs: bo qua goi {(er.Length >= 3 ? er[2] : -1)} truoc ENTER_RESULT (len={er.Length})");
            er = null;
        }
        if (er is null) throw new IOException("gs: khong thay ENTER_RESULT sau 32 goi");

        // Read as signed, so 0 means success and a byte of 0xFF reads as -1 and returns false.
        sbyte cResult = (sbyte)er[3];
        Log($"gs ENTER_RESULT cResult={cResult}");
        return cResult == 0;
    }

    // ---------------- character ----------------

    public CharacList RequestCharacterList()
    {
        RequireGs();
        // 3 is the body length handed to Encapsulate; this request has no payload beyond its
        // header.
        SendRaw(PacketBuilder.CharacReqList(), 3);
        byte[]? r = null;
        for (int i = 0; i < 32; i++)
        {
            r = ReadFrame(_gsStream!);
            if (r.Length >= 3 && r[2] == Msg.CHARAC_LIST) break;
            Log($"gs: bo qua goi {(r.Length >= 3 ? r[2] : -1)} truoc CHARAC_LIST (len={r.Length})");
            r = null;
        }
        if (r is null) throw new IOException("gs: khong thay CHARAC_LIST sau 32 goi");
        return CharacList.Parse(r);
    }

    public CharacInfo SelectCharacter(string name, Action<byte[]>? onOther = null)
    {
        RequireGs();
        SendRaw(PacketBuilder.CharacSelect(name), 16);
        // At most 16 frames are read. Any frame before CHARAC_INFO, header-only ones included, goes
        // to onOther so the caller can still handle it.
        for (int i = 0; i < 16; i++)
        {
            byte[] f = ReadFrame(_gsStream!);
            // A frame shorter than 3 bytes has no message id and is passed to onOther.
            if (f.Length >= 3 && f[2] == Msg.CHARAC_INFO)
                return CharacInfo.Parse(f);
            onOther?.Invoke(f);
        }
        throw new IOException("gs: CHARAC_INFO not received after CHARAC_SELECT");
    }

    /// <summary>
    /// CLISTATE_SETGAMESTART: we choose when to enter the world.
    /// </summary>
    public void SendGameStartSignal()
    {
        RequireGs();
        SendRaw(PacketBuilder.GameStartSignal(), 3);
    }

    /// <summary>
    /// Checks only the stream, which EnterGameServer sets together with the socket.
    /// </summary>
    private void RequireGs()
    {
        if (_gsStream is null)
            throw new InvalidOperationException("not connected to GS");
    }

    // ---------------- generic / polling ----------------

    public void Send(Nd.Packets.INdPacket p)
    {
        RequireGs();
        // INdPacket.WireSize is the BODY size (msgLen in the body header), EXCLUDING
        // the 2-byte store_count.
        int body = p.WireSize;
        // For a WireSize of 10 the buffer is 12 bytes: Write fills the 2-byte store_count and the
        // body, and Encapsulate is told the body is 10.
        var buf = new byte[body + 2];            // store_count + body
        p.Write(buf);
        int w = _gsCrypto!.Encapsulate(buf, body, hasBodyTail: false);
        _gsStream!.Write(buf, 0, w);
    }

    /// <summary>Poll for one server frame, or null on timeout.</summary>
    public byte[]? TryReadFrame(int timeoutMs)
    {
        RequireGs();
        // Poll takes microseconds, so 250 ms becomes 250000. Poll also reports readable when the
        // peer has closed, and then ReadFrame throws IOException on the zero-byte read.
        if (!_gsSock!.Poll(timeoutMs * 1000, SelectMode.SelectRead)) return null;
        return ReadFrame(_gsStream!);
    }

    // ---------------- wire IO ----------------

    private void SendRaw(byte[] body, int bodyLen)
    {
        int w = _gsCrypto!.Encapsulate(body, bodyLen, hasBodyTail: false);
        _gsStream!.Write(body, 0, w);
    }

    private static byte[] ReadFrame(NetworkStream st)
    {
        byte[] hdr = ReadExact(st, 2);
        // Lengths from 2 to 8192 are accepted; a length of exactly 2 is a header-only frame and
        // returns just those two bytes.
        int wl = NdCrypto.WireLength(hdr, 0);
        if (wl < 2 || wl > 8192) throw new IOException($"bad wire length {wl}");
        var frame = new byte[wl];
        frame[0] = hdr[0]; frame[1] = hdr[1];
        if (wl > 2)
        {
            byte[] rest = ReadExact(st, wl - 2);
            Array.Copy(rest, 0, frame, 2, wl - 2);
        }
        return frame;
    }

    private static byte[] ReadExact(NetworkStream st, int n)
    {
        byte[] buf = new byte[n];
        int off = 0;
        while (off < n)
        {
            // Read may return fewer bytes than asked, so the loop continues until n bytes have
            // arrived; 0 means the peer closed the connection.
            int r = st.Read(buf, off, n - off);
            if (r <= 0) throw new IOException($"connection closed (wanted {n}, got {off})");
            off += r;
        }
        return buf;
    }

    /// <summary>
    /// Defaults to a no-op so every Log call can run without a null check.
    /// </summary>
    public Action<string> Log = _ => { };

    public void Dispose()
    {
        // Each step has its own try, so a failure disposing the stream still lets the client
        // close.
        try { _gsStream?.Dispose(); } catch { }
        try { _gs?.Close(); } catch { }
    }
}

/*
 * Wraps an inner Thrift transport with the client side of SASL PLAIN, then with length-framed
 * messaging. OpenAsync must run first: it writes the START and OK messages straight to the inner
 * transport and accepts only a COMPLETE reply, after which IsOpen becomes true. From then on
 * WriteAsync only buffers bytes, and each FlushAsync sends the buffer as one frame with a 4-byte
 * big-endian length. ReadAsync serves bytes from one received frame at a time and loads the next
 * frame when the current one is used up. Close clears the handshake and read state, so a later
 * OpenAsync repeats the handshake.
 */
using System.Buffers.Binary;
using Thrift.Transport;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive.Thrift;

/// <summary>
/// PLAIN SASL transport for <c>hive2</c>.
///
/// Performs the client half of the HiveServer2 PLAIN handshake (<c>START</c>, <c>OK</c>,
/// then the server's <c>COMPLETE</c>) over the inner transport. After the handshake the
/// application-level Thrift messages are framed with a 4-byte big-endian length.
///
/// Wire contract: every status byte is followed by a signed 32-bit big-endian payload
/// length and payload. Responses may be <c>OK</c>, <c>BAD</c>, <c>ERROR</c>, or
/// <c>COMPLETE</c>; only <c>COMPLETE</c> completes PLAIN.
///
/// PLAIN has no SASL integrity/confidentiality layer, so application traffic passes through
/// unchanged after handshake.
/// </summary>
public sealed class TSaslPlainTransport : TLayeredTransport
{
    /// <summary>
    /// Status codes sent as the first byte of each SASL message; StatusName maps them back to names
    /// for error text.
    /// </summary>
    private const byte StatusStart = 0x01;
    private const byte StatusOk = 0x02;
    private const byte StatusBad = 0x03;
    private const byte StatusError = 0x04;
    private const byte StatusComplete = 0x05;
    private const string Mechanism = "PLAIN";

    private readonly string _username;
    private readonly string _password;
    /// <summary>
    /// _readFrame holds the current inbound frame and _readPos the next unread index; ReadAsync,
    /// ReadFrameAsync, CheckReadBytesAvailable and Close all share them.
    /// </summary>
    private byte[] _readFrame = [];
    private int _readPos;
    /// <summary>
    /// Collects outbound bytes between flushes; FlushAsync drains it into a single frame.
    /// </summary>
    private readonly MemoryStream _writeBuffer = new();
    private bool _handshakeDone;

    public TSaslPlainTransport(TTransport inner, string username, string password)
        : base(inner)
    {
        _username = username ?? "";
        _password = password ?? "";
    }

    public override bool IsOpen => InnerTransport.IsOpen && _handshakeDone;

    public override async Task OpenAsync(CancellationToken cancellationToken = default)
    {
        if (!InnerTransport.IsOpen)
            await InnerTransport.OpenAsync(cancellationToken);

        // START and the credentials are both written before any reply is read, then flushed
        // together.
        await SendSaslMessageAsync(StatusStart, System.Text.Encoding.UTF8.GetBytes(Mechanism), cancellationToken);
        // RFC 4616 PLAIN response: authzid NUL authcid NUL password (empty authzid).
        var response = System.Text.Encoding.UTF8.GetBytes($"\0{_username}\0{_password}");
        // With username u and password p the payload is the four bytes 00 75 00 70, sent with
        // length 4.
        await SendSaslMessageAsync(StatusOk, response, cancellationToken);
        await InnerTransport.FlushAsync(cancellationToken);

        var (status, payload) = await ReceiveSaslMessageAsync(cancellationToken);
        if (status != StatusComplete)
        {
            var detail = payload.Length > 0 ? System.Text.Encoding.UTF8.GetString(payload) : "(no detail)";
            throw new TTransportException(TTransportException.ExceptionType.Unknown,
                $"SASL PLAIN handshake failed: server status 0x{status:X2} ({StatusName(status)}): {detail}");
        }

        // Set only after COMPLETE arrives, so a failed handshake leaves IsOpen false.
        _handshakeDone = true;
    }

    private static string StatusName(byte s) => s switch
    {
        StatusStart => "START",
        StatusOk => "OK",
        StatusBad => "BAD",
        StatusError => "ERROR",
        StatusComplete => "COMPLETE",
        _ => "UNKNOWN",
    };

    private async Task SendSaslMessageAsync(byte status, byte[] payload, CancellationToken ct)
    {
        var header = new byte[5];
        header[0] = status;
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1, 4), payload.Length);
        await InnerTransport.WriteAsync(header, 0, header.Length, ct);
        if (payload.Length > 0)
            await InnerTransport.WriteAsync(payload, 0, payload.Length, ct);
    }

    private async Task<(byte Status, byte[] Payload)> ReceiveSaslMessageAsync(CancellationToken ct)
    {
        var header = new byte[5];
        await InnerTransport.ReadAllAsync(header, 0, 5, ct);
        var status = header[0];
        var length = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1, 4));
        // Rejects negative lengths and anything above 100 MiB before the payload buffer is
        // allocated.
        if (length < 0 || length > 104_857_600)
        {
            throw new TTransportException(TTransportException.ExceptionType.Unknown,
                $"Bad SASL payload length {length}");
        }
        var payload = new byte[length];
        if (length > 0)
            await InnerTransport.ReadAllAsync(payload, 0, length, ct);
        return (status, payload);
    }

    // Downstream framed-protocol payload and flush framing.
    public override async ValueTask<int> ReadAsync(byte[] buffer, int offset, int length, CancellationToken cancellationToken = default)
    {
        // A read never spans frames: it returns at most the bytes left in the current frame, so
        // asking for 10 with 4 left returns 4. A zero-length frame makes this return 0.
        if (_readPos >= _readFrame.Length)
            await ReadFrameAsync(cancellationToken);

        var toRead = Math.Min(_readFrame.Length - _readPos, length);
        Buffer.BlockCopy(_readFrame, _readPos, buffer, offset, toRead);
        _readPos += toRead;
        return toRead;
    }

    private async Task ReadFrameAsync(CancellationToken ct)
    {
        var sizeBuf = new byte[4];
        await InnerTransport.ReadAllAsync(sizeBuf, 0, 4, ct);
        var size = BinaryPrimitives.ReadInt32BigEndian(sizeBuf);
        if (size < 0)
            throw new TTransportException(TTransportException.ExceptionType.Unknown, $"Negative SASL frame size {size}");
        // Reports the frame size to the base transport's message-size accounting before the body
        // is read.
        UpdateKnownMessageSize(size);

        _readFrame = new byte[size];
        _readPos = 0;
        if (size > 0)
            await InnerTransport.ReadAllAsync(_readFrame, 0, size, ct);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int length, CancellationToken cancellationToken = default)
    {
        _writeBuffer.Write(buffer, offset, length);
        return Task.CompletedTask;
    }

    public override async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        var payload = _writeBuffer.ToArray();
        _writeBuffer.SetLength(0);

        // Frame: 4-byte BE size + payload, then flush.
        var sizeBuf = new byte[4];
        // An empty buffer still produces a frame, made of the four zero length bytes.
        BinaryPrimitives.WriteInt32BigEndian(sizeBuf, payload.Length);
        await InnerTransport.WriteAsync(sizeBuf, 0, 4, cancellationToken);
        if (payload.Length > 0)
            await InnerTransport.WriteAsync(payload, 0, payload.Length, cancellationToken);
        await InnerTransport.FlushAsync(cancellationToken);

        // Resets the base transport's message-size and consumed-byte counters after each sent
        // frame.
        ResetMessageSizeAndConsumedBytes(-1);
    }

    public override void Close()
    {
        // Handshake and read state are cleared so that stale frame bytes are not served after a
        // reopen.
        _handshakeDone = false;
        _readFrame = [];
        _readPos = 0;
        InnerTransport.Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing also disposes the inner transport.
            _writeBuffer.Dispose();
            InnerTransport.Dispose();
        }
    }

    // Checks against the bytes left in the current frame.
    public override void CheckReadBytesAvailable(long numBytes)
    {
        // Compares against the current frame only; with a 100-byte frame and _readPos at 96, a
        // request for 8 bytes throws EndOfFile.
        if (_readFrame.Length - _readPos < numBytes)
        {
            throw new TTransportException(TTransportException.ExceptionType.EndOfFile, "Not enough bytes in SASL frame");
        }
    }
}

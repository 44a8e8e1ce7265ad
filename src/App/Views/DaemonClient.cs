using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using App.Core;

namespace App.Views;

/// <summary>
/// Client to communicate with the helper daemon over a Unix Domain Socket
/// </summary>
public sealed class DaemonClient : IStreamAccess, IDisposable
{
    /// <summary>
    /// Each message is a 4-byte little-endian length followed by the payload. The first request
    /// byte selects the command: 2 lists, 3 opens, 4 reads, 5 closes.
    /// </summary>
    private Socket socket;
    /// <summary>
    /// Zero means no handle is open; Flush and IsSessionOpen rely on this.
    /// </summary>
    private uint handle;

    private readonly string socketPath;
    private int lastError;

    /// <summary>
    /// Default socket path
    /// </summary>
    public static string DefaultSocketPath = AppResources.Strings.Kc();

    /// <summary>
    /// Preferred socket path
    /// </summary>
    public static string PrimarySocketPath = AppResources.Strings.KD();

    /// <summary>
    /// Socket path used when the preferred one does not exist
    /// </summary>
    public static string FallbackSocketPath = AppResources.Strings.Kd();

    /// <summary>
    /// Whether a connection failure has already been logged
    /// </summary>
    private static bool notified = false;

    /// <summary>
    /// Socket path in use
    /// </summary>
    public string GetSocketPath()
    {
        return socketPath;
    }

    /// <summary>
    /// Get last error
    /// </summary>
    /// <returns>Last error</returns>
    public int Position()
    {
        // This is 0 after a successful Exists or Transfer, -1 after a local failure, and otherwise
        // the daemon's nonzero code.
        return lastError;
    }

    /// <summary>
    /// Indicate if a handle is open
    /// </summary>
    /// <returns>True if open, false if not</returns>
    public bool IsSessionOpen()
    {
        return handle != 0 && socket != null;
    }

    /// <summary>
    /// Initialize a client
    /// </summary>
    public DaemonClient() : this(null)
    {
    }

    /// <summary>
    /// Initialize a client
    /// </summary>
    /// <param name="socketPath">Socket path for service</param>
    public DaemonClient(string socketPath)
    {
        // With a null path, the socket path is chosen once, at construction.
        this.socketPath = socketPath ?? ResolveSocketPath();
    }

    /// <summary>
    /// Retrieve the daemon socket path
    /// </summary>
    /// <returns>Path for daemon socket</returns>
    private static string ResolveSocketPath()
    {
        // The fallback is returned without checking that it exists; Connect reports the failure.
        return File.Exists(PrimarySocketPath) ? PrimarySocketPath : FallbackSocketPath;
    }

    /// <summary>
    /// Retrieve a list of entries
    /// </summary>
    /// <param name="socketPath">Socket path for service</param>
    /// <returns>List of entries</returns>
    public static List<DirectoryEntry> ListEntries(string socketPath = null)
    {
        // Each call opens its own connection, and disposal closes it again.
        using var client = new DaemonClient(socketPath);

        try
        {
            // An unreachable daemon gives an empty list rather than an exception.
            if (!client.Connect())
            {
                return new List<DirectoryEntry>();
            }

            return client.GetFileList();
        }
        catch (Exception exception)
        {
            CoreHelpers.Log(AppResources.Strings.js() + exception.Message);
            return new List<DirectoryEntry>();
        }
    }

    /// <summary>
    /// Retrieve file list
    /// </summary>
    /// <returns>File list</returns>
    private List<DirectoryEntry> GetFileList()
    {
        var command = new RequestWriter();
        command.Write8((byte)2);

        QueryToSocket(command.ToArray());

        byte[] data = ConsumeFromSocket();

        var inbound = new ResponseReader(data);

        // Layout: int32 status, uint16 count, then for each entry a uint64 size, uint32
        // attributes, a directory flag byte and three length-prefixed strings.
        int status = inbound.ReadInt32();
        if (status != 0)
        {
            CoreHelpers.Log(AppResources.Strings.jT() + status.ToString());
            return new List<DirectoryEntry>();
        }

        // The count is 16 bits wide, so at most 65535 entries come back.
        int count = inbound.ReadUInt16();

        List<DirectoryEntry> list = new List<DirectoryEntry>(count);
        for (int n = 0; n < count; n++)
        {
            var entry = new DirectoryEntry
            {
                Size = (long)inbound.ReadUInt64(),
                Attributes = (int)inbound.ReadUInt32(),
                IsDirectory = inbound.ReadByte() != 0,
                Name = inbound.ReadString(),
                Path = inbound.ReadString(),
                Label = inbound.ReadString()
            };

            list.Add(entry);
        }

        return list;
    }

    /// <summary>
    /// Create and test socket
    /// </summary>
    /// <returns>True if connected</returns>
    public bool Connect()
    {
        // Check if already connected
        if (socket != null) return true;

        try
        {
            // Send and receive time out, so a silent daemon raises an exception instead of
            // blocking forever.
            var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            s.SendTimeout = s.ReceiveTimeout = 10000; // 10 seconds
            s.Connect(new UnixDomainSocketEndPoint(GetSocketPath()));

            // Set only after Connect succeeds, so a failed attempt leaves the client unconnected,
            // and a later call can try again.
            socket = s;
            // Reset on success, so the next failure is logged again.
            notified = false;
            return true;
        }
        catch (Exception exception)
        {
            // The flag is static, so after one failure no client logs another until some client
            // connects.
            if (!notified)
            {
                CoreHelpers.Log(AppResources.Strings.jt() + GetSocketPath() + AppResources.Strings.aA() + exception.Message + AppResources.Strings.jU());
                notified = true;
            }
            return false;
        }
    }

    /// <summary>
    /// Open an image and read its information
    /// </summary>
    /// <param name="path">Path to image file</param>
    /// <param name="defaultChunkSize">Chunk size to use when none is reported</param>
    /// <returns>Image information</returns>
    public FileInfoRecord Open(string path, int defaultChunkSize)
    {
        if (!Connect())
        {
            throw new ApplicationException(AppResources.Strings.ju() + GetSocketPath());
        }

        // A ref argument needs an initial value; SendAndReceive overwrites it or throws.
        int error = -1;
        byte[] data = SendAndReceive(path, ref error);

        if (error != 0)
        {
            throw new DaemonException(setError(AppResources.Strings.jV() + path, error), error);
        }

        var inbound = new ResponseReader(data);

        // Layout after the status: uint32 handle, uint64 size, uint32 bytes per sector, an access
        // flag byte and two strings.
        uint openedHandle = inbound.ReadUInt32();
        ulong size = inbound.ReadUInt64();
        uint bytesPerSector = inbound.ReadUInt32();
        byte access = inbound.ReadByte();
        string identifier = inbound.ReadString();
        string group = inbound.ReadString();

        // The handle is needed only for this metadata, so it is closed at once; data reads use the
        // handle opened by Exists.
        Close(openedHandle);

        // A zero sector size falls back to defaultChunkSize. For example, size 1048576 with 512
        // gives a ChunkCount of 2048; a divisor of zero or less gives 0.
        int divisor = (int)(bytesPerSector == 0 ? (uint)defaultChunkSize : bytesPerSector);

        return new FileInfoRecord()
        {
            Size = (long)size,
            ChunkSize = divisor,
            ChunkCount = divisor > 0 ? (long)(size / (ulong)(long)(divisor)) : 0,
            Access = access != 0 ? AppResources.Strings.BB() : AppResources.Strings.BC(),
            Identifier = identifier,
            Group = group,
            Checksum = AppResources.Strings.l(),
            IsSparse = false,
            IsEncrypted = false
        };
    }

    /// <summary>
    /// Open an existing path
    /// </summary>
    /// <returns>True if opened</returns>
    public bool Exists(string path)
    {
        if (!Connect())
        {
            lastError = -1;
            return false;
        }

        // Any handle already open is closed first, so the client holds at most one handle.
        Flush();

        int error = -1;
        byte[] data = SendAndReceive(path, ref error);

        if (error != 0)
        {
            lastError = error;
            return false;
        }

        var inbound = new ResponseReader(data);
        // Transfer reads from this handle until the next Flush.
        handle = inbound.ReadUInt32();

        lastError = 0;

        return true;
    }

    /// <summary>
    /// Close the open handle with no regard to response
    /// </summary>
    public void Flush()
    {
        if (handle != 0 && socket != null)
        {
            try
            {
                Close(handle);
            }
            catch (Exception exception)
            {
                CoreHelpers.Log(AppResources.Strings.jv() + exception.Message);
            }

            // Cleared even if Close threw, so the same handle is not closed twice.
            handle = 0;
        }
    }

    /// <summary>
    /// Read bytes from the open handle
    /// </summary>
    /// <param name="sectorOffset">Offset to read from</param>
    /// <param name="data">Destination buffer</param>
    /// <param name="count">Count of bytes to read</param>
    /// <returns>Error code, or 0 if successful</returns>
    public int Transfer(long sectorOffset, byte[] data, int count)
    {
        // Local failures return -1; daemon errors return the daemon's code unchanged.
        if (!IsSessionOpen())
        {
            lastError = -1;
            return -1;
        }

        var command = new RequestWriter();
        // Request: command 4, uint32 handle, int64 sector offset, uint32 byte count.
        command.Write8((byte)4);
        command.Write4(handle);
        command.Write6(sectorOffset);
        command.Write4((uint)count);

        try
        {
            QueryToSocket(command.ToArray());

            byte[] response = ConsumeFromSocket();

            var inbound = new ResponseReader(response);

            int errno = inbound.ReadInt32();
            if (errno != 0)
            {
                lastError = errno;
                return errno;
            }

            // Read data
            int size = (int)Math.Min(inbound.ReadUInt32(), (uint)count);

            // The reported length is capped at count, so a longer reply cannot overrun data; a
            // shorter one has its tail zeroed below.
            inbound.ReadBytes(data, 0, size);

            if (size < count)
            {
                // Clear rest of buffer
                Array.Clear(data, size, count - size);
            }

            lastError = 0;
            return 0;
        }
        catch (Exception exception)
        {
            CoreHelpers.Log(AppResources.Strings.jW() + exception.Message);
            lastError = -1;
            return -1;
        }
    }

    /// <summary>
    ///  Dispose of this instance
    /// </summary>
    public void Dispose()
    {
        // Each step has its own guard, so a failure in one still lets the socket be closed and
        // nulled.
        try
        {
            Flush();
        }
        catch
        {
        }

        try
        {
            // Socket shutdown
            socket?.Shutdown(SocketShutdown.Both);
        }
        catch
        {
        }

        try
        {
            // Close
            socket?.Close();
        }
        catch
        {
        }

        // A null socket lets Connect open a new one if the instance is used again.
        socket = null;
    }

    /// <summary>
    /// Send an open command and receive the response
    /// </summary>
    /// <param name="path">Path to image file</param>
    /// <param name="error">Destination error</param>
    /// <returns>Data</returns>
    private byte[] SendAndReceive(string path, ref int error)
    {
        var command = new RequestWriter();
        command.Write8((byte)3);
        command.Write5(path);

        QueryToSocket(command.ToArray());

        byte[] buffer = ConsumeFromSocket();
        var response = new ResponseReader(buffer);

        // Everything after the status goes back to the caller for parsing.
        error = response.ReadInt32();
        return response.ReadRemaining();
    }

    /// <summary>
    /// Close a handle
    /// </summary>
    /// <param name="handle">Handle to close</param>
    private void Close(uint handle)
    {
        var command = new RequestWriter();
        command.Write8((byte)5);
        command.Write4(handle);

        // A failed send still throws; only reading the reply is guarded.
        QueryToSocket(command.ToArray());

        // The reply is read and dropped so it cannot be taken as the answer to the next request.
        try
        {
            ConsumeFromSocket();
        }
        catch
        {
        }
    }

    private void QueryToSocket(byte[] data)
    {
        if (socket is null) throw new IOException(AppResources.Strings.jw());

        // Little-endian length prefix
        var l = new byte[4];
        var d = (uint)data.Length;
        l[0] = (byte)(d & 0xFF);
        l[1] = (byte)((d >> 8) & 0xFF);
        l[2] = (byte)((d >> 16) & 0xFF);
        l[3] = (byte)((d >> 24) & 0xFF);

        // The header and payload are sent separately; an empty payload sends only the length, e.g.
        // 5 bytes are prefixed 05 00 00 00.
        socket.Send(l);
        if (data.Length != 0) socket.Send(data);
    }

    /// <summary>
    /// Read a length-prefixed message from the socket
    /// </summary>
    /// <returns>Data or empty if none</returns>
    private byte[] ConsumeFromSocket()
    {
        byte[] header = ConsumeExactFromSocket(4);
        uint expected = (uint)header[0] | ((uint)header[1] << 8) | ((uint)header[2] << 16) | ((uint)header[3] << 24);
        // A zero length returns an empty array without another receive.
        if (expected != 0)
        {
            return ConsumeExactFromSocket((int)expected);
        }
        return Array.Empty<byte>();
    }

    /// <summary>
    /// Read an exact number of bytes from the socket
    /// </summary>
    /// <param name="count">Number of bytes to read</param>
    private byte[] ConsumeExactFromSocket(int count)
    {
        var data = new byte[count];
        // Counts the bytes received so far; the loop ends once count bytes are in.
        int remaining = 0;
        while (remaining < count)
        {
            int received = socket.Receive(data, remaining, count - remaining, SocketFlags.None);
            // Receive returns 0 when the peer closes, which is treated as a truncated message.
            if (received <= 0)
            {
                throw new IOException(AppResources.Strings.jX());
            }
            remaining += received;
        }
        return data;
    }

    /// <summary>
    /// Build error string
    /// </summary>
    /// <param name="file">Message prefix</param>
    /// <param name="error">Error identifier</param>
    private static string setError(string file, int error)
    {
        string message;

        // Codes -1 to -7 have fixed texts; any other code appears as a number, with separate
        // wording for positive and negative codes.
        switch (error)
        {
            case -1:
                message = AppResources.Strings.jx();
                break;
            case -2:
                message = AppResources.Strings.jY();
                break;
            case -3:
                message = AppResources.Strings.jy();
                break;
            case -4:
                message = AppResources.Strings.jZ();
                break;
            case -5:
                message = AppResources.Strings.jz();
                break;
            case -6:
                message = AppResources.Strings.KA();
                break;
            case -7:
                message = AppResources.Strings.Ka();
                break;
            default:
                message = error > 0 ? AppResources.Strings.Kb() + error : AppResources.Strings.KB() + error;
                break;
        }

        return file + AppResources.Strings.KC() + message;
    }
}

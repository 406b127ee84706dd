/*
 * Tests the fragment transport in process: a payload is deflated, split into fragments of at most
 * ChunkSize bytes, each carrying an id, index, count and its part, and a Reassembler returns the
 * inflated payload only once every fragment of an id has arrived. One test sends over a real
 * loopback connection and pumps the receiver by hand; the others feed hand-built fragments
 * straight to Receive. It also checks the limit on inflated size and how ReefId prefixes account
 * ids.
 */
using System.Net;
using System.Net.Sockets;

namespace ReefCharacters.Tests;

// The fragments the copies travel in, and the account ids they are stored under.
public class TransportTests
{
    /// <summary>
    /// Passed as the calling rpc with hand-built fragments; it has no socket.
    /// </summary>
    static readonly ZRpc sender = new ZRpc(null);

    /// <summary>
    /// Writes id, index, count and part in that order, then wraps the bytes in a new package so it
    /// is read like a received one.
    /// </summary>
    static ZPackage Fragment(long id, int index, int count, byte[] part)
    {
        var pkg = new ZPackage();
        pkg.Write(id);
        pkg.Write(index);
        pkg.Write(count);
        pkg.Write(part);
        return new ZPackage(pkg.GetArray());
    }

    static byte[] Random(int length)
    {
        var bytes = new byte[length];
        // Seeding with the length gives the same bytes on every run.
        new Random(length).NextBytes(bytes);
        return bytes;
    }

    [Fact]
    public async Task Copy_larger_than_a_fragment_arrives_whole_over_the_connection()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var socket = new ZSteamSocket("localhost", ((IPEndPoint)listener.LocalEndpoint).Port, "765");
        var receiver = new ZRpc(new ZSteamSocket(listener.AcceptTcpClient()));
        var reassembler = new Transport.Reassembler();
        // 600000 random bytes barely compress, so the deflated data spans three fragments, as
        // asserted below.
        byte[] payload = Random(600000), received = null;
        int fragments = 0;
        receiver.Register<ZPackage>(Transport.RpcProfile, (rpc, pkg) =>
        {
            fragments++;
            // Only the first non-null result is kept.
            received ??= reassembler.Receive(rpc, pkg);
        });

        // The send runs on another task because this thread must keep calling Update for the
        // receiver to read.
        var send = Task.Run(() => Transport.RunSync(Transport.Send(new ZNetPeer(socket), Transport.RpcProfile, payload), socket));
        // Up to 2000 rounds of 5 ms, about 10 s, before the assertion fails.
        for (int i = 0; i < 2000 && received == null; i++)
        {
            receiver.Update();
            Thread.Sleep(5);
        }

        Assert.Equal(payload, received);
        Assert.Equal(3, fragments);
        await send;
        listener.Stop();
    }

    [Fact]
    public void Fragments_out_of_order_and_repeated_give_the_payload_once()
    {
        // Fragments carry slices of the deflated data, not of the payload itself.
        byte[] payload = Random(600000), data = Transport.Deflate(payload);
        byte[] Part(int i) => data.Skip(i * Transport.ChunkSize).Take(Transport.ChunkSize).ToArray();
        var reassembler = new Transport.Reassembler();

        // Part 2 first, then part 0 twice: the repeat changes nothing, and part 1 completes the
        // set and returns the payload.
        Assert.Null(reassembler.Receive(sender, Fragment(1, 2, 3, Part(2))));
        Assert.Null(reassembler.Receive(sender, Fragment(1, 0, 3, Part(0))));
        Assert.Null(reassembler.Receive(sender, Fragment(1, 0, 3, Part(0))));
        Assert.Equal(payload, reassembler.Receive(sender, Fragment(1, 1, 3, Part(1))));
        // A fragment for an id that already completed gives null, not a second payload.
        Assert.Null(reassembler.Receive(sender, Fragment(1, 2, 3, Part(2))));
    }

    [Fact]
    public void Malformed_fragments_give_nothing()
    {
        byte[] payload = Random(1000), data = Transport.Deflate(payload);
        byte[] head = data.Take(500).ToArray(), tail = data.Skip(500).ToArray();
        var reassembler = new Transport.Reassembler();

        // All refused: a count that differs from id 2's first fragment, a part longer than
        // ChunkSize, a count of 1000 never completed, an index equal to count, and a negative
        // index.
        Assert.Null(reassembler.Receive(sender, Fragment(2, 0, 2, head)));
        Assert.Null(reassembler.Receive(sender, Fragment(2, 1, 3, tail)));
        Assert.Null(reassembler.Receive(sender, Fragment(3, 0, 1, new byte[Transport.ChunkSize + 1])));
        Assert.Null(reassembler.Receive(sender, Fragment(4, 0, 1000, head)));
        Assert.Null(reassembler.Receive(sender, Fragment(5, 1, 1, data)));
        Assert.Null(reassembler.Receive(sender, Fragment(5, -1, 1, data)));
        // A count of zero returns an empty payload at once, not null.
        Assert.Empty(reassembler.Receive(sender, Fragment(6, 0, 0, Array.Empty<byte>())));
        // The fragment with the disagreeing count left the first one's entry as it was.
        Assert.Equal(payload, reassembler.Receive(sender, Fragment(2, 1, 2, tail)));
    }

    [Fact]
    public void Payload_inflating_past_64_MiB_throws()
    {
        // Zeros deflate to a small fragment, so the 64 MiB limit is hit while inflating, not by
        // the fragment's size.
        byte[] data = Transport.Deflate(new byte[64 * 1024 * 1024 + 1]);

        Assert.Throws<InvalidDataException>(() => new Transport.Reassembler().Receive(sender, Fragment(7, 0, 1, data)));
    }

    [Fact]
    public void Account_id_prefixes_Steam_ids_only()
    {
        // A numeric id gets Steam_, an id that already has a prefix is kept as it is, and an empty
        // one becomes Unknown.
        Assert.Equal("Steam_76561198000000001", Transport.ReefId("76561198000000001"));
        Assert.Equal("Xbox_2535", Transport.ReefId("Xbox_2535"));
        Assert.Equal("Unknown", Transport.ReefId(""));
    }
}

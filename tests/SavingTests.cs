/*
 * Checks saving end to end: each client save is pushed and stored under the account's file, quit
 * pushes synchronously before the socket closes, the server refuses bad pushes without touching
 * its copy, and backups follow the configured interval and count. Push skips the example client
 * and sends a hand-built profile over its own connection, optionally after a PeerInfo message, to
 * reach the server's checks directly. Each test starts its own server on a free port.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ReefCharacters.Tests;

// Pushes, server storage and backups, run from the example's server and client (jobs J9 to J11).
public class SavingTests
{
    static string Stored(string dir) => Path.Combine(dir, "characters_local", "Steam_765_alice.fch");

    [Fact]
    public void Each_save_is_pushed_and_quit_pushes_synchronously()
    {
        int port = Example.FreePort();
        string serverDir = Example.NewFolder();
        using var server = Example.Server(serverDir, port);
        using var client = Example.Client(Example.NewFolder(), port, "Alice");

        client.Send("pickup sword", "save");
        // The byte count the client logs must match the size in the server's saved line for the
        // same account.
        int pushed = Example.Bytes(client.WaitFor("pushed"));
        server.WaitFor($"saved Steam_765_alice.fch ({pushed} B) from Steam_765");
        client.Send("pickup axe", "quit");
        string output = client.Exit();

        // The quit push is marked synchronous and the socket close waits for it.
        Assert.Contains("(synchronous)", output);
        Assert.Contains("socket close: waited", output);
        // The second saved line is the quit push, so the stored copy must hold items picked up
        // before both saves.
        server.WaitFor("saved Steam_765_alice.fch", 2);
        string stored = Encoding.UTF8.GetString(Transport.ReadProfileFile(Stored(serverDir), FileHelpers.FileSource.Local));
        Assert.Contains("sword", stored);
        Assert.Contains("axe", stored);
    }

    // A push the normal client never sends, straight through the stand-in's connection.
    static void Push(Example server, int port, string name, byte[] payload, string expected)
    {
        var socket = new ZSteamSocket("localhost", port, "765");
        var peer = new ZNetPeer(socket);
        // A null name skips PeerInfo, so the server sees a peer that never logged in.
        if (name != null)
        {
            var info = new ZPackage();
            // The package holds a long value and then the player name the server compares with the
            // profile.
            info.Write(1L);
            info.Write(name);
            peer.m_rpc.Invoke("PeerInfo", info);
        }
        // RunSync drives the whole send on this socket before the rejection line is awaited.
        Transport.RunSync(Transport.Send(peer, Transport.RpcProfile, payload), socket);
        server.WaitFor("rejected profile from Steam_765: " + expected);
        socket.Close();
    }

    [Fact]
    public void Server_rejects_unusable_pushes_and_keeps_its_file()
    {
        int port = Example.FreePort();
        string serverDir = Example.NewFolder();
        using var server = Example.Server(serverDir, port);
        Example.Session(Example.NewFolder(), port, "Alice", "pickup sword");
        server.WaitFor("saved Steam_765_alice.fch");
        byte[] stored = File.ReadAllBytes(Stored(serverDir));
        byte[] copy = Transport.ReadProfileFile(Stored(serverDir), FileHelpers.FileSource.Local);

        // Each push fails a different check: no login, bytes that are not a character, a differing
        // name, a null payload logged as empty, and a name with a slash.
        Push(server, port, null, copy, "peer not logged in");
        Push(server, port, "Alice", Encoding.UTF8.GetBytes("not a character"), "vanilla loader refused the bytes");
        Push(server, port, "Bob", copy, "name mismatch (profile 'alice', peer 'bob')");
        Push(server, port, "Alice", null, "empty");
        Push(server, port, "a/b", copy, "player name is not usable as a file name");

        // The stored file is unchanged and no other file appeared beside it.
        Assert.Equal(stored, File.ReadAllBytes(Stored(serverDir)));
        Assert.Equal(new[] { Stored(serverDir) }, Directory.GetFiles(Path.GetDirectoryName(Stored(serverDir))!));
    }

    [Fact]
    public void Backups_are_dated_pruned_and_spaced_by_the_interval()
    {
        // Interval 0 lets every save make a backup, and only the two newest are kept.
        string serverDir = Example.NewFolder("[Server]\nBackup interval minutes = 0\nBackups to keep = 2\n");
        string backups = Path.Combine(serverDir, "characters_local", "backups", "Steam_765_alice");
        int port = Example.FreePort();
        using (var server = Example.Server(serverDir, port))
        {
            Example.Session(Example.NewFolder(), port, "Alice", "save", "save", "save");
            // Three saves plus the quit push give four saved lines, and three distinct backup
            // names are expected.
            server.WaitFor("saved Steam_765_alice.fch", 4);
            var made = Regex.Matches(server.Output, @"backup Steam_765_alice/(\S+) ").Select(m => m.Groups[1].Value).ToList();

            Assert.Equal(3, made.Distinct().Count());
            // Names are timestamps with dashes in place of colons and an optional numeric suffix
            // that keeps them distinct.
            Assert.All(made, name => Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d-\d\d-\d\d(-\d+)?\.fch$", name));
            // Only the backups after the first remain on disk, so the oldest was pruned down to
            // the kept two.
            Assert.Equal(made.Skip(1).Order(), Directory.GetFiles(backups).Select(Path.GetFileName).Order());
        }

        // Without the config the default interval applies, so the next backup is skipped because
        // of the last one.
        File.Delete(Path.Combine(serverDir, "BepInEx", "config", "reef.characters.cfg"));
        // A new port for the restarted server on the same folder.
        port = Example.FreePort();
        using (var server = Example.Server(serverDir, port))
        {
            Example.Session(Example.NewFolder(), port, "Alice", "save");
            server.WaitFor("backup Steam_765_alice skipped: last one");
        }
    }
}

/*
 * Checks the login gate end to end with a real server and client process: a new character is
 * accepted, a stored server copy replaces an older local file, and refusals stop the client before
 * it spawns while its local file stays unchanged. Each test uses fresh temp folders and a free
 * port, so tests share no state. Server files are deleted, cut short or written by hand between
 * sessions, and a config file or adminlist.txt changes the server's rules. Error texts come from
 * Client.ErrorText, so the assertions follow the messages the code produces.
 */
namespace ReefCharacters.Tests;

// The login gate, run from the example's server and client (jobs J1 to J8).
public class LoginTests
{
    /// <summary>
    /// The client's own file for Alice in its game folder.
    /// </summary>
    static string Local(string dir) => Path.Combine(dir, "characters_local", "alice.fch");

    /// <summary>
    /// The server's copy of the same character, named by account id and lower-case name.
    /// </summary>
    static string Stored(string dir) => Path.Combine(dir, "characters_local", "Steam_765_alice.fch");

    [Fact]
    public void Plugin_loads_and_a_new_character_is_accepted()
    {
        int port = Example.FreePort();
        using var server = Example.Server(Example.NewFolder(), port);
        using var client = Example.Client(Example.NewFolder(), port, "Alice");

        // Contains does not wait, so the spawn line is awaited first before the load lines are
        // checked.
        client.WaitFor("spawned 'Alice'");
        Assert.Contains("Reef Characters 0.1.1 loaded (build: reef)", server.Output);
        Assert.Contains("Reef Characters 0.1.1 loaded (build: reef)", client.Output);
        server.WaitFor("no profile for Steam_765_alice, new character accepted");
        client.WaitFor("no server copy, new character accepted");
    }

    [Fact]
    public void Stored_copy_replaces_an_older_local_file_which_is_kept_once()
    {
        int port = Example.FreePort();
        string serverDir = Example.NewFolder(), older = Example.NewFolder();
        using var server = Example.Server(serverDir, port);
        // The first session leaves an old local Alice in folder older; the second, from a new
        // folder, stores a later copy holding a sword on the server.
        Example.Session(older, port, "Alice");
        Example.Session(Example.NewFolder(), port, "Alice", "pickup sword");
        // The second saved line comes from the second session, so the sword is stored before
        // reconnecting.
        server.WaitFor("saved Steam_765_alice.fch", 2);
        // Read before reconnecting, to compare with the backup the client writes when its file is
        // replaced.
        byte[] olderBytes = File.ReadAllBytes(Local(older));

        using (var client = Example.Client(older, port, "Alice"))
        {
            client.WaitFor("spawned 'Alice' with inventory: sword");
            // The size the server logs as sent must match the size the client logs as loaded.
            int sent = Example.Bytes(server.WaitFor("sent Steam_765_alice.fch", 2));
            Assert.Contains($"server copy loaded ({sent} B)", client.Output);
            // After the swap the local file holds the same profile as the server's copy.
            Assert.Equal(Transport.ReadProfileFile(Stored(serverDir), FileHelpers.FileSource.Local),
                Transport.ReadProfileFile(Local(older), FileHelpers.FileSource.Local));
            // The replaced file is kept byte for byte under .beforereef, and a .old file exists as
            // well.
            Assert.Equal(olderBytes, File.ReadAllBytes(Local(older) + ".beforereef"));
            Assert.True(File.Exists(Local(older) + ".old"));
            client.Send("quit");
            client.Exit();
        }
        // A later session leaves .beforereef as it was: it keeps the file from the first
        // replacement.
        Example.Session(older, port, "Alice");
        Assert.Equal(olderBytes, File.ReadAllBytes(Local(older) + ".beforereef"));
    }

    [Fact]
    public void Local_progress_without_a_server_copy_is_refused_and_not_saved()
    {
        int port = Example.FreePort();
        string serverDir = Example.NewFolder(), dir = Example.NewFolder();
        using var server = Example.Server(serverDir, port);
        Example.Session(dir, port, "Alice");
        server.WaitFor("saved Steam_765_alice.fch");
        // With the server copy deleted, the local character has progress the server has no record
        // of.
        File.Delete(Stored(serverDir));
        byte[] before = File.ReadAllBytes(Local(dir));

        using var client = Example.Client(dir, port, "Alice");
        // No quit is sent: the refused client must end on its own within Exit's 30 seconds.
        string output = client.Exit();

        Assert.Contains("connection error: " + Client.ErrorText(Client.ErrLocalProgress), output);
        Assert.Contains("save skipped", output);
        Assert.DoesNotContain("spawned", output);
        Assert.Equal(before, File.ReadAllBytes(Local(dir)));
    }

    [Fact]
    public void Unreadable_server_copy_is_refused_and_not_saved()
    {
        int port = Example.FreePort();
        string serverDir = Example.NewFolder(), dir = Example.NewFolder();
        using var server = Example.Server(serverDir, port);
        Example.Session(dir, port, "Alice", "pickup sword");
        server.WaitFor("saved Steam_765_alice.fch");
        // Cut short inside its bytes: the hash is gone and the length field promises more.
        byte[] stored = File.ReadAllBytes(Stored(serverDir));
        File.WriteAllBytes(Stored(serverDir), stored.Take(20).ToArray());
        // Kept to prove the refused login leaves the local file unchanged.
        byte[] before = File.ReadAllBytes(Local(dir));

        using var client = Example.Client(dir, port, "Alice");
        string output = client.Exit();

        Assert.Contains("connection error: " + Client.ErrorText(Client.ErrServerCopyCorrupt), output);
        Assert.Contains("save skipped", output);
        Assert.Equal(before, File.ReadAllBytes(Local(dir)));
        // No file starting with reef-probe_ is left in the client's character folder after the
        // refusal.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(Local(dir))!, "reef-probe_*"));
    }

    [Fact]
    public void Respawn_is_held_until_the_timeout_and_saves_meanwhile_are_not_pushed()
    {
        int port = Example.FreePort();
        string serverDir = Example.NewFolder();
        // No session has run yet, so the server's character folder is made by hand.
        Directory.CreateDirectory(Path.GetDirectoryName(Stored(serverDir))!);
        // The file holds only four bytes, a length field of int.MaxValue, which the server logs as
        // an implausible profile length.
        File.WriteAllBytes(Stored(serverDir), BitConverter.GetBytes(int.MaxValue));
        using var server = Example.Server(serverDir, port);
        // 1 is below the option's range and is clamped to 5.
        using var client = Example.Client(Example.NewFolder("[Client]\nProfile timeout = 1\n"), port, "Alice");

        // Timing starts at the waiting line, so the gap to the timeout line shows which timeout
        // was used.
        double waiting = client.Seen("waiting for the server copy").At;
        // A save during the wait must not lead to any pushed line.
        client.Send("save");
        server.WaitFor("implausible profile length");
        string output = client.Exit();

        Assert.Contains("the server did not send the character in 5 s", output);
        // More than 4 s between the two lines shows the clamped 5 s was used, not 1 s.
        Assert.True(client.Seen("did not send the character").At - waiting > 4);
        Assert.Contains("connection error: " + Client.ErrorText(Client.ErrTimeout), output);
        Assert.DoesNotContain("spawned", output);
        Assert.DoesNotContain("pushed", output);
    }

    [Fact]
    public void Second_character_on_an_account_is_refused_unless_admin()
    {
        int port = Example.FreePort();
        string serverDir = Example.NewFolder("[Server]\nOne character per account = true\n");
        using var server = Example.Server(serverDir, port);
        Example.Session(Example.NewFolder(), port, "Alice");
        server.WaitFor("saved Steam_765_alice.fch");

        // Same default account, second name Bob, refused while Alice is stored for it.
        using (var client = Example.Client(Example.NewFolder(), port, "Bob"))
            Assert.Contains("connection error: " + Client.ErrorText(Server.ErrSecondCharacter), client.Exit());
        server.WaitFor("refused Steam_765: second character 'bob'");

        // Listing the account id in adminlist.txt lets the next login through on the same running
        // server.
        File.WriteAllText(Path.Combine(serverDir, "adminlist.txt"), "765\n");
        using var admin = Example.Client(Example.NewFolder(), port, "Bob");
        admin.WaitFor("spawned 'Bob'");
        server.WaitFor("no profile for Steam_765_bob, new character accepted");
    }
}

namespace ReefCharacters.Tests;

// Extra saves mid-session (job J12): after a chest is closed, and periodically.
public class ExtraSaveTests
{
    [Fact]
    public void Changes_are_saved_after_a_chest_closes_and_once_a_minute()
    {
        int port = Example.FreePort();
        using var server = Example.Server(Example.NewFolder(), port);
        using var chest = Example.Client(Example.NewFolder("[Client]\nContainer save delay = 3\n"), port, "Alice");
        using var periodic = Example.Client(Example.NewFolder("[Client]\nSave interval minutes = 1\n"), port, "Bob", "766");

        double ready = chest.Seen("spawned").At;
        chest.Send("open", "close", "pickup stone", "open", "store stone", "close");
        double first = chest.Seen("extra save (container closed)").At;
        // The close came at once, the save waits for 10 s after the copy was applied.
        Assert.True(first - ready > 8);
        chest.WaitFor("pushed");

        // Nothing changed: no save. Then a skill change, and a second close restarts the delay.
        chest.Send("open", "close", "wait 11", "skill swords", "open", "close", "wait 2", "open", "hide");
        double second = chest.Seen("extra save (container closed)", 2).At;
        Assert.True(chest.Seen("> skill swords").At < second);
        Assert.True(second - chest.Seen("> hide").At > 2);
        chest.WaitFor("pushed", 2);

        double spawned = periodic.Seen("spawned").At;
        periodic.Send("pickup gem");
        double saved = periodic.Seen("extra save (periodic)", seconds: 80).At;
        Assert.True(saved - spawned > 50);
        periodic.WaitFor("pushed");
    }
}

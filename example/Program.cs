using System;
using System.IO;
using Example;

// The host's part: starts the game with the plugin in the Bazaar and reads the player's commands,
// one a line, from standard input. "guest COMMAND" runs a command as a second player, whose own
// machine joins on first use.
var folder = Directory.GetCurrentDirectory();
var host = new World(true, 101, folder, new[] { (101u, "Host") }, Console.Out);
Machine? guest = null;
Action step = host.Frame;
string? line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line == "") continue;
    Console.WriteLine("> " + line);
    if (line.Equals("quit", StringComparison.OrdinalIgnoreCase)) break;
    if (!line.StartsWith("guest ", StringComparison.OrdinalIgnoreCase)) { Commands.Run(host, line, step); continue; }
    if (guest == null)
    {
        host.Join(102, "Guest");
        guest = new Machine(false, 102u, Path.Combine(folder, "guest"), new[] { (101u, "Host"), (102u, "Guest") },
            new PrefixWriter("guest| "), host.StageName, host.StageNumber);
        step = host.Link(guest.World);
        // Joining takes a moment, in which the host's snapshots reach the new player.
        for (int i = 0; i < 30; i++) step();
    }
    guest.Run(line.Substring(6), step);
}

/// <summary>Marks the guest's lines on the shared console.</summary>
sealed class PrefixWriter(string prefix) : StringWriter
{
    public override void WriteLine(string? value) => Console.WriteLine(prefix + value);
}

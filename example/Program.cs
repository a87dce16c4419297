using System;
using System.IO;
using Example;

// The host's part: starts the game with the plugin in the Bazaar and reads the player's commands,
// one a line, from standard input.
var host = new World(true, 101, Directory.GetCurrentDirectory(), new[] { (101u, "Host") });
void Step() => host.Frame();
string? line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim() == "") continue;
    Console.WriteLine("> " + line.Trim());
    if (line.Trim().Equals("quit", StringComparison.OrdinalIgnoreCase)) break;
    Commands.Run(host, line, Step);
}

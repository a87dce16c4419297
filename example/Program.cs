using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Example;

// The host's part: starts the game with the plugin in the Bazaar and reads the player's commands,
// one a line, from standard input. "guest COMMAND" runs a command as a second player, whose own
// copy of the game and plugin joins on first use.
var folder = Directory.GetCurrentDirectory();
var host = new World(true, 101, folder, new[] { (101u, "Host") }, Console.Out);
Guest? guest = null;
void Step()
{
    host.Frame();
    if (guest == null) return;
    guest.World.Frame();
    guest.World.Apply(host.Replicate()); host.Apply(guest.World.Replicate());
}
string? line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line == "") continue;
    Console.WriteLine("> " + line);
    if (line.Equals("quit", StringComparison.OrdinalIgnoreCase)) break;
    if (line.StartsWith("guest ", StringComparison.OrdinalIgnoreCase))
    {
        if (guest == null)
        {
            guest = new Guest(host, Path.Combine(folder, "guest"));
            // Joining takes a moment, in which the host's snapshots reach the new player.
            for (int i = 0; i < 30; i++) Step();
        }
        guest.Run(line.Substring(6), Step);
    }
    else Commands.Run(host, line, Step);
}

/// <summary>
/// The second player's machine: the example, the plugin, the stand-in and their libraries loaded
/// again in a context of their own, so that every static is the guest's.
/// </summary>
sealed class Guest : AssemblyLoadContext
{
    public readonly dynamic World;
    readonly MethodInfo run;

    public Guest(World host, string folder) : base("guest")
    {
        var example = LoadFromAssemblyPath(typeof(World).Assembly.Location);
        host.Join(102, "Guest");
        World = Activator.CreateInstance(example.GetType("Example.World")!, false, 102u, folder,
            new[] { (101u, "Host"), (102u, "Guest") }, new PrefixWriter("guest| "), host.StageName, host.StageNumber)!;
        // The network between the two machines: each side's outgoing bytes arrive at the other.
        host.ToPeer = (Action<byte[]>)Delegate.CreateDelegate(typeof(Action<byte[]>), (object)World, "FromPeer");
        World.ToPeer = (Action<byte[]>)host.FromPeer;
        host.StageLoaded = (name, number) => World.LoadStage(name, number);
        run = example.GetType("Example.Commands")!.GetMethod("Run")!;
    }

    protected override Assembly? Load(AssemblyName name)
    {
        var path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
        return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
    }

    public void Run(string line, Action step) => run.Invoke(null, new object[] { World, line, step });
}

/// <summary>Marks the guest's lines on the shared console.</summary>
sealed class PrefixWriter(string prefix) : StringWriter
{
    public override void WriteLine(string? value) => Console.WriteLine(prefix + value);
}

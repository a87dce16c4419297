using System.Reflection;
using Example;

namespace BazaarCasino.Tests;

/// <summary>
/// A player at a machine: the example's world with the plugin, on a machine of its own so
/// every test has its own statics, driven by the typed commands.
/// </summary>
sealed class Player
{
    readonly StringWriter output = new();
    public readonly string Folder = Directory.CreateTempSubdirectory("casino").FullName;
    public readonly Machine Machine;
    public Action Step;

    public Player(string config = "", uint id = 101, Player? host = null)
    {
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", "local.norveren.bazaarcasino.cfg"), config);
        var players = host == null ? new[] { (101u, "Host") } : new[] { (101u, "Host"), (102u, "Guest") };
        host?.Machine.World.Join(102u, "Guest");
        Machine = new Machine(host == null, id, Folder, players, (TextWriter)output, "bazaar", 1);
        Step = () => Machine.World.Frame();
        if (host != null) host.Step = Step = host.Machine.World.Link(Machine.World);
    }

    public string Log => output.ToString();
    public uint Gold => Machine.World.Master.money;

    /// <summary>Runs the command lines and returns what they printed.</summary>
    public string Do(params string[] lines)
    {
        int from = output.GetStringBuilder().Length;
        foreach (var line in lines) Machine.Run(line, Step);
        return output.ToString()[from..];
    }

    /// <summary>Waits until the player sees the text, and returns that look.</summary>
    public string WaitFor(string text, float seconds = 40)
    {
        for (float waited = 0; waited < seconds; waited += .5f)
        {
            var seen = Do("wait 0.5", "look");
            if (seen.Contains(text)) return seen;
        }
        throw new TimeoutException("Never saw " + text + " in:\n" + Do("look"));
    }

    /// <summary>The live objects of a type on this machine, by the type's full name.</summary>
    public dynamic[] Find(string typeName)
    {
        var type = Machine.Assemblies.Select(a => a.GetType(typeName)).First(t => t != null)!;
        var resources = Machine.Assemblies.Single(a => a.GetName().Name == "Stubs").GetType("UnityEngine.Resources")!;
        var found = (Array)resources.GetMethod("FindObjectsOfTypeAll")!.MakeGenericMethod(type).Invoke(null, null)!;
        return found.Cast<dynamic>().ToArray();
    }
}

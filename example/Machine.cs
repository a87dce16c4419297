using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace Example;

/// <summary>
/// Another player's machine: the example, the plugin, the stand-in and their libraries loaded again
/// in a context of their own, so that every static is that machine's.
/// </summary>
public sealed class Machine : AssemblyLoadContext
{
    /// <summary>The machine's world, made with the arguments of World's constructor.</summary>
    public readonly dynamic World;
    readonly MethodInfo run;

    public Machine(params object[] world) : base("machine", isCollectible: true)
    {
        var example = LoadFromAssemblyPath(typeof(World).Assembly.Location);
        World = Activator.CreateInstance(example.GetType(typeof(World).FullName!)!, world)!;
        run = example.GetType(typeof(Commands).FullName!)!.GetMethod(nameof(Commands.Run))!;
    }

    protected override Assembly? Load(AssemblyName name)
    {
        var path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
        return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
    }

    /// <summary>Runs a typed command on this machine; step advances every machine by one frame.</summary>
    public void Run(string line, Action step) => run.Invoke(null, new object[] { World, line, step });
}

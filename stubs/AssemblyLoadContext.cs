// Stand-in for System.Runtime.Loader.AssemblyLoadContext, which Mono's class library lacks: the
// members AddonLoader calls. A context loads each file from its bytes, so what it loads stays apart
// from every other context and a file replaced on disk loads anew; Resolving is raised for the
// assembly names that its assemblies can't find.
using System.Reflection;

namespace System.Runtime.Loader;

public class AssemblyLoadContext
{
    private static readonly List<AssemblyLoadContext> Contexts = new();
    private readonly HashSet<Assembly> _assemblies = new();
    private readonly bool _isDefault;

    public static AssemblyLoadContext Default { get; } = new("Default", false, isDefault: true);

    public string? Name { get; }

    public event Func<AssemblyLoadContext, AssemblyName, Assembly?>? Resolving;

    static AssemblyLoadContext()
    {
        AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
        {
            AssemblyLoadContext[] contexts;
            lock (Contexts)
                contexts = Contexts.ToArray();
            var name = new AssemblyName(args.Name);
            // The context that holds the requesting assembly answers; without one, each in turn.
            var owner = contexts.FirstOrDefault(c => args.RequestingAssembly != null && c.Holds(args.RequestingAssembly));
            foreach (var context in owner != null ? new[] { owner } : contexts)
            {
                var found = context.Resolving?.Invoke(context, name);
                if (found != null)
                    return found;
            }
            return null;
        };
    }

    public AssemblyLoadContext(string? name, bool isCollectible = false) : this(name, isCollectible, false)
    {
    }

    private AssemblyLoadContext(string? name, bool isCollectible, bool isDefault)
    {
        Name = name;
        _isDefault = isDefault;
        if (!isDefault)
            lock (Contexts)
                Contexts.Add(this);
    }

    public Assembly LoadFromAssemblyPath(string assemblyPath)
    {
        // The default context is the application's own: a path it has loaded gives the same
        // assembly again.
        if (_isDefault)
            return Assembly.LoadFrom(assemblyPath);
        var assembly = Assembly.Load(File.ReadAllBytes(assemblyPath));
        lock (_assemblies)
            _assemblies.Add(assembly);
        return assembly;
    }

    private bool Holds(Assembly assembly)
    {
        lock (_assemblies)
            return _assemblies.Contains(assembly);
    }
}

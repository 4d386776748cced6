/*
 * Finds add-on DLLs under a fixed list of search roots and loads each one into its own
 * AssemblyLoadContext. It then creates the first concrete IAddon type it finds and initializes
 * that instance against the host service, unless the instance is disabled. DiscoverAndLoad always
 * calls UnloadAll first, so every scan rebuilds the Loaded list from empty. One case-insensitive
 * set of file stems is shared across all roots, so when two DLLs have the same stem, the one found
 * first wins. A DLL that throws while loading is recorded as a disabled FailedAddon entry instead
 * of ending the scan.
 */
using System.Reflection;
using System.Runtime.Loader;
using SOLNOBEX.Overlay.Host.Services;
using SCOverlay.API;

namespace SOLNOBEX.Overlay.Host.Addons;

public sealed class AddonLoader
{
    private readonly AddonHostService _host;
    private readonly Action<string> _log;
    private readonly string _apiAssemblyPath;
    /// <summary>
    /// Entries are added in discovery order, including add-ons that are disabled, that failed to
    /// initialize, or that failed to load.
    /// </summary>
    private readonly List<LoadedAddon> _loaded = new();

    public AddonLoader(AddonHostService host, string apiAssemblyPath, Action<string> log)
    {
        _host = host;
        _apiAssemblyPath = apiAssemblyPath;
        _log = log;
    }

    public IReadOnlyList<LoadedAddon> Loaded => _loaded;

    /// <summary>
    /// The order of the roots matters: the install folder's packages come first, so because stems
    /// are deduplicated, an add-on there shadows a same-named one under ApplicationData.
    /// </summary>
    public IEnumerable<string> GetSearchRoots(string installRoot)
    {
        yield return Path.Combine(installRoot, "addons", "packages");
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SOLNOBEX Overlay", "addons");
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SCOverlay", "addons");
    }

    public void UnloadAll()
    {
        // Every entry gets Shutdown, even disabled or never-initialized ones. Each call has its
        // own try, so one throwing add-on does not skip the rest. The load contexts are
        // non-collectible, so clearing the list drops the references but does not unload the
        // assemblies.
        foreach (var loaded in _loaded.ToArray())
        {
            try
            {
                loaded.Instance?.Shutdown();
            }
            catch (Exception ex)
            {
                _log($"Shutdown error ({loaded.Instance?.Name}): {ex.Message}");
            }
        }

        _loaded.Clear();
    }

    public void DiscoverAndLoad(string installRoot, ISet<string>? disabledIds = null)
    {
        UnloadAll();
        // This set is shared by folder loads and loose-DLL loads across every root. For example,
        // Foo\Foo.dll under the install root blocks a later Foo.dll under ApplicationData.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var root in GetSearchRoots(installRoot))
        {
            if (!Directory.Exists(root))
                continue;

            foreach (var dir in Directory.EnumerateDirectories(root))
            {
                var name = Path.GetFileName(dir);
                // A folder named "disabled" (any case) or a name starting with an underscore is
                // ignored entirely, which gives users a way to park add-ons.
                if (name.Equals("disabled", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("_", StringComparison.Ordinal))
                    continue;

                if (IsRetiredAddonFolder(name))
                {
                    _log($"Skipped retired addon folder '{name}' (moved/disabled).");
                    continue;
                }

                // LoadDll already catches its own failures, so this mainly catches errors raised
                // while LoadFromFolder enumerates files.
                try
                {
                    LoadFromFolder(dir, disabledIds, seen);
                }
                catch (Exception ex)
                {
                    _log($"Failed scanning '{dir}': {ex.Message}");
                }
            }

            // Loose DLLs at root (flat layout)
            foreach (var dll in Directory.EnumerateFiles(root, "*.dll", SearchOption.TopDirectoryOnly))
            {
                var stem = Path.GetFileNameWithoutExtension(dll);
                // Loose DLLs do not pass through IsLikelyAddonDll, so a stray library here reaches
                // LoadDll and is only logged as having no IAddon type.
                if (!seen.Add(stem))
                    continue;
                LoadDll(dll, Path.GetDirectoryName(dll)!, disabledIds);
            }
        }
    }

    private void LoadFromFolder(string folder, ISet<string>? disabledIds, HashSet<string> seen)
    {
        // Trimming first keeps a path with a trailing separator from giving an empty folder name.
        var folderName = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var preferred = Path.Combine(folder, $"{folderName}.dll");
        // Candidates are tried in three tiers: first <folder>\<folder>.dll, then the first likely
        // DLL at the top level in enumeration order, then the likely DLL anywhere below with the
        // shortest full path. For example, Foo\bin\A.dll beats Foo\bin\net8\A.dll.
        var dllPath =
            File.Exists(preferred) && IsLikelyAddonDll(preferred)
                ? preferred
                : Directory
                     .EnumerateFiles(folder, "*.dll", SearchOption.TopDirectoryOnly)
                     .FirstOrDefault(IsLikelyAddonDll)
                ?? Directory
                     .EnumerateFiles(folder, "*.dll", SearchOption.AllDirectories)
                     .Where(IsLikelyAddonDll)
                     .OrderBy(f => f.Length)
                     .FirstOrDefault();

        if (dllPath is null)
        {
            _log($"No addon DLL found in '{folder}' (skipped).");
            return;
        }

        var stem = Path.GetFileNameWithoutExtension(dllPath);
        // A duplicate stem is skipped without a log line, unlike the no-DLL case above.
        if (!seen.Add(stem))
            return;

        LoadDll(dllPath, Path.GetDirectoryName(dllPath)!, disabledIds);
    }

    /// <summary>
    /// This filters by file stem only. It rejects the API assembly itself, a fixed list of known
    /// third-party libraries, and anything starting with System. or Microsoft.
    /// </summary>
    private static bool IsLikelyAddonDll(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        if (name.Equals("SCOverlay.API", StringComparison.OrdinalIgnoreCase))
            return false;
        var deny = new[]
        {
            "Newtonsoft.Json", "System.Management", "Tesseract", "WinRT.Runtime",
            "Microsoft.Windows.SDK.NET", "Microsoft.Web.WebView2.Core", "Microsoft.Web.WebView2.WinForms",
            "Microsoft.Web.WebView2.Wpf", "SixLabors.Fonts", "SixLabors.ImageSharp",
            "SixLabors.ImageSharp.Drawing", "Vortice.DirectX", "Vortice.DXGI", "Vortice.Mathematics",
            "SharpGen.Runtime", "SharpGen.Runtime.COM", "WebView2Loader"
        };
        if (deny.Any(d => name.Equals(d, StringComparison.OrdinalIgnoreCase)))
            return false;
        if (name.StartsWith("System.", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    /// <summary>
    /// Addon folders removed from the distribution (retired). Skip if left behind on installed copies.
    /// </summary>
    private static bool IsRetiredAddonFolder(string folderName)
    {
        if (string.IsNullOrWhiteSpace(folderName))
            return false;
        // This is a substring match, so any folder name containing either word is skipped,
        // whatever text surrounds it.
        return folderName.Contains("BergbauHub", StringComparison.OrdinalIgnoreCase) ||
               folderName.Contains("CitizenHauler", StringComparison.OrdinalIgnoreCase);
    }

    private void LoadDll(string dllPath, string folder, ISet<string>? disabledIds)
    {
        AssemblyLoadContext alc;
        try
        {
            // The GUID suffix makes each context name unique even when the same DLL is loaded
            // again on a later scan.
            alc = new AssemblyLoadContext($"addon-{Path.GetFileNameWithoutExtension(dllPath)}-{Guid.NewGuid():N}",
                isCollectible: false);
            // SCOverlay.API is served from the default context so that IAddon in the add-on and in
            // the host is the same type. If it were loaded a second time here, IsAssignableFrom
            // below would find no add-on type.
            alc.Resolving += (_, name) =>
            {
                if (name.Name.EqualsIgnoreCase("SCOverlay.API"))
                    return AssemblyLoadContext.Default.LoadFromAssemblyPath(_apiAssemblyPath);

                var inFolder = Path.Combine(folder, name.Name + ".dll");
                if (File.Exists(inFolder))
                    return alc.LoadFromAssemblyPath(inFolder);

                // When the DLL is not next to the add-on, these subfolders of the add-on's folder
                // are probed in this order. A null result lets resolution fail normally.
                foreach (var sub in new[] { @"runtimes\win-x64\native", "x64", "x86", "native" })
                {
                    var nested = Path.Combine(folder, sub, name.Name + ".dll");
                    if (File.Exists(nested))
                        return alc.LoadFromAssemblyPath(nested);
                }
                return null;
            };

            var assembly = alc.LoadFromAssemblyPath(dllPath);

            Type[] exported;
            try
            {
                exported = assembly.GetExportedTypes();
            }
            catch (ReflectionTypeLoadException re)
            {
                // If some types fail to load, the ones that did load are still searched, so an
                // add-on with a broken optional dependency can still be found.
                exported = re.Types.Where(t => t is not null).Cast<Type>().ToArray();
                _log($"Partial type load for {dllPath}: {re.LoaderExceptions?.FirstOrDefault()?.Message}");
            }

            // A concrete IAddon marked with AddonAttribute takes priority. Otherwise the first
            // concrete IAddon in export order is used.
            var addonType = exported.FirstOrDefault(t =>
                !t.IsAbstract && typeof(IAddon).IsAssignableFrom(t) &&
                t.GetCustomAttributes(typeof(AddonAttribute), false).Any())
                ?? exported.FirstOrDefault(t => !t.IsAbstract && typeof(IAddon).IsAssignableFrom(t));

            if (addonType is null)
            {
                _log($"No IAddon type in {dllPath}");
                return;
            }

            // This requires a public parameterless constructor. The constructor runs even for
            // disabled add-ons, and any exception it throws reaches the outer catch.
            var instance = (IAddon)Activator.CreateInstance(addonType)!;
            var assemblyStem = Path.GetFileNameWithoutExtension(dllPath);
            // A null set enables everything. Otherwise the add-on is disabled if the set contains
            // either its reported Name or its DLL stem.
            var enabled = disabledIds is null ||
                          (!disabledIds.Contains(instance.Name) && !disabledIds.Contains(assemblyStem));
            var loaded = new LoadedAddon
            {
                Folder = folder,
                DllPath = dllPath,
                Instance = instance,
                Assembly = assembly,
                Enabled = enabled
            };
            // The entry is added before Initialize, so an add-on whose initialization throws stays
            // listed with LoadError set and Initialized false.
            _loaded.Add(loaded);

            if (enabled)
            {
                try
                {
                    instance.Initialize(_host);
                    loaded.Initialized = true;
                    _log($"Loaded addon '{instance.Name}' v{instance.Version} by {instance.Author} from {dllPath}");
                }
                catch (Exception initEx)
                {
                    // Keep enabled; fix the DLL and reload.
                    loaded.LoadError = FriendlyInitError(initEx);
                    _log($"Initialize failed for '{instance.Name}' (left enabled; not auto-disabled): {loaded.LoadError}");
                    if (initEx.StackTrace != null)
                        _log("  at " + initEx.StackTrace.Split('\n').FirstOrDefault()?.Trim());
                }
            }
            else
            {
                _log($"Discovered disabled addon '{instance.Name}' from {dllPath}");
            }
        }
        catch (Exception ex)
        {
            _log($"Load failed for {dllPath}: {ex.GetType().Name}: {ex.Message}");
            // The failed DLL still shows up in Loaded as disabled, named "<stem> (failed)", with
            // the raw message returned by its ToString.
            _loaded.Add(new LoadedAddon
            {
                Folder = folder,
                DllPath = dllPath,
                Instance = new FailedAddon(Path.GetFileNameWithoutExtension(dllPath), ex.Message),
                Assembly = typeof(AddonLoader).Assembly,
                Enabled = false,
                LoadError = FriendlyInitError(ex)
            });
        }
    }

    /// <summary>
    /// A MissingMethodException usually means the add-on calls a host member this host lacks. For
    /// example, the message "Method not found: X" becomes "This addon needs a newer host API:
    /// Method not found: X".
    /// </summary>
    private static string FriendlyInitError(Exception ex)
    {
        var msg = ex.Message ?? ex.GetType().Name;
        if (ex is MissingMethodException)
            return "This addon needs a newer host API: " + msg;
        return msg;
    }

    /// <summary>
    /// Every member is empty or a no-op, so UnloadAll and other callers can treat a failed entry
    /// like any other add-on.
    /// </summary>
    private sealed class FailedAddon : IAddon
    {
        private readonly string _name;
        private readonly string _error;

        public FailedAddon(string name, string error)
        {
            _name = name;
            _error = error;
        }

        public string Name => _name + " (failed)";
        public string Author => "—";
        public string Version => "0";
        public void Initialize(IAddonHost host) { }
        public IEnumerable<AddonButton> GetMainMenuButtons() => Array.Empty<AddonButton>();
        public void Draw(System.Drawing.Graphics g, System.Drawing.Rectangle bounds) { }
        public IEnumerable<AddonControl> GetSettingsControls() => Array.Empty<AddonControl>();
        public System.Windows.Forms.UserControl? GetSettingsControl(IAddonHost host) => null;
        public void Shutdown() { }
        public void OnOverlayVisibilityChanged(bool isVisible) { }
        public IDictionary<string, (string text, string? description)> GetLocalizations() =>
            new Dictionary<string, (string, string?)>();
        public void OnExclusiveHotkey() { }
        public override string ToString() => _error;
    }
}

internal static class StringExt
{
    /// <summary>
    /// A null a compares unequal to any non-null b, so a nameless assembly request simply skips the
    /// API branch.
    /// </summary>
    public static bool EqualsIgnoreCase(this string? a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

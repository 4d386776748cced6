using System.IO.Compression;
using System.Text;

namespace SOLNOBEX.Overlay.Host.Addons;

/// <summary>
/// Installs an addon ZIP into &lt;packagesRoot&gt;\&lt;AddonName&gt;\.
/// </summary>
public static class AddonPackageInstaller
{
    /// <summary>
    /// Extracts to a private temp folder first, so a bad ZIP never leaves a half-written package.
    /// Returns the folder that was installed.
    /// </summary>
    public static string InstallZip(string zipPath, string packagesRoot)
    {
        if (!File.Exists(zipPath))
            throw new FileNotFoundException("Addon ZIP not found.", zipPath);

        Directory.CreateDirectory(packagesRoot);
        var tempExtract = Path.Combine(Path.GetTempPath(), "solnobex-addon-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempExtract);
        try
        {
            ZipFile.ExtractToDirectory(zipPath, tempExtract, true);

            // Support zip root or single nested folder
            var sourceRoot = tempExtract;
            var entries = Directory.GetFileSystemEntries(tempExtract);
            // If the ZIP has a single top-level folder, that folder is used as the root.
            if (entries.Length == 1 && Directory.Exists(entries[0]))
                sourceRoot = entries[0];

            // The add-on DLL decides the package name: the first non-API DLL that references the
            // API, so a dependency that sorts before it does not; without one, the first non-API DLL.
            var dlls = Directory.EnumerateFiles(sourceRoot, "*.dll", SearchOption.AllDirectories)
                .Where(f => !Path.GetFileName(f).Equals("SCOverlay.API.dll", StringComparison.OrdinalIgnoreCase)).ToList();
            var dll = dlls.FirstOrDefault(ReferencesApi) ?? dlls.FirstOrDefault();
            if (dll is null)
                throw new InvalidOperationException("ZIP does not contain an addon DLL.");

            var stem = Path.GetFileNameWithoutExtension(dll);
            var dest = Path.Combine(packagesRoot, stem);
            // The package must be a folder directly inside packagesRoot: a stem such as "." or ".."
            // names the packages folder or its parent, which the delete below would wipe.
            if (Path.GetDirectoryName(Path.GetFullPath(dest).TrimEnd(Path.DirectorySeparatorChar))
                != Path.GetFullPath(packagesRoot).TrimEnd(Path.DirectorySeparatorChar))
                throw new InvalidOperationException("Addon DLL name is not a valid package name.");
            // Reinstalling replaces the old package completely, so no stale files survive.
            if (Directory.Exists(dest))
                Directory.Delete(dest, recursive: true);
            Directory.CreateDirectory(dest);

            var dllDir = Path.GetDirectoryName(dll)!;
            // Copies only the chosen DLL's folder and the folders under it. Files beside or above
            // it in the ZIP are dropped.
            foreach (var file in Directory.EnumerateFiles(dllDir, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(dllDir, file);
                var target = Path.Combine(dest, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, true);
            }

            // Ensure expected DLL name at package root for scanner
            var primary = Path.Combine(dest, stem + ".dll");
            // The loader prefers "<folder>\<folder>.dll", so that file is put at the package root.
            if (!File.Exists(primary))
            {
                var found = Directory.EnumerateFiles(dest, stem + ".dll", SearchOption.AllDirectories).FirstOrDefault();
                if (found is not null)
                    File.Copy(found, primary, overwrite: true);
            }

            return dest;
        }
        finally
        {
            // Cleanup failure is ignored so it cannot hide the install result or the original
            // exception.
            try { Directory.Delete(tempExtract, recursive: true); } catch { }
        }
    }

    /// <summary>Whether the DLL's metadata names SCOverlay.API, the assembly add-ons are built against.</summary>
    private static bool ReferencesApi(string dll) =>
        Encoding.ASCII.GetString(File.ReadAllBytes(dll)).Contains("SCOverlay.API");
}

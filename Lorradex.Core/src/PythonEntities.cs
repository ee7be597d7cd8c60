/*
 * Loads an embedded Python 3.13 runtime into the process through Python.NET. The interpreter
 * library comes from a "python" folder beside the executable, or else from Windows registry
 * entries. LaunchAsync initializes the engine once, puts the package folders on sys.path and
 * imports PythonML. ExtractEntitiesAsync runs that module's extract_entities under the GIL, reads
 * its string form as JSON into EntitiesResult, and drops duplicate entities. The registry helpers
 * try exact version lookups first, then scan every hive and view, and finally take the greatest
 * matching path.
 */
using System.Linq;
using System.Threading.Tasks;
using Python.Runtime;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace Lorradex.Core
{
    public static class PythonEntities
    {
        /// <summary>
        /// Guards the initialization block so only one thread at a time can run the second
        /// IsInitialized check and Initialize.
        /// </summary>
        private static readonly object LaunchLock = new();

        public static async Task LaunchAsync()
        {
            // Checked twice, here to skip the thread hop and again inside the task under the lock,
            // because two callers can both pass this check before either initializes.
            if (PythonEngine.IsInitialized) return;
            // Loading the runtime and importing the module run on a pool thread, so the awaiting
            // caller's thread does not block while this happens.
            await Task.Run(() =>
            {
                lock (LaunchLock)
                {
                    if (PythonEngine.IsInitialized) return;

                    // Release exe folder: DLL sits in subfolder "python". Dev: use registry or relative PythonML path.
                    var baseDir = AppContext.BaseDirectory;
                    var embeddedDll = Path.Combine(baseDir, "python", "python313.dll");
                    // This must be assigned before Initialize. When the embedded file is missing,
                    // the registry search can return null if no matching install with an existing
                    // DLL is found.
                    Runtime.PythonDLL = File.Exists(embeddedDll)
                        ? embeddedDll
                        : FindPythonDllViaPep514("3.13");
                    PythonEngine.Initialize();
                    // This releases the GIL that the initializing thread holds after Initialize.
                    // Without it, the Py.GIL() calls made from other pool threads, as in
                    // ExtractEntitiesAsync, could not acquire the lock.
                    PythonEngine.BeginAllowThreads();

                    using (Py.GIL())
                    {
                        var embeddedSitePackages = Path.Combine(baseDir, "python", "Lib", "site-packages");
                        var embeddedPythonML = Path.Combine(baseDir, "PythonML");
                        // A release layout has PythonML beside the executable. Otherwise the path
                        // resolves three directory levels above baseDir.
                        var pythonmlPath = Directory.Exists(embeddedPythonML)
                            ? embeddedPythonML
                            : Path.GetFullPath(Path.Combine(baseDir, @"..\..\..\PythonML\"));
                        var venv = Path.Combine(pythonmlPath, "venv");
                        // The embedded site-packages is preferred. Otherwise the path falls back
                        // to the venv's Lib\site-packages under the chosen PythonML folder.
                        var sitePackages = Directory.Exists(embeddedSitePackages)
                            ? embeddedSitePackages
                            : Path.Combine(venv, @"Lib\site-packages");
                        dynamic sys = Py.Import("sys");
                        // Appending places these folders after the existing sys.path entries, so
                        // modules of the same name found earlier take precedence.
                        sys.path.append(sitePackages);
                        sys.path.append(pythonmlPath);
                        // Importing here means a missing or failing module throws from
                        // LaunchAsync. Later Py.Import calls then get the module already held in
                        // sys.modules.
                        Py.Import("PythonML");
                    }
                }
            });
        }

        public static async Task<EntitiesResult> ExtractEntitiesAsync(string input)
        {
            if (!PythonEngine.IsInitialized) await LaunchAsync();

            return await Task.Run(() =>
            {
                using (Py.GIL())
                {
                    dynamic pythonml = Py.Import("PythonML");
                    dynamic entities = pythonml.extract_entities(input);

                    // 1) Get Python -> JSON string
                    string json = (string)entities.ToString();

                    // 2) Deserialize JSON -> C# object
                    var opts = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    // If the JSON is the literal null, the method continues with an empty entity
                    // list instead of a null result.
                    var result = System.Text.Json.JsonSerializer.Deserialize<EntitiesResult>(json, opts)
                                 ?? new EntitiesResult(new System.Collections.Generic.List<Entity>());

                    // 3) Filter + dedupe
                    var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var filtered = new System.Collections.Generic.List<Entity>(result.Entities.Count);

                    foreach (var e in result.Entities)
                    {
                        var t = e?.Text;
                        // Entities that are null or have a null Text are dropped. HashSet.Add
                        // returns false for a repeat, compared ignoring case, so with "Paris" then
                        // "PARIS" only the first is kept, in original order.
                        if (t is not null && seen.Add(t)) filtered.Add(e!);
                    }

                    return new EntitiesResult(filtered);
                }
            });
        }

        private static string? FindPythonDllViaPep514(params string[]? preferredVersions)
        {
            // If caller asked for specific versions, try those first (e.g., "3.13")
            if (preferredVersions is not null && preferredVersions.Length > 0)
            {
                foreach (var v in preferredVersions)
                {
                    // A direct key lookup comes first. Only if it fails does the full scan run,
                    // which also covers other vendor keys and HKCU.
                    var viaVersion = FindPythonDllByVersion(v) ?? FindPythonDllInRegisteredInstalls(v);
                    if (viaVersion is not null) return viaVersion;
                }
            }

            // Otherwise just pick the max version found
            var paths = EnumerateInstallPaths()
                .Select(p => ResolvePythonDllFromInstallDir(p.install, p.version))
                .Where(File.Exists)
                .ToList();

            // The comparison uses whole path strings, so the install directory decides first.
            // Under the same parent, ...\Python39\python39.dll sorts ahead of
            // ...\Python313\python313.dll because '9' > '1'.
            return paths
                .OrderByDescending(p => p) // lexicographic isn't perfect for versions, but fine here
                .FirstOrDefault();
        }

        // Look up a specific version's install dir and return the DLL if present
        internal static string? FindPythonDllByVersion(string version)
        {
            // The 64-bit HKLM view is tried first, then the 32-bit view. HKCU is not consulted
            // here.
            var installPath =
                TryGet($@"SOFTWARE\Python\PythonCore\{version}\InstallPath") // HKLM 64
                ?? TryGet($@"SOFTWARE\Python\PythonCore\{version}\InstallPath", RegistryHive.LocalMachine, RegistryView.Registry32);

            if (installPath is null) return null;

            var dllPath = ResolvePythonDllFromInstallDir(installPath, version);
            return File.Exists(dllPath) ? dllPath : null;
        }

        // Scan all registered installs for the given version and return its DLL if present
        internal static string? FindPythonDllInRegisteredInstalls(string version)
        {
            foreach (var (install, ver) in EnumerateInstallPaths())
            {
                // Versions must match exactly and ordinally, so a key named "3.13-32" does not
                // count as "3.13".
                if (ver != version) continue;

                var dllPath = ResolvePythonDllFromInstallDir(install, ver);
                if (File.Exists(dllPath)) return dllPath;
            }

            return null;
        }

        // Given a version like "3.13", return pythonXY.dll
        internal static string ResolvePythonDllFromInstallDir(string installDir, string version)
        {
            // For example, "3.13" becomes "313" and yields python313.dll, while "3.13-32" would
            // yield python313-32.dll.
            var xy = version.Replace(".", "");
            var dllName = $"python{xy}.dll";
            return Path.Combine(installDir, dllName);
        }

        /// <summary>
        /// Read a REG_SZ or REG_EXPAND_SZ from a specific key path.
        /// (name: null => (Default) for registry.GetValue)
        /// </summary>
        internal static string? TryGet(
            string subKey,
            RegistryHive hive = RegistryHive.LocalMachine,
            RegistryView view = RegistryView.Registry64)
        {
            // Any failure while opening or reading, such as access being denied, yields null so
            // callers move on to the next location.
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var key = baseKey.OpenSubKey(subKey);
                if (key is null) return null;

                // InstallPath (Default) often holds the install dir
                var val = key.GetValue(null) as string;
                if (string.IsNullOrWhiteSpace(val))
                {
                    // Some distros store ExecutablePath instead
                    var exe = key.GetValue("ExecutablePath") as string;
                    // ExecutablePath holds the full interpreter path, and only its directory is
                    // returned as the install dir.
                    return string.IsNullOrWhiteSpace(exe) ? null : Path.GetDirectoryName(exe);
                }

                return val;
            }
            catch
            {
                return null;
            }
        }

        // Enumerate all InstallPath values across hives/views
        internal static IEnumerable<(string install, string version)> EnumerateInstallPaths()
        {
            // This order sets priority, because FindPythonDllInRegisteredInstalls returns the
            // first existing DLL: current user before local machine, and 64-bit before 32-bit.
            var hives = new[]
            {
                (RegistryHive.CurrentUser,  RegistryView.Registry64),
                (RegistryHive.LocalMachine, RegistryView.Registry64),
                (RegistryHive.CurrentUser,  RegistryView.Registry32),
                (RegistryHive.LocalMachine, RegistryView.Registry32),
            };

            // This is a lazy iterator, so registry keys stay open while the caller enumerates.
            // When a caller stops early, the enumerator's disposal closes them.
            foreach (var (hive, view) in hives)
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);

                // Standard: SOFTWARE\Python\PythonCore\<ver>\InstallPath
                using (var pyCore = root.OpenSubKey(@"SOFTWARE\Python\PythonCore"))
                {
                    if (pyCore is not null)
                    {
                        foreach (var ver in pyCore.GetSubKeyNames())
                        {
                            var path = TryGet($@"SOFTWARE\Python\PythonCore\{ver}\InstallPath", hive, view);
                            if (!string.IsNullOrWhiteSpace(path))
                                yield return (path!, ver);
                        }
                    }
                }

                // Non-standard: SOFTWARE\Python\*\<ver>\InstallPath
                using (var pythonKey = root.OpenSubKey(@"SOFTWARE\Python"))
                {
                    if (pythonKey is not null)
                    {
                        // PythonCore is skipped because the loop above already yielded it, which
                        // would otherwise produce duplicate entries.
                        foreach (var company in pythonKey.GetSubKeyNames().Where(n => !string.Equals(n, "PythonCore", StringComparison.OrdinalIgnoreCase)))
                        {
                            using var companyKey = pythonKey.OpenSubKey(company);
                            if (companyKey is null) continue;

                            foreach (var ver in companyKey.GetSubKeyNames())
                            {
                                var path = TryGet($@"SOFTWARE\Python\{company}\{ver}\InstallPath", hive, view);
                                if (!string.IsNullOrWhiteSpace(path))
                                    yield return (path!, ver);
                            }
                        }
                    }
                }
            }
        }
    }
}

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.NwRfc
{
    /// <summary>
    /// Registers a <see cref="DllImportResolver"/> for the NW RFC Library interop types,
    /// resolving the library from <c>providers/sap-bw/</c> under the application's base
    /// directory instead of relying on the ambient PATH or the working directory — the SDK
    /// libraries are customer-licensed and not redistributed with the provider. The resolver
    /// is scoped to this provider assembly.
    /// </summary>
    internal static class NwRfcLibraryLocator
    {
        private static int _registered;

        /// <summary>Call once before the first interop method that loads sapnwrfc.</summary>
        internal static void EnsureRegistered()
        {
            // Exchange makes the registration happen once even under concurrent calls;
            // SetDllImportResolver throws if it is called twice for the same assembly.
            if (Interlocked.Exchange(ref _registered, 1) == 1)
            {
                return;
            }

            NativeLibrary.SetDllImportResolver(typeof(NwRfcLibraryLocator).Assembly, Resolve);
        }

        private static IntPtr Resolve(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
        {
            // Returning zero hands every other library back to the default runtime lookup.
            if (!string.Equals(libraryName, "sapnwrfc", StringComparison.Ordinal))
            {
                return IntPtr.Zero;
            }

            string path = ResolveLibraryPath(AppContext.BaseDirectory, OperatingSystem.IsWindows());

            if (!File.Exists(path))
            {
                // A missing file throws instead of returning zero, so the load never falls back to
                // PATH or the working directory.
                throw new DllNotFoundException(
                    $"SAP NW RFC SDK not found at '{path}'. Place the SDK libraries (SAP Support Portal download, customer license — not redistributable) into providers/sap-bw/ next to the application binary.");
            }

            // The native library's own dependencies sit next to it, so the folder is
            // put on the native search path before loading.
            string directory = Path.GetDirectoryName(path)!;
            EnsureNativeSearchPath(directory);

            return NativeLibrary.Load(path);
        }

        /// <summary>Prepends the SDK folder to the PATH environment variable, idempotent.</summary>
        internal static void EnsureNativeSearchPath(string sdkDirectory)
        {
            // A missing PATH counts as empty, so the result is only the SDK folder.
            string current = Environment.GetEnvironmentVariable("PATH") ?? "";
            bool alreadyPresent = false;

            foreach (var entry in current.Split(Path.PathSeparator))
            {
                // Trailing separators are ignored and case does not matter, so "C:\sdk\" matches
                // "C:\sdk".
                if (string.Equals(entry.TrimEnd(Path.DirectorySeparatorChar), sdkDirectory.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                {
                    alreadyPresent = true;
                    break;
                }
            }

            if (!alreadyPresent)
            {
                // Changes the PATH of this process only, and puts the SDK folder first so its
                // dependencies win over other copies.
                Environment.SetEnvironmentVariable("PATH", sdkDirectory + Path.PathSeparator + current);
            }
        }

        /// <summary>Deterministic library path for the given OS family — separated for
        /// unit tests (no file I/O, no native load).</summary>
        internal static string ResolveLibraryPath(string baseDirectory, bool isWindows)
        {
            // For example, base "/app" on Linux gives "/app/providers/sap-bw/libsapnwrfc.so".
            return Path.Combine(
                baseDirectory,
                "providers",
                "sap-bw",
                isWindows ? "sapnwrfc.dll" : "libsapnwrfc.so");
        }
    }
}

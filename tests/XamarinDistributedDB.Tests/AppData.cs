/*
 * Gives the whole test assembly one shared temporary app folder, set by a module initializer
 * before any test runs, and parallel test runs are off because every test uses it.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XamarinDistributedDB.Tests
{
    // The app's data folder ($XDG_DATA_HOME), a temporary one, set before anything touches Database.
    public static class AppData
    {
        public static string Folder;

        [ModuleInitializer]
        internal static void PointAtTemporaryFolder()
        {
            Folder = Directory.CreateTempSubdirectory().FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        }

        public static string Read(string file)
        {
            string path = Path.Combine(Folder, file);
            // A missing file reads as empty, so tests can poll for a file that has not been
            // written yet.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
    }
}

using System;
using System.IO;
using System.IO.Compression;
using WindowsUtil;

namespace Tests
{
    /// <summary>
    /// A temporary folder of the test's own, with the built service wrapper and the zips that the
    /// installers take.
    /// </summary>
    public sealed class TestFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "installer-test-" + Guid.NewGuid().ToString("N"));

        public TestFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string Combine(params string[] parts)
        {
            return System.IO.Path.Combine(Path, System.IO.Path.Combine(parts));
        }

        /// <summary>
        /// Copies ServiceWrapper.exe to exe_path, beside an XML file that runs executable with arguments as service id.
        /// </summary>
        public static void WriteServiceWrapper(string exe_path, string id, string executable, string arguments)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(exe_path));
            File.Copy(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceWrapper.exe"), exe_path, true);
            File.WriteAllText(System.IO.Path.ChangeExtension(exe_path, ".xml"),
                $"<service><id>{id}</id><executable>{executable}</executable><arguments>{arguments}</arguments></service>");
        }

        /// <summary>
        /// Zips the folder content_dir, the folder itself at the archive's root.
        /// </summary>
        public static void Zip(string content_dir, string zip_path)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(zip_path));
            ZipFile.CreateFromDirectory(content_dir, zip_path, CompressionLevel.Fastest, true);
        }

        public static int PipeTimeout()
        {
            RegistryUtil.GetRegistryValue(RegistryUtil.RegistryKeyKind.LOCAL_MACHINE, @"SYSTEM\CurrentControlSet\Control", "ServicesPipeTimeout", out int value);
            return value;
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}

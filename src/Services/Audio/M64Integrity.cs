using System;
using System.IO;
using System.Linq;

namespace Sm64DecompLevelViewer.Services.Audio
{
    /// <summary>
    /// Validates M64 files before build, rejecting sequences that are empty
    /// or consist entirely of zero bytes.
    /// </summary>
    public static class M64Integrity
    {
        // Returns true when 'data' is entirely zero bytes.
        private static bool IsAllZero(byte[] data) => !Enumerable.Any(data, b => b != 0);

        /// <summary>
        /// Validates an M64 file before accepting it into the build pipeline.
        /// </summary>
        /// <param name="path">Path to the .m64 file.</param>
        /// <param name="data">Raw file bytes already read by the caller.</param>
        /// <exception cref="InvalidDataException">
        ///   Thrown when the file is zero-length or all-zero.
        /// </exception>
        public static void RequireNonZero(string path, byte[] data)
        {
            // An empty file and an all-zero file raise the same exception. The whole file is
            // scanned, so a single nonzero byte anywhere passes.
            if (data.Length == 0 || IsAllZero(data))
                throw new InvalidDataException(
                    $"The music sequence is empty or entirely zero bytes: {path}. " +
                    "Restore a valid backup or re-extract it from the matching base ROM.");
        }

        /// <summary>
        /// Validates all .m64 files in the sound/sequences directory and its
        /// version sub-directory.
        /// </summary>
        /// <param name="root">Path to the repository root (contains sound/).</param>
        /// <param name="version">
        ///   sm64 version code. Controls sub-directory resolution for regional variants.
        /// </param>
        public static void ValidateBuildInputs(string root, string version)
        {
            var seqDir = Path.Combine(root, "sound", "sequences");
            // Without a sound/sequences directory nothing is checked and no exception is raised.
            if (!Directory.Exists(seqDir)) return;

            // CN uses the sh/ directory.
            string versionDir = version.Equals("cn", System.StringComparison.OrdinalIgnoreCase)
                ? "sh"
                : version;

            // Check both the root sequences/ dir and the version sub-dir.
            var filesToCheck = Directory.EnumerateFiles(seqDir, "*.m64", System.IO.SearchOption.TopDirectoryOnly);
            // Any version other than cn is used as the folder name unchanged. If that folder is
            // absent, only the top-level files are checked.
            var versionSubDir = Path.Combine(seqDir, versionDir);
            if (Directory.Exists(versionSubDir))
                filesToCheck = filesToCheck.Concat(Directory.EnumerateFiles(versionSubDir, "*.m64", System.IO.SearchOption.TopDirectoryOnly));

            // The first rejected file throws and ends the loop, so later files go unchecked. Read
            // errors from File.ReadAllBytes propagate to the caller.
            foreach (var m64Path in filesToCheck)
            {
                byte[] data = File.ReadAllBytes(m64Path);
                RequireNonZero(m64Path, data);
            }
        }
    }
}

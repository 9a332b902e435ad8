using System.Diagnostics;
using System.Text;

namespace Sm64DecompLevelViewer.Services.Build;

/// <summary>Starts shell commands in the selected build environment: WSL, or an MSYS2 shell.</summary>
internal static class BuildProcessFactory {
    /// <summary>The MSYS2 installation and the subsystem whose compilers make native Windows programs.</summary>
    public const string MsysRoot = @"C:\msys64";
    public const string MsysSystem = "MINGW64";

    /// <summary>The path WSL sees for a Windows path; the same mapping the .patch command uses.</summary>
    public static (string? Distro, string Path) WslLocation(string winPath) => WslPatchCommand.Resolve(winPath);

    /// <summary>
    /// Runs shellCommand from the repository root with both outputs redirected as UTF-8. Under WSL
    /// the root goes in as $1, so it is never quoted into the command.
    /// </summary>
    public static ProcessStartInfo Create(string root, AppSettings settings, string shellCommand) {
        ProcessStartInfo info;
        if (settings.BuildEnvironment == "MSYS2") {
            // CHERE_INVOKING keeps the login shell in the working directory instead of $HOME.
            info = new ProcessStartInfo(Path.Combine(MsysRoot, "usr", "bin", "bash.exe")) { WorkingDirectory = root };
            info.ArgumentList.Add("-lc"); info.ArgumentList.Add(shellCommand);
            info.Environment["MSYSTEM"] = MsysSystem;
            info.Environment["CHERE_INVOKING"] = "1";
        } else {
            var (distro, path) = WslLocation(root);
            info = new ProcessStartInfo("wsl.exe");
            if (distro != null) { info.ArgumentList.Add("--distribution"); info.ArgumentList.Add(distro); }
            info.ArgumentList.Add("--exec"); info.ArgumentList.Add("sh"); info.ArgumentList.Add("-c");
            info.ArgumentList.Add("cd -- \"$1\" || exit 1; " + shellCommand);
            info.ArgumentList.Add("build"); info.ArgumentList.Add(path);
        }
        info.UseShellExecute = false; info.CreateNoWindow = true;
        info.RedirectStandardOutput = true; info.RedirectStandardError = true;
        info.StandardOutputEncoding = Encoding.UTF8; info.StandardErrorEncoding = Encoding.UTF8;
        return info;
    }
}

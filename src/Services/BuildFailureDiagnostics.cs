/*
 * Returns true only for a Win32Exception with Windows error code 2 or 3 (file or path not found)
 * whose message names wsl or wsl.exe in quotes.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace Sm64DecompLevelViewer.Services;

public static class BuildFailureDiagnostics
{
    public static bool ShouldSuggestWslInstall(Exception error) =>
        error is Win32Exception { NativeErrorCode: 2 or 3 } native &&
        new[] { "'wsl'", "'wsl.exe'", "\"wsl\"", "\"wsl.exe\"" }
            .Any(name => native.Message.Contains(name, StringComparison.OrdinalIgnoreCase));
}

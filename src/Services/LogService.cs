namespace Sm64DecompLevelViewer.Services;

/// <summary>
/// Diagnostic messages that need no window; they go to the console like the other services' errors.
/// </summary>
public static class LogService
{
    public static void Log(string message) => Console.WriteLine(message);
}

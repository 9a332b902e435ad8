namespace Sm64DecompLevelViewer.Services.Build;

/// <summary>The colour a finished build or recovery job gives the status bar.</summary>
internal enum BuildTone {
    Success,
    Error
}

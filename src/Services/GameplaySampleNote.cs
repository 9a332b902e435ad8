/*
 * Holds a bank, instrument, pitch, evidence text and certainty flag.
 */
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

internal sealed record GameplaySampleNote(string Bank, int Instrument, int Pitch, string Evidence, bool Certain);

/*
 * Pairs an imported model's symbol with its path and shows the symbol as its text.
 */
namespace Sm64DecompLevelViewer.Services;

public sealed record ImportedModelEntry(string Symbol, string ModelPath)
{
    public override string ToString()=>Symbol;
}

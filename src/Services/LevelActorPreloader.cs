/*
 * Builds a level actor catalog on a background task and resolves model previews off the calling
 * thread. Each new request awaits the previous one, so Resolve calls run one at a time in request
 * order. Callers poll TryGet until their model's task finishes.
 */
using Sm64DecompLevelViewer.Models;

namespace Sm64DecompLevelViewer.Services;

// Parsing/model building can be synchronous and background-loaded without OpenGL.
internal sealed class LevelActorPreloader : IDisposable
{
    private readonly Task<LevelActorCatalog> _catalog;
    private readonly CancellationTokenSource _stop = new();
    private readonly Dictionary<string, Task<(VisualMesh, MarioAnimation?)?>> _requests = [];
    private Task _tail;

    public LevelActorPreloader(string root, string directory)
    {
        _catalog = Task.Run(() => new LevelActorCatalog(root, directory), _stop.Token);
        _tail = _catalog;
    }

    public bool TryGet(string model, out (VisualMesh, MarioAnimation?)? result)
    {
        result = null;
        if (model == "MODEL_NONE") return true;
        if (!_requests.TryGetValue(model, out Task<(VisualMesh, MarioAnimation?)?>? task))
        {
            Task previous = _tail;
            CancellationToken token = _stop.Token;
            task = Task.Run(async () =>
            {
                // A failed or cancelled predecessor is ignored so the chain keeps going.
                try { await previous.ConfigureAwait(false); } catch { }
                token.ThrowIfCancellationRequested();
                return (await _catalog.ConfigureAwait(false)).Resolve(model);
            }, token);
            _requests[model] = task;
            _tail = task;
        }
        // False means still pending; true with null covers MODEL_NONE, failure, cancellation and
        // models with no preview.
        if (!task.IsCompleted) return false;
        if (task.IsCompletedSuccessfully) result = task.Result;
        else if (task.IsFaulted) _ = task.Exception;
        return true;
    }

    public void Dispose() => _stop.Cancel();
}

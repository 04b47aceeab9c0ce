namespace SoundFactory.Models;

/// <summary>
/// Dedicated undo/redo stack for the waveform editor.
/// Stores AudioRegion list snapshots (lightweight — no file copies).
/// </summary>
public class EditorUndoStack
{
    /// <summary>
    /// Beyond 50 snapshots the oldest is dropped.
    /// </summary>
    private const int MaxHistory = 50;

    private readonly List<List<AudioRegion>> _undoStack = new();
    private readonly List<List<AudioRegion>> _redoStack = new();

    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;

    /// <summary>
    /// Save the current state BEFORE a mutation. Call this before any change.
    /// </summary>
    public void SaveState(List<AudioRegion> regions)
    {
        // Deep clone, so later edits to the live regions cannot alter the snapshot.
        _undoStack.Add(regions.Select(r => r.Clone()).ToList());
        if (_undoStack.Count > MaxHistory)
            _undoStack.RemoveAt(0);
        // A new edit invalidates any redo history.
        _redoStack.Clear();
    }

    /// <summary>
    /// Undo: returns the previous state, pushing current onto redo stack.
    /// </summary>
    public List<AudioRegion>? Undo(List<AudioRegion> current)
    {
        if (_undoStack.Count == 0) return null;

        // Current is cloned because the caller keeps mutating its list.
        _redoStack.Add(current.Select(r => r.Clone()).ToList());
        // The stored snapshot is handed over and removed from the stack, so the caller owns it.
        var previous = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        return previous;
    }

    /// <summary>
    /// Redo: returns the next state, pushing current onto undo stack.
    /// </summary>
    public List<AudioRegion>? Redo(List<AudioRegion> current)
    {
        if (_redoStack.Count == 0) return null;

        _undoStack.Add(current.Select(r => r.Clone()).ToList());
        var next = _redoStack[^1];
        _redoStack.RemoveAt(_redoStack.Count - 1);
        return next;
    }

    /// <summary>Clear all history.</summary>
    public void Clear()
    {
        _undoStack.Clear();
        _redoStack.Clear();
    }
}

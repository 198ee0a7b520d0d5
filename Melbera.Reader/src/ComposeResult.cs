namespace Melbera.Reader;

/// <summary>
/// Outcome of composing a message; an unset value reads as Closed.
/// Numeric values are explicit, so reordering members keeps existing values unchanged.
/// </summary>
public enum ComposeResult
{
    Closed = 0,
    Cancelled = 1,
    DraftOpened = 2,
    ComposerOpened = 3,
    NotesComposed = 4,
    MapiComposed = 5,
}

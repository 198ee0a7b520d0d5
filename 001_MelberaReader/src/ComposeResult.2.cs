namespace Melbera.Reader;

/// <summary>
/// Numeric values are explicit, so reordering members keeps existing values unchanged.
/// </summary>
public enum ComposeResult
{
    Closed = 0,
    Cancelled = 1,
    DraftOpened = 2,
    ComposerOpened = 3,
}

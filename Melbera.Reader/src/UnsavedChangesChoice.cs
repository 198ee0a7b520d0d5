namespace Melbera.Reader;

/// <summary>
/// Choice when closing with unsaved changes.
/// Cancel is zero, so a default value means nothing was saved or discarded.
/// </summary>
public enum UnsavedChangesChoice
{
    Cancel = 0,
    Save = 1,
    Discard = 2,
}

namespace Melbera.Reader;

/// <summary>
/// Choice when closing with unsaved changes; an unset value means Cancel.
/// </summary>
public enum UnsavedChangesChoice
{
    Cancel = 0,
    Save = 1,
    Discard = 2,
}

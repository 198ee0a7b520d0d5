/*
 * Enumerates the nine tools a user can pick for a document.
 */
namespace Melbera.Reader;

public enum DocumentTool { Reading, SelectText, Text, Eraser, Stamp, Signature, CodedText, CopyTable, Pan }

/*
 * Declares three enums for export formats, Word export modes and office formats.
 */
namespace Melbera.Reader;

public enum DocumentExportFormat { Pdf, Word, Text }
public enum WordExportMode { Editable, Faithful }
public enum OfficeFormat { Pdf, Docx, Doc }

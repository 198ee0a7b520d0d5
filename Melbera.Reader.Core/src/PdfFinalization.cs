using System.Security.Cryptography;
using PdfSharp.Pdf;

namespace Melbera.Reader;

public static class PdfFinalization
{
    const string Key = "/MelberaReaderFinalized";
    internal const string Reason = "Documento finalizzato · Usa Crea copia di lavoro per aggiungere testi, timbri e firme. Stampa disponibile.";

    /// <summary>
    /// Marks the document as finalized and lets viewers print it but not copy or change it. The
    /// owner password is random and kept nowhere: a working copy is built from the pages, not by
    /// lifting the protection.
    /// </summary>
    public static void Protect(PdfDocument pdf)
    {
        pdf.Internals.Catalog.Elements.SetString(Key, "v1");
        var security = pdf.SecuritySettings;
        security.OwnerPassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        security.PermitExtractContent = security.PermitModifyDocument = security.PermitAnnotations = security.PermitAssembleDocument = security.PermitFormsFill = false;
    }

    internal static bool IsFinalized(PdfDocument document) =>
        document.Internals.Catalog.Elements.GetString(Key) == "v1" && !document.SecuritySettings.PermitModifyDocument;
}

/*
 * Records a text box placed on a page, optionally tied to a stamp; ValidateFields checks it
 * against a page count and fixed ranges, throwing InvalidDataException when any rule fails.
 */
namespace Melbera.Reader;

public sealed record TextAddition(int Page, double X, double Y, string Text, double Size, string Color, string Font = "Arial")
{
    public System.Guid Id { get; init; } = System.Guid.NewGuid();
    public StampDefinition? Stamp { get; init; }
    /// <summary>
    /// Default is 58 mm in points (58 × 72 / 25.4), inside the stamp width range checked below.
    /// </summary>
    public double StampWidth { get; init; } = 164.40944881889766;
    public double Rotation { get; init; }

    public void ValidateFields(int pageCount)
    {
        // Page is zero-based, so it must be below pageCount; Rotation may be 0 but not 360.
        if (Page < 0 || Page >= pageCount || Id == System.Guid.Empty || !System.Double.IsFinite(X) || !System.Double.IsFinite(Y) || X < 0 || Y < 0 || !System.Double.IsFinite(Size) || Size < 6 || Size > 144 || string.IsNullOrWhiteSpace(Text) || Text.Length > 50000 || string.IsNullOrWhiteSpace(Font) || Font.Length > 200 || Color is null || !System.Text.RegularExpressions.Regex.IsMatch(Color, "^#[0-9a-fA-F]{6}$") || !System.Double.IsFinite(Rotation) || Rotation < 0 || Rotation >= 360)
        {
            throw new System.IO.InvalidDataException("Casella non valida: usa testo, un font valido, dimensione da 6 a 144 e colore #RRGGBB.");
        }
        if (Stamp is not { } stamp) { return; }
        stamp.ValidateFields();
        // Millimetres become points: 15 mm ≈ 42.52 pt, 200 mm ≈ 566.93 pt; Text must also equal
        // the stamp's DisplayText.
        if (!System.Double.IsFinite(StampWidth) || StampWidth < 15 * 72 / 25.4 || StampWidth > 200 * 72 / 25.4 || Text != stamp.DisplayText)
        {
            throw new System.IO.InvalidDataException("Dati del timbro non validi: usa una larghezza fra 15 e 200 mm.");
        }
    }
}

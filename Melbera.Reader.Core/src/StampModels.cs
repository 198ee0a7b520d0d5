/*
 * Models a business stamp that is either a block of company details or a base64 PNG image, with
 * rules to build its printed text lines, check its fields and decode its image.
 * StampLayout.MeasureText turns a definition's lines into one shared font size and vertical
 * positions, using a text-measuring function supplied by the caller. StampFile groups stamps under
 * a format name and version. Failed checks throw InvalidDataException with Italian messages.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melbera.Reader
{
    public sealed record StampDefinition
    {
        /// <summary>
        /// Each new instance gets a fresh Guid unless an initializer supplies one, and a `with`
        /// copy keeps the existing one.
        /// </summary>
        public Guid Id { get; init; } = Guid.NewGuid();
        public string Name { get; init; } = "";
        public string Company { get; init; } = "";
        public string Address { get; init; } = "";
        public string PostalCode { get; init; } = "";
        public string City { get; init; } = "";
        public string Province { get; init; } = "";
        public string TaxCode { get; init; } = "";
        public string VatNumber { get; init; } = "";
        public string Email { get; init; } = "";
        public string Pec { get; init; } = "";
        public string SdiCode { get; init; } = "";
        public string Phone { get; init; } = "";
        public string Font { get; init; } = "Arial";
        public string Color { get; init; } = "#17233B";
        public double WidthMm { get; init; } = 58;
        /// <summary>
        /// Holds base64 PNG text. A null value makes this a text stamp, as IsImage shows.
        /// </summary>
        public string ImagePng { get; init; }
        public bool IsSignature { get; init; }
        public string SignatureInk { get; init; }
        public string SignatureSourcePng { get; init; }
        public bool IsImage => ImagePng != null;

        public string[] Lines
        {
            get
            {
                // Blank parts are dropped before joining, so "00100", "Roma" and "RM" give "00100
                // Roma (RM)" with no stray spaces.
                var cityLine = string.Join(" ", new []{PostalCode, City, string.IsNullOrWhiteSpace(Province) ? "" : "(" + Province + ")"}.Where(s => !string.IsNullOrWhiteSpace(s)));
                // When the tax code equals the VAT number, ignoring case, both go on one line.
                // Otherwise each non-blank value is labelled and joined with " - ", giving "" if
                // both are blank.
                var taxLine = !string.IsNullOrWhiteSpace(TaxCode) && string.Equals(TaxCode, VatNumber, StringComparison.OrdinalIgnoreCase) ? "Cod. Fisc. e P. IVA " + TaxCode : string.Join(" - ", new[]{string.IsNullOrWhiteSpace(TaxCode)?"":"C.F. "+TaxCode,string.IsNullOrWhiteSpace(VatNumber)?"":"P. IVA "+VatNumber}.Where(s=>s.Length>0));
                // The first four entries are always present, even when empty, so Company is always
                // first, which MeasureText styles as the heading. Contacts appear only when
                // non-blank and are trimmed.
                return new[]{Company,Address,cityLine,taxLine}.Concat((from contact in new[]{("Email",Email),("PEC",Pec),("Codice SDI",SdiCode),("Tel.",Phone)} where !string.IsNullOrWhiteSpace(contact.Item2) select contact.Item1+": "+contact.Item2.Trim())).ToArray();
            }
        }

        public string DisplayText => IsImage ? Name : string.Join("\n", Lines);
        public override string ToString() => Name;
        public void ValidateFields()
        {
            var requiredText = new []{Name, Company, Address, PostalCode, City, Province, TaxCode, VatNumber, Email, Pec, SdiCode, Phone, Font};
            // Rejecting control characters keeps every field on a single line. Each field also
            // needs a non-null value of at most 250 characters.
            if (Id == Guid.Empty || requiredText.Any(s => s == null || s.Length > 250 || s.Any(char.IsControl)) || string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Font) || !double.IsFinite(WidthMm) || WidthMm < 15 || WidthMm > 200 || Color == null || !System.Text.RegularExpressions.Regex.IsMatch(Color, "^#[0-9a-fA-F]{6}$")) throw new InvalidDataException("Inserisci un nome, valori su una sola riga, una larghezza fra 15 e 200 mm e un colore #RRGGBB.");
            // Image stamps skip these address and tax requirements.
            if (!IsImage && (new[] { Company, Address, PostalCode, City, Province }.Any(string.IsNullOrWhiteSpace) || (string.IsNullOrWhiteSpace(TaxCode) && string.IsNullOrWhiteSpace(VatNumber)))) throw new InvalidDataException("Compila ragione sociale, indirizzo, CAP, località e provincia, e almeno uno fra codice fiscale e partita IVA.");
        }
        public byte[] ReadPngBytes()
        {
            // The limit of 8,500,000 base64 characters decodes to at most about 6,375,000 bytes.
            if (ImagePng == null || ImagePng.Length > 8_500_000) throw new InvalidDataException("Immagine del timbro non valida o troppo grande (massimo 6 MB).");
            byte[] png; try { png = Convert.FromBase64String(ImagePng); } catch (FormatException exception) { throw new InvalidDataException("Immagine del timbro non valida.", exception); }
            // At least 24 bytes are required so that the width and height reads below stay in
            // bounds.
            if (png.Length<24 || !png.AsSpan(0,8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10})) throw new InvalidDataException("Il timbro deve contenere un’immagine PNG valida.");
            // Offsets 16 and 20 hold the IHDR width and height in a standard PNG. A set high bit
            // reads as a negative value and fails the check.
            var width=BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16,4)); var height=BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20,4)); if(width<1||height<1||width>4096||height>4096) throw new InvalidDataException("L’immagine può avere al massimo 4096 pixel per lato.");
            return png;
        }
    }

    public sealed record StampLine(string Text, double FontSize, bool Bold, double Y);
    public sealed record StampLayout(double Width, double Height, IReadOnlyList<StampLine> Lines)
    {
        public static StampLayout MeasureText(StampDefinition stamp, double width, Func<string, double, bool, double> measure)
        {
            string[] source = stamp.Lines;
            // The heading is measured bold at 1.18 scale. Max cannot see an empty sequence because
            // Lines has at least four entries.
            double widestLine = source.Select((t,i)=>measure(t,i==0?1.18:1,i==0)).Max();
            // For width 100, padding is 2.5 and the usable width is 95. If the widest line is 19,
            // the font size is 5, below the cap of 100/12 ≈ 8.33.
            double padding=width*0.025, fontSize=Math.Min((width-2*padding)/Math.Max(1,widestLine), width/12); var lines=new List<StampLine>(); double y=padding;
            // The heading advances y by 1.5 font sizes and every other line by 1.3.
            for(int i=0;i<source.Length;i++){lines.Add(new StampLine(source[i],fontSize*(i==0?1.18:1),i==0,y));y+=fontSize*(i==0?1.5:1.3);}
            // The height is the final y plus bottom padding.
            return new StampLayout(width,y+padding,lines);
        }
    }
    public sealed record StampFile(string Format, int Version, StampDefinition[] Stamps);
}

/*
 * Builds a single-question DNS query for a domain and record type, and checks a raw reply to turn
 * it into a LinkCheck verdict. Query writes the header, the length-prefixed labels and a fixed
 * trailing record. Read re-parses the echoed question and walks every record in all three
 * sections, collecting addresses and alias links from the answer section and reading extended
 * error options. Name decodes possibly compressed names for both the question and the records, and
 * any malformed or inconsistent reply throws InvalidDataException instead of producing a verdict.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Text;

namespace Melbera.Reader;

/// <summary>Pacchetti DNS minimi creati e letti in C# tramite stream binari.</summary>
internal static class DnsWire
{
    public static byte[] Query(string domain, int type)
    {
        using var s = new MemoryStream();
        // The identifier is zero here, and Read rejects any reply whose identifier is not zero.
        s.Write([0, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 1]);
        foreach (var label in domain.Split('.'))
        {
            var bytes = Encoding.ASCII.GetBytes(label);
            if (bytes.Length is < 1 or > 63 || label.Any(c => c > 127)) throw new InvalidDataException("Dominio DNS non valido.");
            s.WriteByte((byte)bytes.Length); s.Write(bytes);
        }
        // There are 12 header bytes plus at most 254 name bytes; with the terminating zero written
        // next, the encoded name stays within 255 bytes.
        if (s.Length > 266) throw new InvalidDataException("Dominio DNS troppo lungo.");
        s.Write([0, 0, (byte)type, 0, 1]);
        s.Write([0, 0, 41, 4, 208, 0, 0, 0, 0, 0, 0]);
        return s.ToArray();
    }

    static ushort Word(byte[] data, int offset)
    {
        if (offset < 0 || offset + 2 > data.Length) throw new InvalidDataException("Risposta DNS incompleta.");
        return BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset, 2));
    }

    /// <summary>
    /// Reads a name starting at offset and advances offset past it; after a compression pointer,
    /// offset resumes just after the first pointer rather than where the followed labels end.
    /// </summary>
    static string Name(byte[] data, ref int offset)
    {
        int cursor = offset;
        int resume = -1;
        var labels = new List<string>();
        var seen = new HashSet<int>();
        int total = 0;
        while (true)
        {
            // Each position may be visited only once, which stops pointer loops, and the set also
            // caps the walk at 128 steps.
            if (cursor >= data.Length || !seen.Add(cursor) || seen.Count > 128) throw new InvalidDataException("Nome DNS non valido.");
            byte label = data[cursor++];
            // The low six bits and the next byte form the target; for example C0 0C jumps to
            // offset 12, the start of the echoed question name.
            if ((label & 0xC0) == 0xC0) { if (cursor >= data.Length) throw new InvalidDataException(); int pointer = ((label & 0x3F) << 8) | data[cursor++]; if (resume < 0) resume = cursor; cursor = pointer; continue; }
            if (label == 0) break;
            if (label > 63 || cursor + label > data.Length || (total += label + 1) > 255) throw new InvalidDataException();
            if (data.AsSpan(cursor, label).ContainsAnyExceptInRange((byte)33, (byte)126) || data.AsSpan(cursor, label).Contains((byte)'.')) throw new InvalidDataException();
            labels.Add(Encoding.ASCII.GetString(data, cursor, label)); cursor += label;
        }
        offset = resume < 0 ? cursor : resume;
        return string.Join('.', labels);
    }

    public static LinkCheck Read(byte[] data, string domain, int type, bool quad9)
    {
        // Requires a zero identifier, exactly one question, and flags with the response bit set
        // and the opcode and truncation bits clear.
        if (data.Length < 12 || Word(data, 0) != 0 || (Word(data, 2) & 0xFA00) != 0x8000 || Word(data, 4) != 1) throw new InvalidDataException("Intestazione DNS non valida.");
        int offset = 12; var queriedName = Name(data, ref offset);
        if (!queriedName.Equals(domain, StringComparison.OrdinalIgnoreCase) || Word(data, offset) != type || Word(data, offset + 2) != 1) throw new InvalidDataException("Risposta DNS riferita a un altro dominio.");
        offset += 4;
        int answers = Word(data, 6), authority = Word(data, 8), extra = Word(data, 10);
        var addresses = new List<(string Name, IPAddress Address)>(); var cnames = new List<(string Owner, string Target)>(); bool blocked = false, extendedError = false;
        int records = answers + authority + extra;
        for (int index = 0; index < records; index++)
        {
            string owner = Name(data, ref offset); int recordType = Word(data, offset), recordClass = Word(data, offset + 2), dataLength = Word(data, offset + 8), dataStart = offset + 10;
            int next = dataStart + dataLength; if (next > data.Length) throw new InvalidDataException();
            if (recordType == 41)
            {
                if (owner.Length != 0 || data[offset + 4] != 0 || data[offset + 5] != 0) throw new InvalidDataException("Versione EDNS o stato non supportato.");
                int pos = dataStart;
                while (pos < next)
                {
                    if (pos + 4 > next) throw new InvalidDataException();
                    var option = Word(data, pos); var size = Word(data, pos + 2); pos += 4;
                    if (pos + size > next) throw new InvalidDataException();
                    if (option == 15)
                    {
                        if (size < 2) throw new InvalidDataException();
                        var errorCode = Word(data, pos);
                        extendedError = true;
                        // Extended error codes 15 to 18 mark the domain as blocked; any other code
                        // only makes the result unavailable.
                        if (errorCode is >= 15 and <= 18) blocked = true;
                    }
                    pos += size;
                }
            }
            if (index < answers && recordClass == 1)
            {
                if (recordType == type)
                {
                    if (dataLength != (type == 1 ? 4 : 16)) throw new InvalidDataException();
                    addresses.Add((owner, new IPAddress(data.AsSpan(dataStart, dataLength))));
                }
                else if (recordType == 5) { int position = dataStart; string target = Name(data, ref position); if (position != next) throw new InvalidDataException(); cnames.Add((owner, target)); }
            }
            offset = next;
        }
        if (offset != data.Length) throw new InvalidDataException();
        int code = Word(data, 2) & 15;
        if (blocked || (quad9 && code == 3 && answers == 0 && authority == 0)) return new LinkCheck(LinkVerdict.Blocked, "Dominio bloccato dal servizio scelto.");
        if (code != 0 || extendedError) return new LinkCheck(LinkVerdict.Unavailable, "Verifica DNS non completata.");
        var owners = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { domain };
        // Running one pass per alias record follows a chain listed in any order: with b→c listed
        // before a→b, the first pass adds b and the second adds c.
        for (int pass = 0; pass < cnames.Count; pass++) foreach (var cname in cnames) if (owners.Contains(cname.Owner)) owners.Add(cname.Target);
        var accepted = addresses.Where(a => owners.Contains(a.Name)).ToArray();
        // Every answer address must belong to the domain or to an alias reachable from it;
        // otherwise the reply is rejected.
        if (accepted.Length != addresses.Count) throw new InvalidDataException("Indirizzi DNS non pertinenti.");
        if (accepted.Any(a => LinkSafety.IsLocalHost(a.Address.ToString()))) return new LinkCheck(LinkVerdict.Blocked, "Il dominio risolve a un indirizzo locale, riservato o di blocco.");
        return new LinkCheck(LinkVerdict.NotBlocked, "Nessun blocco rilevato.", accepted.Length != 0);
    }
}

/*
 * Derives output file names for sorted pages. Vehicle turns a source file name into a label made
 * of fleet number, model and plate. Numbered and Next add a « (n) » suffix to repeated document
 * types, and FileName joins the label and type into a PDF name. Valid checks that a label can be
 * used in a file name.
 */
namespace TriPDF;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

static class Naming
{
    // L'immatriculation est délimitée par la structure AA-123-AA, qui réunit
    // les séparateurs fichier (- _) et ceux imprimés sur la pièce (espace).
    internal static string Vehicle(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        // The two letters, three digits and two letters can be joined by any mix of spaces,
        // underscores or hyphens, and letters may not touch either end, so "AB_123_CD" and "ab 123
        // cd" both match.
        var registration = Regex.Match(name, "(?<![A-Z])([A-Z]{2})[ _-]*(\\d{3})[ _-]*([A-Z]{2})(?![A-Z])", RegexOptions.IgnoreCase);
        // With no plate, or below with no fleet number, the file name comes back unchanged and not
        // uppercased.
        if (!registration.Success) return name;
        var client = name.Substring(0, registration.Index).Trim([' ', '-', '_']);
        // Takes the first run of digits at the start or after a separator that is followed by a
        // separator and then a letter; the text after it is the model.
        var fleet = Regex.Match(client, "(?:^|[\\s_-])(\\d+)[\\s_-]+(?=\\p{L})");
        if (!fleet.Success) return name;
        var model = client.Substring(fleet.Index + fleet.Length).Replace('_', ' ').Trim();
        // Keeps only the text before a vehicle-kind word. For example, "12 Volvo FH TRACTEUR
        // AB_123_CD" gives model "Volvo FH", plate "AB-123-CD" and result "12 VOLVO FH AB-123-CD".
        model = Regex.Split(model, "[\\s-]+(?:TRACTEUR|PORTEUR|CAMION|REMORQUE|BENNE|FOURGON|ROUTIER)\\b", RegexOptions.IgnoreCase)[0];
        var plate = string.Join("-", from g in registration.Groups.Cast<Group>().Skip(1) select g.Value);
        return Regex.Replace(fleet.Groups[1].Value + " " + model + " " + plate, "\\s+", " ").ToUpperInvariant();
    }

    internal static bool Merged(string type) => string.Equals(type, "Carte grise", StringComparison.OrdinalIgnoreCase);

    // Les doublons sont numérotés à l'apparition (« (2) », « (3) »)...
    internal static string Numbered(string type, Dictionary<string, int> occurrences)
    {
        // Empty and merged types are never numbered and do not advance the counter.
        if (type.Length == 0 || Merged(type)) return type;
        occurrences.TryGetValue(type, out var count);
        occurrences[type] = count + 1;
        // The first occurrence keeps the bare type, the second gets "(2)", and so on.
        return count == 0 ? type : type + " (" + (count + 1) + ")";
    }

    // ...ou reçoivent le premier index libre à partir de (2) ;
    // les noms existants comptent comme occupés.
    internal static string Next(string type, IEnumerable<string> existing)
    {
        if (type.Length == 0 || Merged(type)) return type;
        // Existing names are compared ignoring case, so with "Permis" and "permis (2)" taken, the
        // result is "Permis (3)".
        var taken = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(type)) return type;
        int index = 2;
        while (taken.Contains(type + " (" + index + ")")) index++;
        return type + " (" + index + ")";
    }

    internal static string FileName(string vehicle, string type) => vehicle.Trim() + " - " + type + ".pdf";

    internal static bool Valid(string vehicle)
    {
        var value = vehicle.Trim();
        // Only the trimmed label is checked, for a length of 1 to 140 and no invalid file-name
        // characters; the type is not checked.
        return value.Length > 0 && value.Length <= 140 && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }
}

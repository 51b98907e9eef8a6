namespace Vellafen.Drawings.Contracts;

/// The instruction language in pencil notes and ballooned lines:
/// "DRILL .172 THRU @ 4 PLCS — SEE DETAIL A", "FACE GRIND PER SPEC",
/// "QUENCH & TEMPER TO RC28-32".
public static class DraftingProse
{
    /// Direction words dropped outright; everything left is content,
    /// whatever class the process markers give it.
    static readonly HashSet<string> Directives = new(StringComparer.Ordinal)
    {
        "NO", "NOT", "ON", "IN", "INTO", "INSIDE", "OUTSIDE", "WITH",
        "WITHOUT", "FOR", "TO", "FROM", "AT", "ALL", "EACH", "BOTH", "PER",
        "AS", "BEFORE", "AFTER", "UNTIL", "IF", "THEN", "ONLY", "MUST",
        "SHALL", "ENSURE", "DO", "BY", "WHERE", "WHEN", "UNLESS",
        "OTHERWISE", "SPECIFIED", "THIS", "THESE", "NEEDED"
    };

    /// Words that carry no content of their own: coordination and
    /// articles.
    static readonly HashSet<string> Joiners = new(StringComparer.Ordinal)
    {
        "AND", "OR", "THE", "A", "AN", "OF"
    };

    /// Process classes in precedence order: where a sentence carries two
    /// of these words we classify by the first that fires.
    static readonly (string Class, string[] Markers)[] ProcessMarkers =
    [
        ("weld", ["WELD", "WELDS", "WELDED", "TACK", "TACKS", "TACKED",
            "SEAM", "BEAD", "FILLER", "GROOVE"]),
        ("forming", ["BEND", "BENDS", "BENT", "FORM", "FORMED", "BRAKE",
            "DIE", "DIES", "ROLL", "ROLLED"]),
        ("fastening", ["BOLT", "BOLTS", "SCREW", "SCREWS", "RIVET",
            "RIVETS", "TORQUE", "NUT", "WASHER", "TAP", "TAPPED", "THREAD",
            "THREADS"]),
        ("finish", ["PAINT", "PAINTED", "POWDER", "GRIND", "GROUND",
            "POLISH", "DEBURR", "ANODIZE", "GALVANIZE", "PASSIVATE"]),
        ("fit", ["FLUSH", "ALIGN", "ALIGNED", "CENTERED", "CENTRED",
            "CLEARANCE", "SNUG", "PLUMB", "LEVEL"])
    ];

    /// Drafting abbreviations and their long forms, each mapped to its
    /// canonical token.
    static readonly Dictionary<string, string> Abbreviations = new(StringComparer.Ordinal)
    {
        ["REF"] = "REF", ["REFERENCE"] = "REF",
        ["TYP"] = "TYP", ["TYPICAL"] = "TYP",
        ["MAX"] = "MAX", ["MAXIMUM"] = "MAX",
        ["MIN"] = "MIN", ["MINIMUM"] = "MIN",
        ["THRU"] = "THRU", ["THROUGH"] = "THRU",
        ["NOM"] = "NOM", ["NOMINAL"] = "NOM",
        ["DIA"] = "DIA", ["DIAMETER"] = "DIA",
        ["RAD"] = "RAD", ["RADIUS"] = "RAD",
        ["PLCS"] = "PLCS", ["PLACES"] = "PLCS",
        ["EQ"] = "EQ", ["SP"] = "SP", ["CL"] = "CL",
        ["OD"] = "OD", ["ID"] = "ID", ["BC"] = "BC",
    };

    /// Content-bearing words of a note or balloon line: everything that
    /// is neither a direction word nor a joiner, whichever class the
    /// process table gives it.
    public static IReadOnlyList<string> NameWordsOf(string text) =>
        AnnotationWords.Of(text).Where(
            word => !Directives.Contains(word) && !Joiners.Contains(word))
            .ToArray();

    /// Conservative instruction test: the text holds a direction word or
    /// a word of some process class.
    public static bool ReadsAsInstruction(string text) =>
        AnnotationWords.Of(text).Any(Directives.Contains)
        || ClassOf(text) != "unclassified";

    /// The process class the words point at, by the first marker list
    /// that matches; "unclassified" when none fires.
    public static string ClassOf(string text)
    {
        // Matching is ordinal and case-sensitive throughout, so the word lists only hit when the
        // words come back in upper case.
        var words = AnnotationWords.Of(text);
        // Table order is the precedence: "TACK WELD WITH BOLTS" is weld, never fastening, because
        // weld is checked first.
        foreach (var (name, markers) in ProcessMarkers)
            if (words.Any(word => markers.Contains(word, StringComparer.Ordinal)))
                return name;
        // Callers compare against this exact string, as ReadsAsInstruction does, so renaming it
        // changes their results.
        return "unclassified";
    }

    /// Canonical abbreviation tokens the note uses ("THRU", "PLCS",
    /// "TYP"), sorted without duplicates.
    public static IReadOnlyList<string> AbbreviationsIn(string text) =>
        (from word in AnnotationWords.Of(text)
         let canonical = Abbreviations.TryGetValue(word, out var hit) ? hit : null
         where canonical is not null
         select canonical).Distinct(StringComparer.Ordinal)
        .OrderBy(canonical => canonical, StringComparer.Ordinal).ToArray();

    /// Whether the note is nothing but abbreviations: every content word
    /// is in the table and there is at least one.
    public static bool IsOnlyAbbreviations(string text)
    {
        // Direction words and joiners are removed first, so "TYP 4 PLCS" keeps "4" and fails the
        // test, while "REF TYP" passes.
        var words = NameWordsOf(text);
        // The Count check makes empty or direction-only text return false rather than the vacuous
        // true of All on an empty list.
        return words.Count > 0 && words.All(Abbreviations.ContainsKey);
    }
}

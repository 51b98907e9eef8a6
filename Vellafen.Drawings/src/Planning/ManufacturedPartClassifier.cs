namespace Vellafen.Drawings.Planning;

using System.Collections.Concurrent;
using System.Text.RegularExpressions;

/// <summary>
/// Keeps bought hardware out of "every unique part on the assembly". We mean the parts the
/// shop fabricates; the bolts, washers, bearings, pins and keys it buys need no drawing of
/// their own. The classifier has two halves: <see cref="ClassifyAsHardware"/>, a pure function
/// over what was observed on a document, and <see cref="IsUnderToolboxRoot"/> /
/// <see cref="LooksLikeToolboxLibraryPath"/>, which notice that a document's folder is the
/// Toolbox library.
///
/// A part is excluded with certainty only on evidence of its origin: its Toolbox part type,
/// its location under the Toolbox library, or its own Purchased / Make or Buy property. The
/// name signals only ever suggest: their verdicts are not authoritative.
/// </summary>
public static class ManufacturedPartClassifier
{
    /// <summary>
    /// Toolbox part-type codes that mark a part as coming out of the Toolbox.
    /// </summary>
    public const int ToolboxStandardPart = 1;
    /// <summary>
    /// Any other Toolbox part-type value, and a null, falls through to the weaker evidence below.
    /// </summary>
    public const int ToolboxCopiedPart = 2;

    /// <summary>
    /// Classifies one part's evidence, or returns null where the shop may be making the part.
    /// </summary>
    public static HardwareVerdict? ClassifyAsHardware(PartOriginSignals signals)
    {
        // A null record is a caller error, not a part to classify; FilterManufactured relies on
        // this to fail on a null entry.
        if (signals is null) throw new ArgumentNullException(nameof(signals));

        // A part out of the Toolbox is bought stock outright.
        if (signals.ToolboxPartType is ToolboxStandardPart or ToolboxCopiedPart)
        {
            // The copied and standard parts share the same certainty; only the reason text
            // differs.
            return Certain(
                signals,
                signals.ToolboxPartType == ToolboxCopiedPart ? "SolidWorks Toolbox copied part" : "SolidWorks Toolbox standard part");
        }

        // The folder it lives in: a part under the Toolbox library is bought stock however the
        // document's own properties are filled in.
        if (signals.PathUnderToolbox)
        {
            // The Toolbox location outranks the document's own Purchased and Make or Buy answers,
            // so it is checked before them.
            return Certain(signals, "path under SolidWorks Toolbox library");
        }

        // What the file itself says: a part flagged Purchased is bought rather than made,
        // whatever its file is called.
        if (IsPurchasedProperty(signals.PurchasedProperty))
        {
            // The raw property value goes into the reason so the owner can see what the file said.
            return Certain(signals, "purchased property (" + signals.PurchasedProperty + ")");
        }

        // The "Make or Buy" answer, read exactly and never as a substring.
        if (IsBuyMakeOrBuy(signals.MakeOrBuyProperty))
        {
            // "P" and "B" count here, but the Purchased property does not accept them; the two
            // value lists differ.
            return Certain(signals, "make/buy property (" + signals.MakeOrBuyProperty + ")");
        }

        // A company part number names a fabricated part. Checked before the name signals so
        // such a part never loses its row because some hardware term appears in its name.
        if (CompanyPartNumber.IsMatch(signals.Stem))
        {
            // Returning null makes the part manufactured outright; a name like 16-01-200 never
            // reaches the noun checks. A stem such as 16-01-200-bolt does not match, because the
            // pattern is anchored at both ends.
            return null;
        }

        // A name ending in a stock noun suggests a purchased part.
        if (LooksLikePurchasedHeadNoun(signals.Stem, out string headReason))
        {
            // A name verdict is never authoritative, so the owner may still keep the part.
            return new HardwareVerdict(signals.Path, headReason, Authoritative: false);
        }

        // Name plus description made up of nothing but hardware words and sizes.
        if (!LooksLikeHardwareName(signals.Stem, signals.DescriptionProperty, out string reason))
        {
            // Null here means the name gives no sign of hardware, so the part keeps its drawing.
            return null;
        }

        return new HardwareVerdict(signals.Path, reason, Authoritative: false);
    }

    private static HardwareVerdict Certain(PartOriginSignals signals, string reason)
        => new(signals.Path, reason, Authoritative: true);

    /// <summary>
    /// Partitions manufactured paths from hardware, preserving input order, and surfaces the
    /// skipped parts with their verdicts.
    /// </summary>
    public static IReadOnlyList<string> FilterManufactured(
        IReadOnlyList<PartOriginSignals> parts,
        out IReadOnlyList<HardwareVerdict> skipped)
    {
        // An empty list gives two empty lists, not an error.
        if (parts is null) throw new ArgumentNullException(nameof(parts));

        var manufactured = new List<string>();
        var excluded = new List<HardwareVerdict>();
        foreach (PartOriginSignals part in parts)
        {
            // A null entry in the list throws here from ClassifyAsHardware, and the whole batch
            // stops.
            HardwareVerdict? verdict = ClassifyAsHardware(part);
            if (verdict is null)
            {
                // Manufactured parts are returned by path; an unsaved part adds an empty string.
                manufactured.Add(part.Path);
            }
            else
            {
                excluded.Add(verdict);
            }
        }

        // Every part lands in exactly one of the two lists.
        skipped = excluded;
        return manufactured;
    }

    /// <summary>
    /// True when the last word of the name, ignoring short numbers, is a stock noun.
    /// </summary>
    internal static bool LooksLikePurchasedHeadNoun(string stem, out string reason)
    {
        reason = "";
        if (string.IsNullOrWhiteSpace(stem)) return false;

        // Short numbers are dropped, so "hex bolt 12" still ends in "bolt". A four-digit run such
        // as 2024 is kept and becomes the head, so the name is not matched.
        string[] tokens = Regex.Split(stem, "[^a-zA-Z0-9]+")
            .Where(t => t.Length > 0 && !IsShortNumericToken(t))
            .ToArray();
        if (tokens.Length == 0) return false;

        string head = tokens[tokens.Length - 1];
        // The comparison is case-insensitive, so BOLT matches, but "bolt2" is one token and does
        // not.
        if (!PurchasedHeadNouns.Contains(head)) return false;

        reason = "purchased/standard component name (" + head + ")";
        return true;
    }

    /// <summary>
    /// True when name and description hold a hardware noun and nothing but hardware nouns,
    /// modifiers, sizes and short numbers.
    /// </summary>
    internal static bool LooksLikeHardwareName(string stem, string description, out string reason)
    {
        reason = "";
        // A blank description leaves the stem to be judged alone. Otherwise every description word
        // must also be hardware vocabulary, so a wordy description clears the part.
        string text = string.IsNullOrWhiteSpace(description) ? stem : stem + " " + description;
        string[] tokens = Regex.Split(text, "[^a-zA-Z0-9]+")
            .Where(t => t.Length > 0)
            .ToArray();

        // Modifiers and sizes alone are not enough; "m8 steel" has no noun and is not hardware.
        string? noun = tokens.FirstOrDefault(t => HardwareTokens.Contains(t));
        if (noun is null) return false;

        // FastenerSizeToken sees one token at a time here, so a split form such as 1/4-20 arrives
        // as "1", "4" and "20", which the short-number rule accepts instead.
        if (!tokens.All(t => HardwareTokens.Contains(t) || HardwareModifiers.Contains(t) || FastenerSizeToken.IsMatch(t) || IsShortNumericToken(t)))
        {
            return false;
        }

        // The size check looks at the whole text, so 1/4-20 counts as a size here even though it
        // was split into tokens above.
        reason = FastenerSizeToken.IsMatch(text) ? "hardware name/size (" + noun + ")" : "hardware name (" + noun + ")";
        return true;
    }

    /// <summary>
    /// A company part number: dash-delimited digit groups ending in a three- to five-digit
    /// number (16-01-200). A part named this way is fabricated.
    /// </summary>
    private static readonly Regex CompanyPartNumber = new(
        @"^\d{2}(?:-\d{2}){0,3}-\d{3,5}$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// What a standard size looks like in a part's own name or description — the shape, not a
    /// catalogue. M-diameter metric runs (M8, M6x1.25) and inch-fractions with a thread code
    /// (1/4-20, 3/8-16 UNC, 1/2 NPT).
    /// </summary>
    private static readonly Regex FastenerSizeToken = new(
        @"\b(?:m\d{1,2}(?:[x×]\d+(?:\.\d+)?)?|\d+/\d+(?:-\d+)?(?:\s*(?:unc|unf|npt))?)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Hardware vocabulary — object nouns and fastener families only.
    /// </summary>
    private static readonly HashSet<string> HardwareTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "bolt", "bolts", "screw", "screws", "washer", "washers", "nut", "nuts",
        "rivet", "rivets", "dowel", "dowels", "shcs", "bhcs", "fhcs", "shss",
        "fastener", "fasteners",
        "stud", "studs", "cotter", "retaining",
        "pin", "pins", "ring", "rings",
        "bearing", "bearings", "bushing", "bushings",
        "gasket", "gaskets", "seal", "seals", "oring", "spring", "springs",
        "clip", "clips", "key", "keys",
    };

    /// <summary>
    /// The end of a name that designers use for stock — suggestion only; the owner decides.
    /// </summary>
    private static readonly HashSet<string> PurchasedHeadNouns = new(StringComparer.OrdinalIgnoreCase)
    {
        "bolt", "bolts", "screw", "screws", "washer", "washers", "nut", "nuts",
        "rivet", "rivets", "dowel", "dowels", "shcs", "bhcs", "fhcs", "shss",
        "fastener", "fasteners",
        "stud", "studs", "cotter", "pin", "pins", "ring", "rings",
        "bearing", "bearings", "bushing", "bushings",
        "gasket", "gaskets", "seal", "seals", "oring", "spring", "springs",
        "clip", "clips", "key", "keys",
    };

    // Words that color a hardware name without being hardware themselves — heads, finishes,
    // threads, material words, the standards bodies.
    private static readonly HashSet<string> HardwareModifiers = new(StringComparer.OrdinalIgnoreCase)
    {
        "hex", "hexagon", "hexagonal", "head", "cap", "socket", "button", "pan",
        "flat", "round", "countersunk", "csk", "set", "machine", "self",
        "tapping", "thread", "threaded", "coarse", "fine", "lock", "locking",
        "plain", "split", "fender", "flange", "shoulder", "hardened",
        "zinc", "galvanized", "plated", "plating", "stainless", "steel", "alloy",
        "black", "oxide", "grade", "class", "din", "iso", "ansi", "asme", "jis",
        "gb", "unc", "unf", "npt", "metric", "long", "lg",
        "type", "std", "standard", "hw", "hardware",
        // Pin, bearing and spring vocabulary.
        "retaining", "piston", "wrist", "gudgeon", "roll", "roller", "ball",
        "needle", "thrust", "oil", "gas", "compression", "extension", "torsion",
        "snap", "circlip",
        // Fitting terms: external/internal snap rings and woodruff keys are named this way.
        "e", "external", "internal", "woodruff", "parallel", "taper", "cotter",
    };

    /// <summary>
    /// Numbered sizes and sequence numbers of up to three digits.
    /// </summary>
    private static bool IsShortNumericToken(string token)
        => token.Length <= 3 && token.All(char.IsDigit);

    /// <summary>
    /// Values of the Purchased property that mean the part is bought.
    /// </summary>
    private static readonly string[] TrueTokens =
    { "yes", "true", "1", "y", "purchased", "buy", "bought" };

    private static bool IsPurchasedProperty(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        // The match is exact after trimming and lowercasing, so "yes please" does not count.
        var normalized = value.Trim().ToLowerInvariant();
        return TrueTokens.Contains(normalized);
    }

    /// <summary>
    /// Recognizes a "buy" answer in the Make or Buy property, read exactly and never as a
    /// substring: "hub" contains "b", and a part named Hub must not be excluded.
    /// </summary>
    private static bool IsBuyMakeOrBuy(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var normalized = value.Trim().ToLowerInvariant();
        return normalized is "buy" or "bought" or "purchase" or "purchased" or "p" or "b";
    }

    /// <summary>
    /// True when the part's full path lies under the given Toolbox root directory, whatever
    /// its own properties say.
    /// </summary>
    public static bool IsUnderToolboxRoot(string partPath, string? toolboxRoot)
    {
        // Without a known Toolbox root this proves nothing and returns false.
        if (string.IsNullOrWhiteSpace(partPath) || string.IsNullOrWhiteSpace(toolboxRoot)) return false;
        try
        {
            var part = Path.GetFullPath(partPath);
            var root = Path.GetFullPath(toolboxRoot);
            // The trailing separator stops a sibling folder such as C:\ToolboxOld from matching a
            // root of C:\Toolbox.
            if (!root.EndsWith(Path.DirectorySeparatorChar) && !root.EndsWith(Path.AltDirectorySeparatorChar))
            {
                root += Path.DirectorySeparatorChar;
            }

            // The comparison ignores case, as Windows paths do.
            return part.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or PathTooLongException or NotSupportedException or System.Security.SecurityException)
        {
            // A path that cannot be resolved is treated as not under the root, so it never
            // excludes a part.
            return false;
        }
    }

    /// <summary>
    /// True when the path holds one of the folder segments of the SOLIDWORKS Toolbox library:
    /// browsers named for the standards they carry, and the Toolbox's own data tree.
    /// </summary>
    public static bool LooksLikeToolboxLibraryPath(string partPath)
    {
        if (string.IsNullOrWhiteSpace(partPath)) return false;
        // Separators are made uniform so that forward-slash paths match the backslash segments
        // below.
        string lowered = partPath.Replace('/', '\\').ToLowerInvariant();
        return lowered.Contains(@"\solidworks data\browser\")
               || lowered.Contains(@"\solidworks data\toolbox\")
               || lowered.Contains(@"\toolbox\data\")
               || lowered.Contains(@"\browser\ansi")
               || lowered.Contains(@"\browser\iso")
               || lowered.Contains(@"\browser\din")
               || lowered.Contains(@"\browser\gb");
    }
}

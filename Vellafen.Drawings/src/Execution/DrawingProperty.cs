using System.Globalization;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Writes a sheet's own summary properties the way drawings hold them: as a
/// custom property that exists on its own.
/// </summary>
public static class DrawingProperty
{
    /// <summary>
    /// Yes-or-no properties are accepted only as exactly these two strings, compared ordinally, so
    /// "yes" or "True" counts as unfit.
    /// </summary>
    private const string Yes = "Yes";
    private const string No = "No";

    /// <summary>
    /// Writes <paramref name="value"/> and answers null only when the value
    /// then resolves.
    ///
    /// A sheet property is checked against what it holds, because
    /// <c>Add3</c> keeps the type a name first took and may still answer
    /// <c>swCustomInfoAddResult_AddedOrChanged</c> for a value of another type.
    /// Confirming by answer would treat that as good when nothing is recorded.
    /// </summary>
    public static string Write(ICustomPropertyManager properties, string name, string value)
    {
        var before = DrawingAuthorship.RefusalForWritingProperty(name);
        // The name's own refusal is checked first, so a refused name never reaches GetType2 or
        // Add3.
        return before ?? Attempted(properties, name, existing => existing.Unfit(value) ?? existing.Take(value));
    }

    /// <summary>
    /// Writes what renders as nothing, and accepts a sheet that already does.
    /// </summary>
    public static string Empty(ICustomPropertyManager properties, string name)
    {
        var before = DrawingAuthorship.RefusalForWritingProperty(name);
        return before ?? Attempted(properties, name, existing => existing.Emptied());
    }

    /// <summary>
    /// The refusal a write of <paramref name="value"/> would meet, without
    /// writing anything.
    /// </summary>
    public static string Unfit(ICustomPropertyManager properties, string name, string value)
    {
        var before = DrawingAuthorship.RefusalForWritingProperty(name);
        return before ?? Attempted(properties, name, existing => existing.Unfit(value));
    }

    /// <summary>
    /// Assigns the generation stamp over whatever the sheet holds, because the
    /// stamp is recomputed on every Execute and a sheet is never honestly
    /// reused across models or backends.
    /// </summary>
    internal static string Stamp(ICustomPropertyManager properties, DrawingProvenanceStamp stamp)
        => Attempted(properties, "VellafenGenerated", existing => existing.Unfit(stamp.Value) ?? existing.Take(stamp.Value));

    /// <summary>
    /// Every write reads the name's type and current value first, so a refusal can describe what
    /// the sheet held before the attempt.
    /// </summary>
    private static string Attempted(ICustomPropertyManager properties, string name, Func<Existing, string> attempt)
    {
        var existing = new Existing(properties, name);
        try
        {
            return attempt(existing.Read());
        }
        catch (Exception exception) when (!ComConnectionLost.Describes(exception))
        {
            // Call names the last API call that was entered, so the message blames the call that
            // threw rather than the whole write.
            return $"{existing.Call} threw {exception.GetType().Name}: {exception.Message}";
        }
    }

    /// <summary>
    /// All four must agree: the answer alone can claim success for a value the sheet did not keep,
    /// and a stored value can still resolve to something else.
    /// </summary>
    private static bool Took(swCustomInfoAddResult_e answer, string value, HeldProperty after)
        => answer == swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged
        && after.Present
        && string.Equals(after.Stored, value, StringComparison.Ordinal)
        && string.Equals(after.Resolved, value, StringComparison.Ordinal);

    /// <summary>
    /// Number accepts only invariant integers, so "1.5" or "1,000" is unfit for it, while decimals
    /// and dates may parse in either culture.
    /// </summary>
    private static bool Holds(swCustomInfoType_e type, string value) => type switch
    {
        swCustomInfoType_e.swCustomInfoText => true,
        swCustomInfoType_e.swCustomInfoNumber => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _),
        swCustomInfoType_e.swCustomInfoDouble => InEitherCulture(c => double.TryParse(value, NumberStyles.Float, c, out _)),
        swCustomInfoType_e.swCustomInfoYesOrNo => value is Yes or No,
        swCustomInfoType_e.swCustomInfoDate => InEitherCulture(c => DateTime.TryParse(value, c, DateTimeStyles.None, out _)),
        _ => false,
    };

    /// <summary>
    /// Invariant culture is tried first, so "1.5" fits a decimal property even where the current
    /// culture uses a comma.
    /// </summary>
    private static bool InEitherCulture(Func<CultureInfo, bool> parses)
        => parses(CultureInfo.InvariantCulture) || parses(CultureInfo.CurrentCulture);

    private static string Described(HeldProperty held)
    {
        if (!held.Present)
        {
            return "it is not on the drawing";
        }

        return string.Equals(held.Stored, held.Resolved, StringComparison.Ordinal)
            ? $"the drawing reads '{held.Resolved}'"
            : $"the drawing stores '{held.Stored}' but reads '{held.Resolved}'";
    }

    private static string Kind(swCustomInfoType_e type) => type switch
    {
        swCustomInfoType_e.swCustomInfoNumber => "number",
        swCustomInfoType_e.swCustomInfoDouble => "decimal number",
        swCustomInfoType_e.swCustomInfoYesOrNo => "yes-or-no value",
        swCustomInfoType_e.swCustomInfoDate => "date",
        _ => type.ToString(),
    };

    /// <summary>
    /// One name, owning the call that last spoke — so a refusal names the call
    /// that actually dropped.
    /// </summary>
    private sealed class Existing
    {
        private readonly ICustomPropertyManager _properties;
        private readonly string _name;
        private swCustomInfoType_e _held;
        private HeldProperty _before;

        /// <summary>
        /// It starts at GetType2 because Read is the first call any attempt makes.
        /// </summary>
        public string Call { get; private set; } = "GetType2";

        public Existing(ICustomPropertyManager properties, string name)
        {
            _properties = properties;
            _name = name;
        }

        /// <summary>
        /// An unknown type means the name is not on the sheet yet, so a first write creates it as
        /// text.
        /// </summary>
        private swCustomInfoType_e Type => _held is swCustomInfoType_e.swCustomInfoUnknown
            ? swCustomInfoType_e.swCustomInfoText
            : _held;

        public DrawingProperty.Existing Read()
        {
            _held = (swCustomInfoType_e)_properties.GetType2(_name);
            // The snapshot is taken before any write, so PutBack and refusal messages can show the
            // value that was there earlier.
            _before = Current();
            return this;
        }

        /// <summary>
        /// The refusal when the value cannot keep this name's type.
        /// </summary>
        public string? Unfit(string value)
        {
            if (Holds(Type, value))
            {
                return null;
            }

            return $"the drawing keeps it as a {DrawingProperty.Kind(Type)}, which cannot hold '{value}'; {DrawingProperty.Described(_before)}";
        }

        public string? Take(string value)
        {
            Call = "Add3";
            // ReplaceValue keeps the type the name already holds, which is why Unfit must run
            // before Take.
            var answer = (swCustomInfoAddResult_e)_properties.Add3(_name, (int)Type, value, (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            var after = Current();
            if (DrawingProperty.Took(answer, value, after))
            {
                return null;
            }

            var refused = Asked(answer, value);
            // Restoring only makes sense when the name existed before and the failed write removed
            // it; otherwise the refusal just reports what is there now.
            if (!_before.Present || after.Present)
            {
                return $"{refused}; {DrawingProperty.Described(after)}";
            }

            // Call is set before PutBack so that, if the restore throws, the exception message
            // says that the property was dropped and which value was being put back.
            Call = $"{refused}; SolidWorks dropped it, and putting back '{_before.Stored}' with {"Add3"}";
            return $"{refused}; {PutBack()}";
        }

        public string? Emptied()
        {
            // A text property can simply be set to an empty value, which keeps the usual
            // ReplaceValue path.
            if (Type == swCustomInfoType_e.swCustomInfoText)
            {
                return Take(string.Empty);
            }

            Call = "Add3";
            // A typed property cannot hold an empty string, so it is deleted and added again as
            // text; the property's type changes as a result.
            var answer = (swCustomInfoAddResult_e)_properties.Add3(_name, (int)swCustomInfoType_e.swCustomInfoText, string.Empty,
                (int)swCustomPropertyAddOption_e.swCustomPropertyDeleteAndAdd);
            var after = Current();
            if (DrawingProperty.Took(answer, string.Empty, after))
            {
                return null;
            }

            return $"the drawing kept it as a {DrawingProperty.Kind(Type)}, and Add3 returned {answer} for an empty text value; {DrawingProperty.Described(after)}";
        }

        private HeldProperty Current()
        {
            // Reads go through Get6, so if the read-back throws, the message names the read rather
            // than Add3.
            Call = "Get6";
            return CustomPropertyRead.Current(_properties, _name);
        }

        private string Asked(swCustomInfoAddResult_e answer, string value)
            => Type == swCustomInfoType_e.swCustomInfoText
                ? $"Add3 returned {answer}"
                : $"the drawing keeps it as a {DrawingProperty.Kind(Type)}, and Add3 returned {answer} for '{value}'";

        private string PutBack()
        {
            // The old type is restored as well as the old value; the answer is ignored because
            // only the read-back decides the outcome.
            _properties.Add3(_name, (int)_held, _before.Stored, (int)swCustomPropertyAddOption_e.swCustomPropertyDeleteAndAdd);
            var restored = CustomPropertyRead.Current(_properties, _name);
            return restored.Present && string.Equals(restored.Stored, _before.Stored, StringComparison.Ordinal)
                ? $"SolidWorks dropped it, so VELLAFEN put back what it held; {DrawingProperty.Described(restored)}"
                : $"SolidWorks dropped it and would not take back '{_before.Stored}'; {DrawingProperty.Described(restored)}";
        }
    }
}

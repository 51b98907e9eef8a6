// net48 lacks string.Create(IFormatProvider, interpolated string) and the compiler's interpolated-string
// handler attributes (newer BCL); the handler below formats each hole with the given provider, as
// the newer BCL's does.
using System.Text;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Placing this attribute on a type lets the compiler lower an interpolated-string argument
    /// into AppendLiteral and AppendFormatted calls on that type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    internal sealed class InterpolatedStringHandlerAttribute : Attribute
    {
    }

    /// <summary>
    /// Names the other parameters of the called method whose values the compiler passes to the
    /// handler constructor after literalLength and formattedCount.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    internal sealed class InterpolatedStringHandlerArgumentAttribute : Attribute
    {
        public InterpolatedStringHandlerArgumentAttribute(string argument) => Arguments = new[] { argument };

        public InterpolatedStringHandlerArgumentAttribute(params string[] arguments) => Arguments = arguments;

        public string[] Arguments { get; }
    }
}

namespace Polyfills
{
    [System.Runtime.CompilerServices.InterpolatedStringHandler]
    public struct ProviderInterpolatedStringHandler
    {
        private readonly StringBuilder _text;
        private readonly IFormatProvider? _provider;

        public ProviderInterpolatedStringHandler(int literalLength, int formattedCount, IFormatProvider? provider)
        {
            // Capacity allows eight characters per hole: 20 literal characters and 2 holes reserve
            // 36.
            _text = new StringBuilder(literalLength + formattedCount * 8);
            _provider = provider;
        }

        public void AppendLiteral(string value) => _text.Append(value);

        /// <summary>
        /// These overloads all forward to the four-argument form, with alignment 0 and no format as
        /// defaults.
        /// </summary>
        public void AppendFormatted<T>(T value) => AppendFormatted(value, 0, null);

        public void AppendFormatted<T>(T value, string? format) => AppendFormatted(value, 0, format);

        public void AppendFormatted<T>(T value, int alignment) => AppendFormatted(value, alignment, null);

        public void AppendFormatted<T>(T value, int alignment, string? format)
        {
            // IFormattable values use the format and the provider, so numbers follow the
            // provider's culture. Other values use plain ToString, and null becomes an empty
            // string.
            string text = value is IFormattable formattable
                ? formattable.ToString(format, _provider)
                : value?.ToString() ?? "";
            // A positive alignment pads on the left and a negative one on the right: 5 turns "42"
            // into "   42", and -5 into "42   ". Longer text is never cut.
            if (alignment > 0) text = text.PadLeft(alignment);
            else if (alignment < 0) text = text.PadRight(-alignment);
            _text.Append(text);
        }

        /// <summary>
        /// The builder is emptied after its text is taken; Clear keeps the builder's capacity.
        /// </summary>
        public string ToStringAndClear()
        {
            string result = _text.ToString();
            _text.Clear();
            return result;
        }
    }
}

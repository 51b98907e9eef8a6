// Stand-in for the AWS SDK's Bedrock runtime model (package AWSSDK.BedrockRuntime, not served): the string-valued
// constants the project uses. They derive from AWSSDK.Core's ConstantClass, take their value through a public
// one-string constructor (as the project's ConstantClass converter builds them) and convert from plain strings.
using System.ComponentModel;
using System.Globalization;
using Amazon.Runtime;

namespace Amazon.BedrockRuntime.Model;

/// <summary>Who speaks in a message: "user" or "assistant".</summary>
[TypeConverter(typeof(ConstantValueConverter<ConversationRole>))]
public class ConversationRole : ConstantClass
{
    public static readonly ConversationRole User = new("user");
    public static readonly ConversationRole Assistant = new("assistant");

    public ConversationRole(string value) : base(value) { }

    public static implicit operator ConversationRole(string value) => new(value);
}

/// <summary>The format of an image block, e.g. "png" or "jpeg".</summary>
[TypeConverter(typeof(ConstantValueConverter<ImageFormat>))]
public class ImageFormat : ConstantClass
{
    public ImageFormat(string value) : base(value) { }

    public static implicit operator ImageFormat(string value) => new(value);
}

/// <summary>
/// Makes a serializer that has no ConstantClass converter of its own (the pipeline's Json.NET settings) write a
/// constant as its bare value string, as the add-in's converter does, and read it back from one.
/// </summary>
internal sealed class ConstantValueConverter<T> : TypeConverter where T : ConstantClass
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
        => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
        => value is string s ? Activator.CreateInstance(typeof(T), s) : base.ConvertFrom(context, culture, value);

    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
        => destinationType == typeof(string) && value is ConstantClass constant ? constant.Value : base.ConvertTo(context, culture, value, destinationType);
}

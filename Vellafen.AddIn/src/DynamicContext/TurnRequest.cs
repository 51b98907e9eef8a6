namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The two things a turn's message may be: what the USER typed, and what the MODEL reads.
/// Telemetry and every visible surface want the first, the model wants the second because
/// the second may be composed by the host.
/// </summary>
public sealed record TurnRequest
{
    /// <summary>
    /// The constructor is private so every instance comes from a named factory that states whether
    /// the host composed the text.
    /// </summary>
    private TurnRequest(string userText, string modelText)
    {
        UserText = userText;
        ModelText = modelText;
    }

    /// <summary>
    /// Telemetry and visible surfaces read this, and WithHostContext never changes it.
    /// </summary>
    public string UserText { get; }

    /// <summary>
    /// Each WithHostContext call appends a blank line, the marker, then the context, so repeated
    /// calls stack in the order they were made.
    /// </summary>
    public string ModelText { get; }

    /// <summary>A turn with no composition: what the user sent is what the model reads.</summary>
    public static TurnRequest OfTheUser(string userText) => new(userText, userText);

    /// <summary>A turn the host composed around the user's words.</summary>
    public static TurnRequest ComposedByTheHost(string userText, string modelText) => new(userText, modelText);

    /// <summary>
    /// The same turn with standing host context appended to the model's words.
    /// </summary>
    public TurnRequest WithHostContext(string marker, string context) =>
        new(UserText, $"{ModelText}\n\n{marker}\n{context}");
}

using System.Text.Json.Serialization;

namespace Vellafen.AddIn.Core.Concepts
{
    /// <summary>
    /// Result of checking one criterion of a concept. Contradicted is a separate result from Fail,
    /// and Unchecked means no verdict was reached.
    /// </summary>
    public enum ConceptCriterionStatus
    {
        Pass,
        Fail,
        Unchecked,
        Contradicted,
    }

    public enum ConceptPhaseOutcome
    {
        Presented,
        Failed,
        Dismissed,
    }

    /// <summary>
    /// With the string converter, these values go into JSON by name. Renaming a member changes the
    /// wire text, and the member order plays no part.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<ObjectOrder>))]
    public enum ObjectOrder
    {
        /// <summary>
        /// How the request's language orders the verb and the object. This is used when a request
        /// is read word by word.
        /// </summary>
        VerbThenObject,
        VerbBeforeOrAfterObject,
        ObjectThenVerb,
    }

    [JsonConverter(typeof(JsonStringEnumConverter<ScriptStyle>))]
    public enum ScriptStyle
    {
        WordsAreSpaced,

        /// <summary>Words in one written shape, joined without a space between them.</summary>
        WordsRunTogether,
    }

    /// <summary>
    /// Which reader produced the request reading. LexicalFallback means neither the model nor the
    /// host supplied one.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<RequestReadingSource>))]
    public enum RequestReadingSource
    {
        Model,
        Host,
        LexicalFallback,
    }

    [JsonConverter(typeof(JsonStringEnumConverter<RequestedWork>))]
    public enum RequestedWork
    {
        Answer,
        ModelChange,

        /// <summary>The request asks for a 2D drawing: to be found already made, to be planned, or to be
        /// made. The word "drawing" on its own stays here even when the subject matter sounds like a product,
        /// an offer, a job, a service, a brand, or a pitch.</summary>
        Drawing,

        /// <summary>The written request asks to see several concepts for one 3D part.</summary>
        ConceptImages,
    }

    /// <summary>
    /// How a request for several parts should be built. Unstated means the user did not say which.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<MultiPartRoute>))]
    public enum MultiPartRoute
    {
        Unstated,
        Assembly,
        OnePartFile,
    }

    [JsonConverter(typeof(JsonStringEnumConverter<RequestIntentKind>))]
    public enum RequestIntentKind
    {
        Question,
        Continuation,
        FeatureEdit,
        ObjectBrief,
        NamedAssemblyBrief,
        OpenBrief,
        Conversation,
        RepresentationSelectionRequest,
        SketchOnly,
    }
}

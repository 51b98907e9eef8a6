namespace Vellafen.FeatureEngine.Internal;

/// <summary>The wire names of tools, as their messages name them.</summary>
public static class ToolVocabulary
{
    public static class AddMate
    {
        public const string Name = "add_mate";
    }
}

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>What to do when a drawing VELLAFEN made for the model already exists.</summary>
public enum WhenVellafensDrawingExists
{
    Ask,
    Asks,
    AskWhenAutomatic,
    AskBeforeOverwrite,
    Replace,
}

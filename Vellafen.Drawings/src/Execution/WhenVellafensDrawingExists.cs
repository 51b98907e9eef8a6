/*
 * Three choices; Asks and AskBeforeOverwrite both alias Ask, the zero default.
 */
namespace Vellafen.Drawings.Execution;

public enum WhenVellafensDrawingExists
{
    Ask,
    AskWhenAutomatic,
    Replace,
    Asks = Ask,
    AskBeforeOverwrite = Ask,
}

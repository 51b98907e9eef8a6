/*
 * Five reasons numbered zero to four, each with a second alias name; NotProvenDrawing, for one,
 * equals CannotShowItWroteIt.
 */
namespace Vellafen.Drawings.Execution;

public enum WhyKept
{
    OpenWithUnsavedChanges,
    StandardWasLearnedFromIt,
    CannotShowItWroteIt,
    DrawsAnotherModel,
    IsAnEditCopy,
    NotProvenDrawing = CannotShowItWroteIt,
    LearnedReference = StandardWasLearnedFromIt,
    OpenInSolidWorks = OpenWithUnsavedChanges,
    EditInProgress = IsAnEditCopy,
    AnotherModel = DrawsAnotherModel,
}

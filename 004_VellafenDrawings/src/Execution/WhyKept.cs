namespace Vellafen.Drawings.Execution;

public enum WhyKept
{
    OpenWithUnsavedChanges,
    StandardWasLearnedFromIt,
    CannotShowItWroteIt,
    DrawsAnotherModel,
    IsAnEditCopy,
    NotProvenDrawing,
    LearnedReference,
    OpenInSolidWorks,
    EditInProgress,
    AnotherModel,
}

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>A nudge that fired: which contributor spoke (<see cref="Name"/>), what it said, how often it has fired
/// (<see cref="FireCount"/>), and how hard its remark should land (<see cref="Intent"/>).</summary>
public sealed record NudgeResult(string Name, string Message, int FireCount, NudgeIntent Intent);

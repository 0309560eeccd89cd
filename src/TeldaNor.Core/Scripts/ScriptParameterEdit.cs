namespace TeldaNor.Core.Scripts;

/// <summary>
/// One text replacement that turns a selection into a parameter marker; it is applied through the
/// editor's document so that it stays a single undo step.
/// </summary>
public sealed record ScriptParameterEdit(
    int Offset,
    int Length,
    string Text);

namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// One item in the schedule editor's flow preview — the first node, then one node per
/// step, each of which carries its own condition.
/// </summary>
public sealed class ScheduleFlowNode
{
    /// <summary>
    /// Order is zero-based, so the first node is Order 0 and shows the label "1".
    /// </summary>
    public ScheduleFlowNode(int order, string title, string subtitle, string conditionLabel, bool isFirst)
    {
        Order = order;
        Title = title;
        Subtitle = subtitle;
        // A null condition becomes empty, so the view never binds to null; the first node still
        // never shows it.
        ConditionLabel = conditionLabel ?? string.Empty;
        IsFirst = isFirst;
        // ShowCondition depends only on position, so a later node with an empty label still
        // renders its chip.
        ShowCondition = !isFirst; // the first node has no condition
    }

    /// <summary>Sequence position of the node.</summary>
    public int Order { get; }
    public string Title { get; }
    public string Subtitle { get; }

    /// <summary>The condition shown under the node; empty when none was given.</summary>
    public string ConditionLabel { get; }
    public bool IsFirst { get; }

    /// <summary>True when a condition chip should render under this node.</summary>
    public bool ShowCondition { get; }

    /// <summary>Friendly sequence number shown in the circle: "1", "2", ...</summary>
    public string OrderLabel => (Order + 1).ToString();
}

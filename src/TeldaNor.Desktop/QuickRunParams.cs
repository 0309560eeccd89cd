/*
 * Plain settable holder for a script's type, target and text.
 */
using TeldaNor.Core.Enums;

namespace TeldaNor.Desktop;

public class QuickRunParams
{
    public ScriptType ScriptType { get; set; }
    public ExecutionTarget ExecutionTarget { get; set; }
    public string Content { get; set; }
}

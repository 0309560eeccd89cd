/*
 * Checks ScriptParameters directly, without services. It covers discovery of TeldaNor markers,
 * filling them with given values or defaults, the JSON round trip of the used values, display
 * text, and turning a selected span into a marker in the language's syntax.
 */
using TeldaNor.Core.Enums;
using TeldaNor.Core.Scripts;

namespace TeldaNor.Tests;

public class ScriptParametersTests
{
    [Fact]
    public void BashAndPythonMarkersAreDiscoveredAndFilledWithValuesOrDefaults()
    {
        // bucket appears twice, and the second time without a default.
        const string bash = "aws s3 ls s3://{{TeldaNor:bucket=logs}} --region {{TeldaNor:region=eu-west-1}}\necho {{TeldaNor:bucket}}";
        // Discover returns each name once, in order of first appearance, with the default given by
        // the first occurrence.
        Assert.Equal(
            [new ScriptParameter("bucket", "logs"), new ScriptParameter("region", "eu-west-1")],
            ScriptParameters.Discover(bash, ScriptType.Bash));

        // The bare {{TeldaNor:bucket}} marker is filled with the same value. used also records
        // region's default.
        var run = ScriptParameters.Prepare(bash, ScriptType.Bash, [new ScriptParameterValue("bucket", "audit")], out var used);
        Assert.Equal("aws s3 ls s3://audit --region eu-west-1\necho audit", run);
        Assert.Equal(
            "bucket=audit, region=eu-west-1",
            ScriptParameters.FormatForDisplay(ScriptParameters.ToJson(used), null));

        const string python = "user = \"{{TeldaNor:user=admin}}\"\ntoken = \"{{TeldaNor:token!}}\"";
        // The trailing "!" marks token as sensitive.
        Assert.True(Assert.Single(ScriptParameters.Discover(python, ScriptType.Python), p => p.Name == "token").IsSensitive);
        Assert.Equal(
            "user = \"admin\"\ntoken = \"s3cret\"",
            ScriptParameters.Prepare(python, ScriptType.Python, [new ScriptParameterValue("token", "s3cret")], out used));
        var stored = ScriptParameters.ToJson(used);
        Assert.Equal(used, ScriptParameters.ParseValues(stored!));
        // A set name is shown in quotes, and the sensitive token is masked.
        Assert.Equal("Set \"prod\" · user=admin, token=••••••", ScriptParameters.FormatForDisplay(stored, "prod"));
    }

    [Fact]
    public void SelectionBecomesAMarkerInTheLanguagesSyntax()
    {
        const string sql = "SELECT * FROM orders WHERE region = 'emea';";
        var start = sql.IndexOf("emea", StringComparison.Ordinal);
        // The selection starts at "emea" and is 4 characters long. edit describes the replacement
        // as Offset, Length and Text, which the next line applies.
        Assert.True(ScriptParameters.TryParameterizeSelection(sql, start, 4, ScriptType.Sql, "region", out var edit, out _, false));
        var edited = sql.Remove(edit.Offset, edit.Length).Insert(edit.Offset, edit.Text);

        // In SQL the marker is a block comment inside the quotes, with the selected text as its
        // default.
        Assert.Equal("SELECT * FROM orders WHERE region = '/*TeldaNor:region=emea*/';", edited);
        Assert.Equal("SELECT * FROM orders WHERE region = 'apac';",
            ScriptParameters.Prepare(edited, ScriptType.Sql, [new ScriptParameterValue("region", "apac")], out _));
    }
}

/*
 * An Avalonia user control that wraps an AvaloniaEdit editor with TextMate highlighting and keeps
 * its document in two-way sync with a bindable Text property. Four styled properties drive it:
 * ScriptType picks the grammar and parameter hint, ShowHint toggles the hint, and IsReadOnly locks
 * the editor and hides the editing menu items. Bound text enters the document through
 * OnTextPropertyChanged under a guard flag, and user edits flow back through OnEditorTextChanged.
 * The context menu routes to AvaloniaEdit commands, and Generate Parameter asks for a name, then
 * has ScriptParameters rewrite the selection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.TextMate;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Dialogs;
using TextMateSharp.Grammars;

namespace TeldaNor.Desktop.Views;

/// <summary>
/// A code editor with modern syntax highlighting (TextMate grammars) and a
/// parameter hint for the selected script type.
/// </summary>
public partial class ScriptContentEditor : UserControl
{
    /// <summary>
    /// Shared with ScriptSyntax.Apply on every highlighting pass, so the DarkPlus theme stays fixed
    /// while the grammar changes with ScriptType.
    /// </summary>
    private readonly RegistryOptions _registryOptions;
    private readonly TextMate.Installation _textMateInstallation;

    // Re-entrancy guard while we copy a bound string into the editor document.
    private bool _updatingDocument;

    /// <summary>
    /// Two-way by default, so editor edits reach the bound source without the binding specifying a
    /// mode.
    /// </summary>
    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<ScriptContentEditor, string>(nameof(Text), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<ScriptType> ScriptTypeProperty =
        AvaloniaProperty.Register<ScriptContentEditor, ScriptType>(nameof(ScriptType), default);

    public static readonly StyledProperty<bool> ShowHintProperty =
        AvaloniaProperty.Register<ScriptContentEditor, bool>(nameof(ShowHint), true);

    public static readonly StyledProperty<bool> IsReadOnlyProperty =
        AvaloniaProperty.Register<ScriptContentEditor, bool>(nameof(IsReadOnly), false);

    public ScriptContentEditor()
    {
        InitializeComponent();

        // Built after InitializeComponent because Editor is a named control that only exists once
        // the XAML is loaded.
        _registryOptions = new RegistryOptions(ThemeName.DarkPlus);
        _textMateInstallation = Editor.InstallTextMate(_registryOptions);

        Editor.TextChanged += OnEditorTextChanged;
        AttachedToVisualTree += (_, _) =>
        {
            ApplyHighlighting();
            ApplyReadOnly();
            // Runs highlighting again at Render priority, after the attached control has been laid
            // out.
            Dispatcher.UIThread.Post(ApplyHighlighting, DispatcherPriority.Render);
        };

        // GetObservable emits the current value on subscribe, so each of these handlers also runs
        // once here during construction.
        this.GetObservable(TextProperty).Subscribe(OnTextPropertyChanged);
        this.GetObservable(ScriptTypeProperty).Subscribe(_ => ApplyHighlighting());
        this.GetObservable(ShowHintProperty).Subscribe(_ => ApplyHintVisibility());
        this.GetObservable(IsReadOnlyProperty).Subscribe(_ => ApplyReadOnly());
    }

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public ScriptType ScriptType
    {
        get => GetValue(ScriptTypeProperty);
        set => SetValue(ScriptTypeProperty, value);
    }

    public bool ShowHint
    {
        get => GetValue(ShowHintProperty);
        set => SetValue(ShowHintProperty, value);
    }

    public bool IsReadOnly
    {
        get => GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    private void ApplyHighlighting()
    {
        ScriptSyntax.Apply(_textMateInstallation, _registryOptions, ScriptType);

        // Re-tokenize what is already on screen so the new grammar applies
        // right away.
        Editor.TextArea.TextView.Redraw();

        // The hint control is null-checked because these handlers can run before its named field
        // is available.
        if (ParameterHint is not null)
        {
            ParameterHint.Text = ScriptParameters.Hint(ScriptType);
        }

        ApplyHintVisibility();
    }

    private void ApplyHintVisibility()
    {
        if (ParameterHint is not null)
        {
            ParameterHint.IsVisible = ShowHint;
        }
    }

    private void ApplyReadOnly()
    {
        Editor.IsReadOnly = IsReadOnly;
        Editor.Watermark = IsReadOnly ? string.Empty : "Write your script here...";

        var canEdit = !IsReadOnly;
        // Copy and Select All stay visible because they do not change the document.
        if (GenerateParameterItem is not null) GenerateParameterItem.IsVisible = canEdit;
        if (EditSeparatorItem is not null) EditSeparatorItem.IsVisible = canEdit;
        if (CutItem is not null) CutItem.IsVisible = canEdit;
        if (PasteItem is not null) PasteItem.IsVisible = canEdit;
        if (UndoItem is not null) UndoItem.IsVisible = canEdit;
        if (RedoItem is not null) RedoItem.IsVisible = canEdit;
    }

    private void OnTextPropertyChanged(string? text)
    {
        var value = text ?? string.Empty;
        // Stops the echo loop. When the user types, OnEditorTextChanged sets Text, this handler
        // fires with the same string and returns here, leaving the caret and undo history alone.
        if (Editor.Document.Text == value)
        {
            return;
        }

        // Assigning Document.Text raises TextChanged, and the flag keeps OnEditorTextChanged from
        // writing back into Text during this assignment.
        _updatingDocument = true;
        Editor.Document.Text = value;
        _updatingDocument = false;

        // Replacing the document text discards the tokens computed against
        // the previous content. Refresh the whole visible range so every line
        // of the newly bound script is recolored, then do it once more after
        // the new content has been measured and tokenization work can proceed.
        ApplyHighlighting();
        Dispatcher.UIThread.Post(ApplyHighlighting, DispatcherPriority.Render);
    }

    private void OnEditorTextChanged(object? sender, EventArgs e)
    {
        // The document is the source of truth: push edits back to the bound
        // property.
        if (_updatingDocument)
        {
            return;
        }

        var text = Editor.Document.Text;
        // Skips a redundant SetValue when the document already matches the property.
        if (Text != text)
        {
            Text = text;
        }
    }

    // ---- Context menu actions ---------------------------------------------

    private void Copy_Click(object? sender, RoutedEventArgs e) =>
        AvaloniaEdit.ApplicationCommands.Copy.Execute(null, Editor.TextArea);

    private void Cut_Click(object? sender, RoutedEventArgs e)
    {
        // This check repeats the hidden-item rule, so the command cannot modify a read-only
        // document even if the handler is invoked anyway.
        if (IsReadOnly) return;
        AvaloniaEdit.ApplicationCommands.Cut.Execute(null, Editor.TextArea);
    }

    private void Paste_Click(object? sender, RoutedEventArgs e)
    {
        if (IsReadOnly) return;
        AvaloniaEdit.ApplicationCommands.Paste.Execute(null, Editor.TextArea);
    }

    private void SelectAll_Click(object? sender, RoutedEventArgs e) =>
        AvaloniaEdit.ApplicationCommands.SelectAll.Execute(null, Editor.TextArea);

    private void Undo_Click(object? sender, RoutedEventArgs e)
    {
        if (IsReadOnly) return;
        AvaloniaEdit.ApplicationCommands.Undo.Execute(null, Editor.TextArea);
    }

    private void Redo_Click(object? sender, RoutedEventArgs e)
    {
        if (IsReadOnly) return;
        AvaloniaEdit.ApplicationCommands.Redo.Execute(null, Editor.TextArea);
    }

    /// <summary>
    /// "Generate Parameter…" enables only when the editor is editable and
    /// there is a non-blank, single-line selection.
    /// </summary>
    private void OnContextFlyoutOpening(object? sender, EventArgs e)
    {
        var selection = Editor.SelectedText;
        // For example, a selection of "id" enables the item, but "  " or "a\r\nb" disables it.
        // Both '\n' and '\r' are checked so that Windows and Unix line breaks each count as
        // multi-line.
        GenerateParameterItem.IsEnabled =
            !IsReadOnly
            && !string.IsNullOrWhiteSpace(selection)
            && !selection.Contains('\n')
            && !selection.Contains('\r');
    }

    private async void GenerateParameter_Click(object? sender, RoutedEventArgs e)
    {
        if (IsReadOnly) return;
        var selection = Editor.SelectedText;
        if (string.IsNullOrWhiteSpace(selection))
        {
            return;
        }

        // The dialog proposes a name derived from the selection. A null result means the user
        // cancelled.
        var parameter = await MessageBox.AskParameterAsync(
            "Generate parameter",
            "Parameter name",
            ScriptParameters.SuggestName(selection));

        if (parameter is null)
        {
            return;
        }

        // The full text, selection offset and length, and script type are passed in. On success,
        // edit describes a single replacement range. On failure, error holds the message shown to
        // the user.
        if (!ScriptParameters.TryParameterizeSelection(
            Editor.Document.Text,
            Editor.SelectionStart,
            Editor.SelectionLength,
            ScriptType,
            parameter.Name,
            out var edit,
            out var error,
            parameter.IsSensitive))
        {
            await MessageBox.ShowAsync("Could not generate parameter", error);
            return;
        }

        // One document change applies the rewrite. The resulting TextChanged pushes the new text
        // into the Text property through OnEditorTextChanged.
        Editor.Document.Replace(edit.Offset, edit.Length, edit.Text);

        // Place the caret right after the inserted text.
        Editor.Select(edit.Offset + edit.Text.Length, 0);
    }
}

using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Preferences;

namespace TeldaNor.Desktop.Views;

/// <summary>
/// Shows run output line by line with each leading timestamp tinted, so the live output panel, the
/// run history and the preferences preview all look alike. The owner supplies the copy and find
/// buttons and calls <see cref="CopyAllAsync"/> and <see cref="OpenFind"/>.
/// </summary>
public sealed class RunOutputView : UserControl
{
    public static readonly StyledProperty<IReadOnlyList<RunOutputLine>?> LinesProperty =
        AvaloniaProperty.Register<RunOutputView, IReadOnlyList<RunOutputLine>?>(nameof(Lines));

    public static readonly StyledProperty<Color> TimestampColorProperty =
        AvaloniaProperty.Register<RunOutputView, Color>(nameof(TimestampColor), HighlightColor.Default);

    /// <summary>
    /// While frozen the view stops following the end of the output, so the text being read stays
    /// put; the session holds back new lines meanwhile.
    /// </summary>
    public static readonly StyledProperty<bool> IsFrozenProperty =
        AvaloniaProperty.Register<RunOutputView, bool>(nameof(IsFrozen));

    private readonly SelectableTextBlock _textBlock;
    private readonly ScrollViewer _scroller;
    private readonly Border _findBar;
    private readonly TextBox _findBox;
    private readonly TextBlock _findStatus;

    /// <summary>
    /// The shown text, one "\n" between lines, so find offsets are the text block's offsets.
    /// </summary>
    private string _plainText = string.Empty;

    /// <summary>
    /// Where the next find starts; moved past each match so Enter steps through them.
    /// </summary>
    private int _findFrom;

    public RunOutputView()
    {
        _textBlock = new SelectableTextBlock
        {
            FontFamily = new FontFamily("Cascadia Code,Consolas,Menlo,Monospace"),
            FontSize = 13,
            TextWrapping = TextWrapping.NoWrap,
        };
        _scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = _textBlock,
        };

        _findBox = new TextBox { PlaceholderText = "Find in output", MinWidth = 200 };
        _findBox.KeyDown += OnFindKeyDown;
        _findStatus = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#A3A3A3")),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var nextButton = new Button { Content = "Next" };
        nextButton.Click += (_, _) => FindNext();
        var closeButton = new Button { Content = "Close" };
        closeButton.Click += (_, _) => CloseFind();
        var findRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        findRow.Children.Add(_findBox);
        findRow.Children.Add(_findStatus);
        findRow.Children.Add(nextButton);
        findRow.Children.Add(closeButton);
        _findBar = new Border { Child = findRow, Margin = new Thickness(0, 0, 0, 8), IsVisible = false };

        var layout = new DockPanel();
        DockPanel.SetDock(_findBar, Dock.Top);
        layout.Children.Add(_findBar);
        layout.Children.Add(_scroller);
        Content = layout;

        this.GetObservable(LinesProperty).Subscribe(_ => Render());
        this.GetObservable(TimestampColorProperty).Subscribe(_ => Render());
    }

    public IReadOnlyList<RunOutputLine>? Lines
    {
        get => GetValue(LinesProperty);
        set => SetValue(LinesProperty, value);
    }

    public Color TimestampColor
    {
        get => GetValue(TimestampColorProperty);
        set => SetValue(TimestampColorProperty, value);
    }

    public bool IsFrozen
    {
        get => GetValue(IsFrozenProperty);
        set => SetValue(IsFrozenProperty, value);
    }

    /// <summary>
    /// Copies the whole output as plain text, timestamps included, with the platform's line ends.
    /// </summary>
    public async Task CopyAllAsync()
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        var lines = Lines ?? [];
        await clipboard.SetTextAsync(string.Join(Environment.NewLine, lines.Select(line => line.Timestamp + line.Rest)));
    }

    /// <summary>
    /// Shows the find bar with its text selected, so typing starts a new search at once.
    /// </summary>
    public void OpenFind()
    {
        _findBar.IsVisible = true;
        _findBox.Focus();
        _findBox.SelectAll();
    }

    private void CloseFind()
    {
        _findBar.IsVisible = false;
        _findStatus.Text = string.Empty;
        _textBlock.SelectionStart = _textBlock.SelectionEnd = 0;
    }

    private void OnFindKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            FindNext();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CloseFind();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Selects the next match after the previous one, wrapping to the top. With Advanced find on
    /// in Preferences the query is a regular expression, so \n, \t and \r\n escapes work too
    /// (lines are joined by \n, so \r\n is read as \n).
    /// </summary>
    private void FindNext()
    {
        var query = _findBox.Text;
        if (string.IsNullOrEmpty(query))
        {
            _findStatus.Text = string.Empty;
            return;
        }

        var advanced = Program.Services?.GetService<UiPreferences>()?.AdvancedOutputFind ?? false;
        int index;
        int length;
        if (advanced)
        {
            Regex pattern;
            try
            {
                pattern = new Regex(query.Replace(@"\r\n", @"\n", StringComparison.Ordinal), RegexOptions.IgnoreCase);
            }
            catch (ArgumentException)
            {
                _findStatus.Text = "Invalid pattern";
                return;
            }

            var match = pattern.Match(_plainText, Math.Min(_findFrom, _plainText.Length));
            if (!match.Success || match.Length == 0)
            {
                match = pattern.Match(_plainText);
            }

            (index, length) = match.Success && match.Length > 0 ? (match.Index, match.Length) : (-1, 0);
        }
        else
        {
            index = _plainText.IndexOf(query, Math.Min(_findFrom, _plainText.Length), StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                index = _plainText.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            }

            length = query.Length;
        }

        if (index < 0)
        {
            _findStatus.Text = "No match";
            _textBlock.SelectionStart = _textBlock.SelectionEnd = 0;
            return;
        }

        _findStatus.Text = string.Empty;
        _findFrom = index + length;
        _textBlock.SelectionStart = index;
        _textBlock.SelectionEnd = index + length;
        _textBlock.BringIntoView(_textBlock.TextLayout.HitTestTextPosition(index));
    }

    /// <summary>
    /// Rebuilds the text from <see cref="Lines"/>; unless frozen, the view then follows the end of
    /// the output as a run writes it.
    /// </summary>
    private void Render()
    {
        var lines = Lines ?? [];
        var timestampBrush = new SolidColorBrush(TimestampColor);
        var inlines = new InlineCollection();
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (line.HasTimestamp)
            {
                inlines.Add(new Run(line.Timestamp) { Foreground = timestampBrush });
            }

            inlines.Add(new Run(i < lines.Count - 1 ? line.Rest + "\n" : line.Rest));
        }

        _textBlock.Inlines = inlines;
        _plainText = string.Join("\n", lines.Select(line => line.Timestamp + line.Rest));
        _findFrom = Math.Min(_findFrom, _plainText.Length);

        if (!IsFrozen)
        {
            Dispatcher.UIThread.Post(() => _scroller.ScrollToEnd(), DispatcherPriority.Background);
        }
    }
}

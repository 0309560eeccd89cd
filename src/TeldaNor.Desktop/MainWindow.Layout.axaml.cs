/*
 * Builds the main window's whole visual tree in code: window size and icon, one view template per
 * page view model, the window-wide styles, a two-column grid holding the sidebar and the main
 * area, and a toast overlay laid over both. Almost every interactive or changing element gets its
 * data through string bindings against the window's DataContext, for example navigation commands,
 * NavigationService.CurrentViewModel, CloudSession.IsSignedIn and Toasts.Items. The controls
 * themselves are the only state this code keeps. InitializeLayout is the entry point. It creates a
 * NameScope, lets CreateMainArea register the search box in it, and then attaches the scope to the
 * window and completes it. Key presses in the search box go to OnSearchKeyDown.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Notifications;
using TeldaNor.Desktop.ViewModels;
using TeldaNor.Desktop.Views;

namespace TeldaNor.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Templates and styles are added before Content is assigned, so they are already in the
    /// window's collections when the tree is built and the page area first shows a view model.
    /// </summary>
    private void InitializeLayout()
    {
        // The window starts at 1100 by 720. With the 260-pixel sidebar column, that leaves 840
        // pixels for the main area.
        Width = 1100;
        Height = 720;
        // At the 900 minimum width, the main area keeps 900 - 260 = 640 pixels, because the
        // sidebar column never shrinks.
        MinWidth = 900;
        MinHeight = 600;
        // The same near-black as the main area and top bar, so no seam shows between them.
        Background = Solid("#0F0F0F");
        Title = "TeldaNor";
        // avares URIs resolve to resources compiled into the named assembly, so the icon must be
        // included as an Avalonia resource for the window to be built.
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://TeldaNor.Desktop/Assets/Icons/teldanor_icon_windows.ico")));

        // Each view model type is mapped to a view builder. ContentControls bound to
        // NavigationService.CurrentViewModel, such as the page area, pick the view by the runtime
        // type of the current view model. A view model with no entry here falls back to the default template.
        AddViewTemplate<HomeViewModel>(CreateHomeView);
        // DataTemplates are tried in the order they were added, and FuncDataTemplate<T> also
        // matches subclasses of T. If one view model type derived from another registered type,
        // whichever of the two comes first would supply its view.
        AddViewTemplate<EditScriptViewModel>(CreateEditScriptView);
        AddViewTemplate<AddScriptViewModel>(CreateAddScriptView);
        AddViewTemplate<ScriptViewModel>(CreateScriptView);
        AddViewTemplate<ScriptRunHistoryViewModel>(CreateScriptRunHistoryView);
        AddViewTemplate<ScriptParameterSetsViewModel>(CreateScriptParameterSetsView);
        AddViewTemplate<CatalogBrowserViewModel>(CreateCatalogBrowserView);
        AddViewTemplate<SearchResultsViewModel>(CreateSearchResultsView);
        AddViewTemplate<DockerImagesViewModel>(CreateDockerImagesView);
        AddViewTemplate<CredentialsViewModel>(CreateCredentialsView);
        AddViewTemplate<CloudViewModel>(CreateCloudView);
        AddViewTemplate<LoginViewModel>(CreateLoginView);
        AddViewTemplate<PreferencesViewModel>(CreatePreferencesView);
        AddViewTemplate<AboutViewModel>(CreateAboutView);
        AddViewTemplate<ScriptsViewModel>(CreateScriptsView);
        AddViewTemplate<DeletedScriptsViewModel>(CreateDeletedScriptsView);
        AddViewTemplate<ScheduleManagerViewModel>(CreateScheduleManagerView);
        AddViewTemplate<ScheduleEditorViewModel>(CreateScheduleEditorView);

        // The styles go into the window's own Styles, so they reach every descendant, including
        // the page views created from the templates above.
        AddStyles();

        // CreateMainArea registers the search box in this scope while the tree is still detached.
        // The scope is attached to the window only after Content is set.
        var nameScope = new NameScope();
        Content = new Grid
        {
            Children =
            {
                new Grid
                {
                    // Column 0 is a fixed 260 pixels for the sidebar, and column 1 takes whatever
                    // width remains. CreateSidebar and CreateMainArea place themselves into these
                    // columns with Grid.SetColumn.
                    ColumnDefinitions = new ColumnDefinitions("260,*"),
                    Children =
                    {
                        CreateSidebar(),
                        CreateMainArea(nameScope),
                    },
                },
                CreateToastHost(),
            },
        };

        // Attaching the scope lets name lookups from the window, such as "ScriptSearchBox", find
        // the registered control. Complete marks the registration phase as finished.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// The template's type parameter does the type match. The extra predicate only rules out a null
    /// item. Both arguments of the build callback are ignored, so every match builds a fresh view
    /// from the parameterless builder.
    /// </summary>
    private void AddViewTemplate<TViewModel>(Func<Control> build)
    {
        DataTemplates.Add(new FuncDataTemplate<TViewModel>(viewModel => viewModel is not null, (_, _) => build()));
    }

    // One builder per page; each call makes a new view, which takes the page's view model as its
    // DataContext from the template.
    private static Control CreateHomeView() => new HomeView();
    private static Control CreateEditScriptView() => new EditScriptView();
    private static Control CreateAddScriptView() => new AddScriptView();
    private static Control CreateScriptView() => new ScriptView();
    private static Control CreateScriptRunHistoryView() => new ScriptRunHistoryView();
    private static Control CreateScriptParameterSetsView() => new ScriptParameterSetsView();
    private static Control CreateCatalogBrowserView() => new CatalogBrowserView();
    private static Control CreateSearchResultsView() => new SearchResultsView();
    private static Control CreateDockerImagesView() => new DockerImagesView();
    private static Control CreateCredentialsView() => new CredentialsView();
    private static Control CreateCloudView() => new CloudView();
    private static Control CreateLoginView() => new LoginView();
    private static Control CreatePreferencesView() => new PreferencesView();
    private static Control CreateAboutView() => new AboutView();
    private static Control CreateScriptsView() => new ScriptsView();
    private static Control CreateDeletedScriptsView() => new DeletedScriptsView();
    private static Control CreateScheduleManagerView() => new ScheduleManagerView();
    private static Control CreateScheduleEditorView() => new ScheduleEditorView();

    /// <summary>
    /// Styles with the same selector weight are applied in insertion order, and a later setter
    /// wins. Each ":pointerover" style follows its base style so that its colours replace the base
    /// ones while the pointer is over the button.
    /// </summary>
    private void AddStyles()
    {
        // A single hand cursor instance is shared by every style that sets Cursor.
        var hand = new Cursor(StandardCursorType.Hand);

        // This is only a style default. A Foreground set directly on a TextBlock, such as the grey
        // "#A3A3A3" labels below, is a local value and takes precedence.
        Styles.Add(new Style(x => x.OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Solid("#F5F5F5")),
            },
        });

        Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Solid("#343434")),
                new Setter(Button.ForegroundProperty, Solid("#F5F5F5")),
                new Setter(Button.BorderBrushProperty, Solid("#2A2A2A")),
                new Setter(Button.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Button.PaddingProperty, new Thickness(10, 6)),
                new Setter(Button.CursorProperty, hand),
            },
        });

        // This is the generic hover look for every button: a dark violet fill with the accent
        // border "#6D5AE1" that is reused elsewhere for hover and the signed-in badge.
        Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Solid("#1C1838")),
                new Setter(Button.BorderBrushProperty, Solid("#6D5AE1")),
            },
        });

        // CreateIconButton gives buttons the "icon" class. Its minimum size of 36 matches the
        // fixed 36 by 36 size set there.
        Styles.Add(new Style(x => x.OfType<Button>().Class("icon"))
        {
            Setters =
            {
                new Setter(Button.PaddingProperty, new Thickness(8)),
                new Setter(Button.MinWidthProperty, 36d),
                new Setter(Button.MinHeightProperty, 36d),
                new Setter(Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Button.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(Button.CursorProperty, hand),
            },
        });

        // The Descendant selector sizes only PathIcons inside icon buttons. The account icon is
        // not inside an icon button and sets its own 14-pixel size locally.
        Styles.Add(new Style(x => x.OfType<Button>().Class("icon").Descendant().OfType<PathIcon>())
        {
            Setters =
            {
                new Setter(PathIcon.WidthProperty, 16d),
                new Setter(PathIcon.HeightProperty, 16d),
            },
        });

        // The icon buttons are dimmed when disabled. This is how the back button shows that
        // NavigationService.CanGoBack is false.
        Styles.Add(new Style(x => x.OfType<Button>().Class("icon").Class(":disabled"))
        {
            Setters =
            {
                new Setter(Button.OpacityProperty, 0.4),
            },
        });

        // Buttons with the "row" class fill their whole cell and lose the rounded, bordered look,
        // so they read as flat list rows rather than buttons.
        Styles.Add(new Style(x => x.OfType<Button>().Class("row"))
        {
            Setters =
            {
                new Setter(Button.CursorProperty, hand),
                new Setter(Button.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Button.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(Button.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(Button.BackgroundProperty, Solid("#1F1F1F")),
                new Setter(Button.BorderThicknessProperty, new Thickness(0)),
                new Setter(Button.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(Button.PaddingProperty, new Thickness(16, 14)),
            },
        });

        // Both hover styles match a hovered row button. This one is added later, so it supplies a
        // slightly lighter row fill, and its fully transparent border brush replaces the generic
        // hover's accent border.
        Styles.Add(new Style(x => x.OfType<Button>().Class("row").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Solid("#252525")),
                new Setter(Button.BorderBrushProperty, Solid("#00FFFFFF")),
            },
        });

        // This is a pill-shaped chip: a corner radius of 18 is half of the fixed height of 36, so
        // both ends come out as semicircles. The uneven padding (8 on the left, 12 on the right)
        // tightens the gap before the round badge.
        Styles.Add(new Style(x => x.OfType<Button>().Class("account"))
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Solid("#181818")),
                new Setter(Button.BorderBrushProperty, Solid("#333333")),
                new Setter(Button.BorderThicknessProperty, new Thickness(1)),
                new Setter(Button.CornerRadiusProperty, new CornerRadius(18)),
                new Setter(Button.PaddingProperty, new Thickness(8, 0, 12, 0)),
                new Setter(Button.HeightProperty, 36d),
                new Setter(Button.MinHeightProperty, 36d),
                new Setter(Button.MaxHeightProperty, 36d),
                new Setter(Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(Button.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("account").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Solid("#1F1F1F")),
                new Setter(Button.BorderBrushProperty, Solid("#6D5AE1")),
            },
        });

        // This is the window-wide look for ComboBoxes, with the same dark fill and border colours
        // as the account chip.
        Styles.Add(new Style(x => x.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(ComboBox.BackgroundProperty, Solid("#181818")),
                new Setter(ComboBox.ForegroundProperty, Solid("#F5F5F5")),
                new Setter(ComboBox.BorderBrushProperty, Solid("#333333")),
                new Setter(ComboBox.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(ComboBox.PaddingProperty, new Thickness(12, 8)),
            },
        });

        // Name("ScriptSearchBox") matches the Name set on the top-bar AutoCompleteBox. The height
        // is pinned at 36 to line up with the 36-pixel DockPanel it sits in.
        Styles.Add(new Style(x => x.OfType<AutoCompleteBox>().Name("ScriptSearchBox"))
        {
            Setters =
            {
                new Setter(AutoCompleteBox.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(AutoCompleteBox.MinHeightProperty, 36d),
                new Setter(AutoCompleteBox.MaxHeightProperty, 36d),
                new Setter(AutoCompleteBox.HeightProperty, 36d),
                new Setter(AutoCompleteBox.PaddingProperty, new Thickness(12, 0)),
                new Setter(AutoCompleteBox.CornerRadiusProperty, new CornerRadius(8)),
            },
        });

        // Template() reaches into the AutoCompleteBox's control template and targets its inner
        // PART_TextBox. This sizes and pads the actual text field the same way as the outer
        // control, so text centres vertically within the 36-pixel bar.
        Styles.Add(new Style(x => x.OfType<AutoCompleteBox>().Name("ScriptSearchBox").Template().OfType<TextBox>().Name("PART_TextBox"))
        {
            Setters =
            {
                new Setter(TextBox.MinHeightProperty, 36d),
                new Setter(TextBox.MaxHeightProperty, 36d),
                new Setter(TextBox.HeightProperty, 36d),
                new Setter(TextBox.PaddingProperty, new Thickness(12, 0)),
                new Setter(TextBox.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBox.CornerRadiusProperty, new CornerRadius(8)),
            },
        });
    }

    /// <summary>
    /// The sidebar is a two-row grid: the logo header takes its natural height, and the scrollable
    /// navigation fills the rest, so the header stays put while the links scroll. Every link
    /// resolves its command against the window's DataContext.
    /// </summary>
    private Control CreateSidebar()
    {
        var logo = new Image
        {
            Width = 48,
            Height = 48,
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://TeldaNor.Desktop/Assets/Logos/teldanor_icon_128.png"))),
        };
        // The 128-pixel logo bitmap is drawn at 48 pixels, and high-quality interpolation keeps
        // the downscaled image smooth.
        RenderOptions.SetBitmapInterpolationMode(logo, BitmapInterpolationMode.HighQuality);

        var title = new TextBlock
        {
            Text = "TeldaNor",
            Classes = { "pageSubject" },
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { logo, title },
        };

        var teamName = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        // The path is resolved through the DataContext's CatalogSession property. Wrapping lets a
        // long team name grow the card downwards instead of being clipped at the fixed sidebar
        // width.
        teamName.Bind(TextBlock.TextProperty, new Binding("CatalogSession.TeamName"));

        var changeTeam = new Button
        {
            Content = "Change team",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        // The Change team button only binds its command by name. What changing team involves is
        // left to ChangeTeamCommand on the DataContext.
        changeTeam.Bind(Button.CommandProperty, new Binding("ChangeTeamCommand"));

        var teamCard = new Border
        {
            Background = Solid("#181818"),
            BorderBrush = Solid("#2A2A2A"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Current team",
                        FontSize = 11,
                        FontWeight = FontWeight.Medium,
                        Foreground = Solid("#A3A3A3"),
                    },
                    teamName,
                    changeTeam,
                },
            },
        };

        // Each nav button binds its command by a string path on the DataContext. A misspelled path
        // is therefore not caught at compile time; it only shows up as a binding that finds
        // nothing.
        var navigation = new StackPanel
        {
            Spacing = 16,
            Children =
            {
                teamCard,
                CreateSectionHeader("Catalog", false),
                new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        CreateNavButton("Home", "NavigateToHomeView"),
                        CreateNavButton("Libraries", "NavigateToLibrariesView"),
                        CreateNavButton("Notebooks", "NavigateToNotebooksView"),
                        CreateNavButton("Scripts", "NavigateToScriptsView"),
                        CreateNavButton("Deleted scripts", "NavigateToDeletedScripts"),
                        CreateNavButton("Add Script", "NavigateToAddScriptView"),
                        CreateNavButton("Quick Run", "QuickRunCommand"),
                    },
                },
                CreateSectionHeader("Automation", true),
                new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        CreateNavButton("Schedules", "NavigateToSchedules"),
                    },
                },
                CreateSectionHeader("Runtime", true),
                new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        CreateNavButton("Docker images", "NavigateToDockerImages"),
                        CreateNavButton("Credentials", "NavigateToCredentials"),
                        CreateNavButton("TeldaNor Cloud", "NavigateToCloud"),
                    },
                },
                CreateSectionHeader("Settings", true),
                new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        CreateNavButton("Preferences", "NavigateToPreferences"),
                        CreateNavButton("About", "NavigateToAbout"),
                        CreateNavButton("Exit", "ExitToBackgroundCommand", "Keep TeldaNor running in the background"),
                        CreateNavButton("Force Quit", "ForceQuitCommand", "Fully exit TeldaNor after a warning"),
                    },
                },
            },
        };

        // The 28-pixel top margin separates the scrolling links from the logo header in row 0.
        var scroller = new ScrollViewer
        {
            Margin = new Thickness(0, 28, 0, 0),
            Content = navigation,
        };
        Grid.SetRow(scroller, 1);

        // Only the right edge gets a 1-pixel border, which draws the divider line between the
        // sidebar and the main area.
        var sidebar = new Border
        {
            Background = Solid("#111111"),
            BorderBrush = Solid("#333333"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(18),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children = { header, scroller },
            },
        };
        Grid.SetColumn(sidebar, 0);
        return sidebar;
    }

    /// <summary>
    /// When spaced is true, the header gets an extra 8-pixel top margin on top of the panel's
    /// 16-pixel spacing. "Catalog" passes false because it directly follows the team card.
    /// </summary>
    private static TextBlock CreateSectionHeader(string text, bool spaced)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = Solid("#A3A3A3"),
            FontSize = 13,
            Margin = spaced ? new Thickness(0, 8, 0, 0) : new Thickness(0),
        };
    }

    /// <summary>
    /// The tooltip is set only when tip is given. Most nav buttons pass none.
    /// </summary>
    private static Button CreateNavButton(string content, string commandPath, string? tip = null)
    {
        var button = new Button
        {
            Content = content,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        if (tip is not null)
        {
            ToolTip.SetTip(button, tip);
        }

        return button;
    }

    /// <summary>
    /// The DockPanel docks children in order: the back button goes left, then account, settings and
    /// search each dock right, each one inside the last. That leaves account at the far right,
    /// settings to its left and search to the left of settings. LastChildFill then gives the search
    /// box all of the middle space.
    /// </summary>
    private Control CreateMainArea(NameScope nameScope)
    {
        var backButton = CreateIconButton(Dock.Left, new Thickness(0, 0, 8, 0), "GoBackCommand", "Back", "Icon.Back");
        // Binding IsEnabled to NavigationService.CanGoBack ties the button's enabled state, and
        // the dimmed look from the disabled icon style, to the navigation history.
        backButton.Bind(Button.IsEnabledProperty, new Binding("NavigationService.CanGoBack"));

        // This icon sits in the account chip, not in an icon button, so the 16-pixel icon style
        // does not reach it. Its 14-pixel size and grey colour are set locally.
        var accountIcon = CreateIcon("Icon.Account");
        accountIcon.Width = 14;
        accountIcon.Height = 14;
        accountIcon.Foreground = Solid("#A3A3A3");
        accountIcon.HorizontalAlignment = HorizontalAlignment.Center;
        accountIcon.VerticalAlignment = VerticalAlignment.Center;

        // With a size of 22 and a corner radius of 11 (half the size), the badge is a circle.
        var signedOutBadge = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            Background = Solid("#2A2A2A"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = accountIcon,
        };
        // The signed-out and signed-in badges occupy the same spot, and exactly one is visible at
        // a time through the negated binding on CloudSession.IsSignedIn.
        signedOutBadge.Bind(Border.IsVisibleProperty, new Binding("!CloudSession.IsSignedIn"));

        var initials = new TextBlock
        {
            Foreground = Solid("#111111"),
            FontWeight = FontWeight.Bold,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // AccountChipInitial supplies the letters shown in the signed-in badge. The dark text
        // colour contrasts with the violet fill.
        initials.Bind(TextBlock.TextProperty, new Binding("AccountChipInitial"));

        var signedInBadge = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            Background = Solid("#6D5AE1"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = initials,
        };
        signedInBadge.Bind(Border.IsVisibleProperty, new Binding("CloudSession.IsSignedIn"));

        var accountName = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        // AccountChipLabel supplies the chip's text in both signed-in and signed-out states. Only
        // the badges swap.
        accountName.Bind(TextBlock.TextProperty, new Binding("AccountChipLabel"));

        var accountButton = new Button
        {
            Classes = { "account" },
            Height = 36,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Stretch,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { signedOutBadge, signedInBadge, accountName },
            },
        };
        DockPanel.SetDock(accountButton, Dock.Right);
        accountButton.Bind(Button.CommandProperty, new Binding("NavigateToAccountCommand"));
        // The tooltip text is also bound, so it can change with the sign-in state along with the
        // label.
        accountButton.Bind(ToolTip.TipProperty, new Binding("AccountChipTip"));

        // These two buttons are created after the account button, so in the DockPanel they dock
        // right inside it: settings first, then search.
        var settingsButton = CreateIconButton(Dock.Right, new Thickness(8, 0, 0, 0), "NavigateToPreferences", "Settings", "Icon.Settings");
        var searchButton = CreateIconButton(Dock.Right, new Thickness(8, 0, 0, 0), "SearchCommand", "Search", "Icon.Search");

        // Contains mode with a prefix length of 1 shows suggestions after a single character,
        // matching anywhere in an item's text. No ValueMemberBinding is set, so AutoCompleteBox
        // filters on each ScriptOverview's string form. With text completion off, typing never
        // fills in the rest of the first match inline.
        var searchBox = new AutoCompleteBox
        {
            Name = "ScriptSearchBox",
            VerticalAlignment = VerticalAlignment.Stretch,
            PlaceholderText = "Search scripts...",
            FilterMode = AutoCompleteFilterMode.Contains,
            MinimumPrefixLength = 1,
            IsTextCompletionEnabled = false,
            ItemTemplate = new FuncDataTemplate<ScriptOverview>((_, _) => CreateScriptSuggestion()),
        };
        // Setting Name alone does not make a code-built control findable. Registering it here
        // makes "ScriptSearchBox" resolve through the window's name scope once InitializeLayout
        // attaches it.
        nameScope.Register("ScriptSearchBox", searchBox);
        searchBox.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("Scripts"));
        searchBox.Bind(AutoCompleteBox.SelectedItemProperty, new Binding("SelectedScript"));
        // TwoWay is stated explicitly so that what the user types flows back into SearchText, and
        // changes from the view model show up in the box.
        searchBox.Bind(AutoCompleteBox.TextProperty, new Binding("SearchText") { Mode = BindingMode.TwoWay });
        // Tunnelled, so Enter reaches the handler before an open suggestion list takes it.
        searchBox.AddHandler(InputElement.KeyDownEvent, OnSearchKeyDown, RoutingStrategies.Tunnel);

        var topBar = new Border
        {
            Background = Solid("#0F0F0F"),
            BorderBrush = Solid("#333333"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(22, 10),
            Child = new DockPanel
            {
                Height = 36,
                LastChildFill = true,
                Children = { backButton, accountButton, settingsButton, searchButton, searchBox },
            },
        };
        Grid.SetRow(topBar, 0);

        // The page fills row 1 of the main grid, under the auto-height top bar.
        var page = new ContentControl();
        Grid.SetRow(page, 1);
        // The page area renders whatever view model NavigationService.CurrentViewModel holds,
        // through the view templates registered in InitializeLayout.
        page.Bind(ContentControl.ContentProperty, new Binding("NavigationService.CurrentViewModel"));

        var mainArea = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Background = Solid("#0F0F0F"),
            Children = { topBar, page },
        };
        Grid.SetColumn(mainArea, 1);
        return mainArea;
    }

    /// <summary>
    /// Icon buttons are fixed 36 by 36 squares. The caller chooses which side of the top bar the
    /// button docks to, its margin and its command path. The tooltip text is static.
    /// </summary>
    private Button CreateIconButton(Dock dock, Thickness margin, string commandPath, string tip, string iconKey)
    {
        var button = new Button
        {
            Classes = { "icon" },
            Width = 36,
            Height = 36,
            MinHeight = 36,
            MaxHeight = 36,
            Margin = margin,
            VerticalAlignment = VerticalAlignment.Stretch,
            Content = CreateIcon(iconKey),
        };
        DockPanel.SetDock(button, dock);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        ToolTip.SetTip(button, tip);
        return button;
    }

    private PathIcon CreateIcon(string resourceKey)
    {
        // FindResource searches upward from the window to the application's resources. The "as"
        // cast yields null when the key is missing or is not a Geometry, which leaves an empty
        // icon rather than throwing.
        return new PathIcon { Data = this.FindResource(resourceKey) as Geometry };
    }

    private Control CreateToastHost()
    {
        // The host sits in the same single grid cell as the main layout and comes after it,
        // anchored bottom-right with a 24-pixel margin. ZIndex 20 keeps it drawn above the page.
        // Cards are capped at 380 pixels wide.
        var toasts = new ItemsControl
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 24, 24),
            MaxWidth = 380,
            ZIndex = 20,
            ItemsPanel = new FuncTemplate<Panel?>(CreateToastPanel),
            ItemTemplate = new FuncDataTemplate<ToastMessage>((_, _) => CreateToast()),
        };
        // Toasts are bound to the window DataContext's Toasts.Items, so adding or removing
        // a ToastMessage there shows or hides a notice.
        toasts.Bind(ItemsControl.ItemsSourceProperty, new Binding("Toasts.Items"));
        return toasts;
    }

    /// <summary>
    /// Newest toasts stack under the older ones, with a gap between cards.
    /// </summary>
    private static Panel? CreateToastPanel() => new StackPanel { Spacing = 8 };

    /// <summary>
    /// The card itself is the ToastMessage template in MainWindow.axaml; presenting the item here
    /// lets the window's DataTemplates supply it.
    /// </summary>
    private static Control CreateToast()
    {
        var toast = new ContentControl();
        // A Binding with no path binds to the DataContext itself, which here is the ToastMessage
        // item. The ContentControl then looks up that item's template.
        toast.Bind(ContentControl.ContentProperty, new Binding());
        return toast;
    }

    /// <summary>
    /// A suggestion shows the script's name over its team / library / notebook, so scripts with the
    /// same name can be told apart.
    /// </summary>
    private static Control CreateScriptSuggestion()
    {
        var name = new TextBlock();
        // nameof keeps the binding paths tied to the ScriptOverview property names, so renaming a
        // property updates the path.
        name.Bind(TextBlock.TextProperty, new Binding(nameof(ScriptOverview.Name)));
        var location = new TextBlock
        {
            FontSize = 11,
            Foreground = Solid("#A3A3A3"),
        };
        // The location line is smaller and grey, so it reads as secondary to the name above it.
        location.Bind(TextBlock.TextProperty, new Binding(nameof(ScriptOverview.LocationDisplay)));
        return new StackPanel
        {
            Spacing = 2,
            Children = { name, location },
        };
    }

    private static IBrush Solid(string color)
    {
        // Color.Parse accepts "#RRGGBB" and "#AARRGGBB" strings and throws on a malformed one. The
        // immutable brush can be shared between the controls and setters that use it.
        return new ImmutableSolidColorBrush(Color.Parse(color));
    }
}

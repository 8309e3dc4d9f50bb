/*
 * Code-behind for a WPF window that drives a time-stamping view model: it builds chip buttons and
 * an organisation tree in code, forwards clicks and key presses to view-model commands, and keeps
 * the visuals in step with the view model. The constructor subscribes once to PropertyChanged and
 * routes each property name to an Update or Build method that restyles, shows or hides named
 * elements. Selection highlights are painted directly onto generated Borders and TextBlocks, and
 * items whose containers are not yet generated are skipped. The masked password box is
 * synchronised by hand in both directions, and the _updatingCats flag stops category toggles and
 * the view model from re-triggering each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ValneVik.Zeit.Models;
using ValneVik.Zeit.ViewModels;

namespace ValneVik.Zeit.Views;

public partial class PopupWindow : Window
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Mutually exclusive category toggles, in the order SetCategory walks to uncheck all but the
    /// clicked one; the pause button is not part of this set.
    /// </summary>
    private readonly ToggleButton[] _catButtons;
    /// <summary>
    /// True while code sets IsChecked on the category toggles. Their Checked/Unchecked handlers
    /// call SetCategory, which returns at once while this is set, so no extra SelectCategoryCommand
    /// runs.
    /// </summary>
    private bool _updatingCats;

    public PopupWindow(MainViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        // Merges the dark theme into the window resources before the markup loads, so theme keys
        // used by the markup already resolve during InitializeComponent; later IsDarkTheme changes
        // swap it.
        ApplyTheme(true);
        InitializeComponent();

        _catButtons = [CatProjekt, CatBuero, CatHomeOffice, CatFahrt, CatGeraete, CatSonstiges];

        foreach (var t in MainViewModel.Taetigkeiten)
        {
            // Chips are built once from the static lists. A click executes the command with the
            // chip's value, and the highlight follows later through the Taetigkeit and
            // SonstigesTyp notifications.
            TaetigkeitWrap.Children.Add(CreateChip(t, () => _vm.SelectTaetigkeitCommand.Execute(t)));
        }

        foreach (var (value, label) in MainViewModel.SonstigeTypen)
        {
            // For these chips the shown label differs from the value, so the value goes into the
            // Tag that UpdateChipHighlight compares against.
            SonstigesWrap.Children.Add(CreateChip(label, value, () => _vm.SelectSonstigesTypCommand.Execute(value)));
        }

        // Independent ifs rather than else-if: every notification is checked against every name.
        // EffectiveModus and ShowBauHandwerkSwitch both rebuild the whole picker state.
        _vm.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(MainViewModel.SelectedCategory)) UpdateCategoryUI();
            if (args.PropertyName == nameof(MainViewModel.SelectedProjectId)) UpdateProjectHighlight();
            if (args.PropertyName == nameof(MainViewModel.SelectedAuftragId)) UpdateAuftragHighlight();
            if (args.PropertyName == nameof(MainViewModel.SelectedOrgId)) UpdateOrgHighlight();
            if (args.PropertyName == nameof(MainViewModel.OrgUnits)) BuildOrgTree();
            if (args.PropertyName == nameof(MainViewModel.HasBaustelleTarget)) UpdateProjectColumnVisibility();
            if (args.PropertyName == nameof(MainViewModel.EffectiveModus)) UpdatePickerMode();
            if (args.PropertyName == nameof(MainViewModel.ShowBauHandwerkSwitch)) UpdatePickerMode();
            if (args.PropertyName == nameof(MainViewModel.Taetigkeit))
                UpdateChipHighlight(TaetigkeitWrap, _vm.Taetigkeit);
            if (args.PropertyName == nameof(MainViewModel.SonstigesTyp))
                UpdateChipHighlight(SonstigesWrap, _vm.SonstigesTyp);
            if (args.PropertyName == nameof(MainViewModel.IsDarkTheme))
                ApplyTheme(_vm.IsDarkTheme);
            // When the view model reports a logout while still holding a password, that password
            // is pushed back into the PasswordBox, whose Password property cannot be bound in XAML
            // and so is only filled here.
            if (args.PropertyName == nameof(MainViewModel.IsLoggedIn)
                && !_vm.IsLoggedIn
                && !string.IsNullOrEmpty(_vm.LoginPassword))
            {
                PasswordBox.Password = _vm.LoginPassword;
            }
        };
    }

    /// <summary>
    /// Clearing MergedDictionaries first means only one theme is merged at a time. Elements styled
    /// with SetResourceReference pick up the new brushes; brushes assigned directly, such as
    /// selection highlights, stay as they are.
    /// </summary>
    private void ApplyTheme(bool dark)
    {
        var dict = new ResourceDictionary();
        dict.Source = new Uri(dark
            ? "pack://application:,,,/Themes/DarkTheme.xaml"
            : "pack://application:,,,/Themes/LightTheme.xaml");
        Resources.MergedDictionaries.Clear();
        Resources.MergedDictionaries.Add(dict);
    }

    /// <summary>
    /// Builds a clickable chip whose Tag holds matchValue, the key UpdateChipHighlight compares
    /// with the selected value, while displayText is only shown. Border and text colours use
    /// resource references so they follow theme switches until a highlight assigns a brush
    /// directly.
    /// </summary>
    private Border CreateChip(string displayText, string matchValue, Action onClick)
    {
        var txt = new TextBlock
        {
            Text = displayText,
            FontSize = 12,
            FontWeight = FontWeights.Medium
        };
        txt.SetResourceReference(TextBlock.ForegroundProperty, "TextS");

        var border = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 5, 5),
            Cursor = Cursors.Hand,
            Child = txt,
            Tag = matchValue,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(1)
        };
        border.SetResourceReference(Border.BorderBrushProperty, "Border");

        border.MouseLeftButtonDown += (_, _) => onClick();
        return border;
    }

    /// <summary>
    /// Shorthand for chips whose shown text is also their match value.
    /// </summary>
    private Border CreateChip(string text, Action onClick)
        => CreateChip(text, text, onClick);

    /// <summary>
    /// Places the window in the bottom-right corner of the work area with an 8-unit gap. For
    /// example, a work area ending at 1920×1040 with a 900×600 window gives Left 1012 and Top 432.
    /// Width and Height must be explicit values for this arithmetic. Activate gives the window
    /// focus, so the next loss of focus raises Deactivated.
    /// </summary>
    public void ShowAtTray()
    {
        var workArea = SystemParameters.WorkArea;
        Left = workArea.Right - Width - 8;
        Top = workArea.Bottom - Height - 8;
        Show();
        Activate();
    }

    /// <summary>
    /// Hides instead of closing, so the same instance and its state can be shown again by
    /// ShowAtTray; losing focus to any other window dismisses it.
    /// </summary>
    private void Window_Deactivated(object sender, EventArgs e) => Hide();

    private void CloseButton_MouseDown(object sender, MouseButtonEventArgs e) => Hide();

    /// <summary>
    /// Enter submits. The masked text is copied into the view model first, unless the visible field
    /// is in use, because LoginCommand works from LoginPassword and the PasswordBox content is not
    /// bound.
    /// </summary>
    private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (!_vm.ShowPassword) _vm.LoginPassword = PasswordBox.Password;
            _vm.LoginCommand.Execute(null);
        }
    }

    /// <summary>
    /// Only syncs the password. When ShowPassword is true the masked box is not read, and the value
    /// the view model already holds is kept.
    /// </summary>
    private void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_vm.ShowPassword) _vm.LoginPassword = PasswordBox.Password;
    }

    private void GpsToggle_Click(object sender, MouseButtonEventArgs e)
    {
        _vm.ToggleGpsCommand.Execute(null);
    }

    private void ThemeToggle_Click(object sender, MouseButtonEventArgs e)
    {
        _vm.ToggleThemeCommand.Execute(null);
    }

    private void Logout_Click(object sender, MouseButtonEventArgs e)
    {
        _vm.LogoutCommand.Execute(null);
    }

    /// <summary>
    /// Opens the address through the shell so the default browser handles it; with UseShellExecute
    /// false, Process.Start would try to run the address as an executable.
    /// </summary>
    private void ForgotPassword_Click(object sender, MouseButtonEventArgs e)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://portal.example") { UseShellExecute = true });
    }

    /// <summary>
    /// The masked value is copied before toggling so the visible field shows what was typed. Focus
    /// then moves to whichever field is now shown, with the caret after the last character of the
    /// visible text.
    /// </summary>
    private void EyeToggle_Click(object sender, MouseButtonEventArgs e)
    {
        if (!_vm.ShowPassword) _vm.LoginPassword = PasswordBox.Password;
        _vm.ToggleShowPasswordCommand.Execute(null);
        if (_vm.ShowPassword)
        {
            PasswordVisible.Focus();
            PasswordVisible.CaretIndex = PasswordVisible.Text.Length;
        }
        else
        {
            PasswordBox.Focus();
        }
    }

    /// <summary>
    /// Keeps LoginPassword current on every change in the masked box.
    /// </summary>
    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _vm.LoginPassword = PasswordBox.Password;
    }

    /// <summary>
    /// The null check covers calls made while the window is still loading, when a checked
    /// navigation button can raise this before the named panels are assigned. The three right-hand
    /// panels are shown one at a time.
    /// </summary>
    private void Nav_Stempeln(object sender, RoutedEventArgs e)
    {
        if (RightStempeln == null) return;
        RightStempeln.Visibility = Visibility.Visible;
        RightEintraege.Visibility = Visibility.Collapsed;
        RightNotif.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// async void because it is an event handler. The panel switch happens first, so the entries
    /// view is visible while the list loads, and entries are reloaded on every selection.
    /// </summary>
    private async void Nav_Eintraege(object sender, RoutedEventArgs e)
    {
        if (RightEintraege == null) return;
        RightStempeln.Visibility = Visibility.Collapsed;
        RightEintraege.Visibility = Visibility.Visible;
        RightNotif.Visibility = Visibility.Collapsed;
        await _vm.LoadEntriesCommand.ExecuteAsync(null);
    }

    private async void Nav_Notif(object sender, RoutedEventArgs e)
    {
        if (RightNotif == null) return;
        RightStempeln.Visibility = Visibility.Collapsed;
        RightEintraege.Visibility = Visibility.Collapsed;
        RightNotif.Visibility = Visibility.Visible;
        await _vm.LoadNotificationsCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Public entry point for code outside the window. It marks the notifications navigation button
    /// as checked, shows the notifications panel and reloads notifications: the same steps as
    /// Nav_Notif, without its null check.
    /// </summary>
    public async void SwitchToNotifications()
    {
        NavNotif.IsChecked = true;
        RightStempeln.Visibility = Visibility.Collapsed;
        RightEintraege.Visibility = Visibility.Collapsed;
        RightNotif.Visibility = Visibility.Visible;
        await _vm.LoadNotificationsCommand.ExecuteAsync(null);
    }

    // ── Column 2: Project list ──────────────────────────────

    private void UpdateProjectColumnVisibility()
    {
        // A star width lets the project column share the remaining space; the zero widths in the
        // else branch take the column and its divider out of the layout entirely.
        if (_vm.HasBaustelleTarget)
        {
            ProjectColDef.Width = new GridLength(1, GridUnitType.Star);
            ProjectDividerColDef.Width = GridLength.Auto;
            ProjectDivider.Visibility = Visibility.Visible;
        }
        else
        {
            ProjectColDef.Width = new GridLength(0);
            ProjectDividerColDef.Width = new GridLength(0);
            ProjectDivider.Visibility = Visibility.Collapsed;
        }
    }

    // ── Picker mode (Bau ↔ Handwerk) ──────────────────────

    private void UpdatePickerMode()
    {
        // The shown list and the header text follow EffectiveModus, while the bold state of the
        // two switch buttons follows TargetModus. Any TargetModus other than "bau", including
        // null, highlights the Handwerk button.
        var isHandwerk = _vm.EffectiveModus == "handwerk";

        PickerHeaderLabel.Text = isHandwerk ? "Auftrag wählen" : "Projekt wählen";
        BauHandwerkSwitch.Visibility = _vm.ShowBauHandwerkSwitch
            ? Visibility.Visible : Visibility.Collapsed;

        ProjectList.Visibility = isHandwerk ? Visibility.Collapsed : Visibility.Visible;
        AuftragList.Visibility = isHandwerk ? Visibility.Visible : Visibility.Collapsed;

        if (_vm.TargetModus == "bau")
        {
            BtnModeBau.FontWeight = FontWeights.SemiBold;
            BtnModeBau.Foreground = BrandBrush;
            BtnModeHandwerk.FontWeight = FontWeights.Normal;
            // SetResourceReference restores a theme-following colour, replacing the fixed brush
            // assigned while this button was the highlighted one.
            BtnModeHandwerk.SetResourceReference(Control.ForegroundProperty, "TextM");
        }
        else
        {
            BtnModeBau.FontWeight = FontWeights.Normal;
            BtnModeBau.SetResourceReference(Control.ForegroundProperty, "TextM");
            BtnModeHandwerk.FontWeight = FontWeights.SemiBold;
            BtnModeHandwerk.Foreground = HandwerkBrush;
        }
    }

    private void BtnModeBau_Click(object sender, RoutedEventArgs e)
        => _vm.SetTargetModusCommand.Execute("bau");

    private void BtnModeHandwerk_Click(object sender, RoutedEventArgs e)
        => _vm.SetTargetModusCommand.Execute("handwerk");

    // ── Handwerk order selection ────────────────────────────

    private void AuftragItem_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // The pattern match ignores clicks on anything but a Border whose DataContext is an
        // AuftragOption, so the item template must attach the handler to such a Border.
        if (sender is Border { DataContext: AuftragOption option })
        {
            _vm.SelectAuftragCommand.Execute(option.Id);
        }
    }

    /// <summary>
    /// Restyles every realised Auftrag item; items without a generated container are skipped and
    /// keep the look their template gives them. The first Border and the first TextBlock found
    /// depth-first are taken as the item frame and its title. A Border without an AuftragOption
    /// DataContext is skipped.
    /// </summary>
    private void UpdateAuftragHighlight()
    {
        var selectedId = _vm.SelectedAuftragId;

        foreach (var item in AuftragList.Items)
        {
            var container = AuftragList.ItemContainerGenerator.ContainerFromItem(item);
            if (container == null) continue;

            var border = FindChild<Border>(container);
            if (border?.DataContext is not AuftragOption option) continue;

            var isSelected = option.Id == selectedId;
            if (isSelected)
            {
                border.BorderBrush = HandwerkBrush;
                border.Background = HandwerkBgBrush;
            }
            else
            {
                border.SetResourceReference(Border.BorderBrushProperty, "Border");
                border.Background = System.Windows.Media.Brushes.Transparent;
            }

            var titleBlock = FindChild<TextBlock>(border);
            if (titleBlock != null)
            {
                if (isSelected) titleBlock.Foreground = HandwerkBrush;
                else titleBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextP");
            }
        }
    }

    /// <summary>
    /// On check, the other toggles are cleared first, then the clicked category goes to
    /// SelectCategoryCommand; on uncheck the same command runs with it. The flag is set before
    /// those IsChecked changes, so the Unchecked events they raise return at the top instead of
    /// re-entering.
    /// </summary>
    private void SetCategory(ToggleButton source, StempelCategory cat)
    {
        if (_updatingCats) return;
        _updatingCats = true;

        if (source.IsChecked == true)
        {
            foreach (var btn in _catButtons)
            {
                if (btn != source) btn.IsChecked = false;
            }
            _vm.SelectCategoryCommand.Execute(cat);
        }
        else
        {
            _vm.SelectCategoryCommand.Execute(cat);
        }

        _updatingCats = false;
    }

    /// <summary>
    /// Pause is a plain click action, not one of the exclusive toggles.
    /// </summary>
    private void CatPause_Click(object s, RoutedEventArgs e) => _vm.DoPauseCommand.Execute(null);
    private void CatProjekt_Changed(object s, RoutedEventArgs e) => SetCategory(CatProjekt, StempelCategory.Projekt);
    private void CatBuero_Changed(object s, RoutedEventArgs e) => SetCategory(CatBuero, StempelCategory.Buero);
    private void CatHomeOffice_Changed(object s, RoutedEventArgs e) => SetCategory(CatHomeOffice, StempelCategory.HomeOffice);
    private void CatFahrt_Changed(object s, RoutedEventArgs e) => SetCategory(CatFahrt, StempelCategory.Fahrt);
    private void CatGeraete_Changed(object s, RoutedEventArgs e) => SetCategory(CatGeraete, StempelCategory.Geraete);
    private void CatSonstiges_Changed(object s, RoutedEventArgs e) => SetCategory(CatSonstiges, StempelCategory.Sonstiges);

    /// <summary>
    /// Shared static brushes for selection highlights. The Bg variants use the same colour channels
    /// with a small alpha, so a selected background is a faint tint.
    /// </summary>
    private static readonly System.Windows.Media.SolidColorBrush BrandBrush = new(System.Windows.Media.Color.FromRgb(0xCD, 0x6F, 0x48));
    private static readonly System.Windows.Media.SolidColorBrush BrandBgBrush = new(System.Windows.Media.Color.FromArgb(0x19, 0xCD, 0x6F, 0x48));
    private static readonly System.Windows.Media.SolidColorBrush HandwerkBrush = new(System.Windows.Media.Color.FromRgb(0xEA, 0x58, 0x0C));
    private static readonly System.Windows.Media.SolidColorBrush HandwerkBgBrush = new(System.Windows.Media.Color.FromArgb(0x1A, 0xEA, 0x58, 0x0C));

    /// <summary>
    /// Start-button colours per category, parsed each time UpdateCategoryUI runs. A category
    /// without an entry leaves the button's current background.
    /// </summary>
    private static readonly Dictionary<StempelCategory, string> CatColors = new()
    {
        [StempelCategory.Projekt] = "#10B981",
        [StempelCategory.Buero] = "#8B5CF6",
        [StempelCategory.HomeOffice] = "#14B8A6",
        [StempelCategory.Fahrt] = "#06B6D4",
        [StempelCategory.Geraete] = "#F97316",
        [StempelCategory.Sonstiges] = "#52525B"
    };

    /// <summary>
    /// Shows the panel set for the selected category and hides the rest. Buero and HomeOffice share
    /// Col4Buero, and a null category shows both empty states and hides the action bar. The toggles
    /// are then set to mirror the selection under _updatingCats, so their change events do not call
    /// back into the view model.
    /// </summary>
    private void UpdateCategoryUI()
    {
        var cat = _vm.SelectedCategory;

        ProjectPanel.Visibility = cat != null ? Visibility.Visible : Visibility.Collapsed;
        CatEmptyState.Visibility = cat == null ? Visibility.Visible : Visibility.Collapsed;
        Col4Empty.Visibility = cat == null ? Visibility.Visible : Visibility.Collapsed;
        Col4Projekt.Visibility = cat == StempelCategory.Projekt ? Visibility.Visible : Visibility.Collapsed;
        Col4Buero.Visibility = (cat == StempelCategory.Buero || cat == StempelCategory.HomeOffice) ? Visibility.Visible : Visibility.Collapsed;
        Col4Fahrt.Visibility = cat == StempelCategory.Fahrt ? Visibility.Visible : Visibility.Collapsed;
        Col4Geraete.Visibility = cat == StempelCategory.Geraete ? Visibility.Visible : Visibility.Collapsed;
        Col4Sonstiges.Visibility = cat == StempelCategory.Sonstiges ? Visibility.Visible : Visibility.Collapsed;
        Col4ActionBar.Visibility = cat != null ? Visibility.Visible : Visibility.Collapsed;

        // For example, Fahrt looks up "#06B6D4", which ColorConverter turns into a Color for a new
        // solid brush.
        if (cat != null && CatColors.TryGetValue(cat.Value, out var hex))
            Col4StartBtn.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));

        _updatingCats = true;
        CatProjekt.IsChecked = cat == StempelCategory.Projekt;
        CatBuero.IsChecked = cat == StempelCategory.Buero;
        CatHomeOffice.IsChecked = cat == StempelCategory.HomeOffice;
        CatFahrt.IsChecked = cat == StempelCategory.Fahrt;
        CatGeraete.IsChecked = cat == StempelCategory.Geraete;
        CatSonstiges.IsChecked = cat == StempelCategory.Sonstiges;
        _updatingCats = false;
    }

    /// <summary>
    /// Clicking the selected project clears the selection. With SelectedProjectId "p1", a click on
    /// p1 sets null and a click on p2 sets "p2"; the resulting notification repaints through
    /// UpdateProjectHighlight.
    /// </summary>
    private void ProjectItem_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border { DataContext: ZeitProject project })
        {
            _vm.SelectedProjectId = _vm.SelectedProjectId == project.Id ? null : project.Id;
        }
    }

    /// <summary>
    /// Same approach as UpdateAuftragHighlight, but with the brand brushes and ZeitProject items.
    /// </summary>
    private void UpdateProjectHighlight()
    {
        var selectedId = _vm.SelectedProjectId;

        foreach (var item in ProjectList.Items)
        {
            var container = ProjectList.ItemContainerGenerator.ContainerFromItem(item);
            if (container == null) continue;

            var border = FindChild<Border>(container);
            if (border?.DataContext is not ZeitProject p) continue;

            var isSelected = p.Id == selectedId;

            if (isSelected)
            {
                border.BorderBrush = BrandBrush;
                border.Background = BrandBgBrush;
            }
            else
            {
                border.SetResourceReference(Border.BorderBrushProperty, "Border");
                border.Background = System.Windows.Media.Brushes.Transparent;
            }

            var titleBlock = FindChild<TextBlock>(border);
            if (titleBlock != null)
            {
                if (isSelected) titleBlock.Foreground = BrandBrush;
                else titleBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextP");
            }
        }
    }

    // ── Org hierarchy ────────────────────────────

    private void BuildOrgTree()
    {
        // The panel and the highlight list are both rebuilt from scratch on every OrgUnits
        // notification.
        OrgTreePanel.Children.Clear();
        _orgTreeItems.Clear();

        var units = _vm.OrgUnits;
        if (units.Count == 0) return;

        var idSet = units.Select(u => u.Id).ToHashSet();
        // A unit counts as a root when it has no parent or its parent is not in the list, so units
        // with a missing parent still appear at the top level instead of being dropped.
        foreach (var root in units.Where(u => u.ParentId == null || !idSet.Contains(u.ParentId)).ToList())
            AddOrgNode(root, units, 0);
    }

    private static readonly string[] OrgTypeIcons = ["🏗", "🏢", "📍", "👥"];

    /// <summary>
    /// Adds org and then, recursively, each unit whose ParentId equals its Id, so the flat panel
    /// lists every node followed by its subtree in pre-order. Indentation grows by 20 per level:
    /// depth 0 gives a left padding of 12, depth 2 gives 52.
    /// </summary>
    private void AddOrgNode(OrgUnit org, List<OrgUnit> all, int depth)
    {
        // A null OrgType uses index 2, and other values are clamped into the array; for example, 7
        // becomes 3 and -1 becomes 0.
        var icon = OrgTypeIcons[Math.Clamp(org.OrgType ?? 2, 0, 3)];
        var name = new TextBlock { Text = org.Name, FontSize = 13, FontWeight = FontWeights.Medium };
        name.SetResourceReference(TextBlock.ForegroundProperty, "TextP");

        var sub = new TextBlock { FontSize = 10, Margin = new Thickness(0, 1, 0, 0) };
        sub.SetResourceReference(TextBlock.ForegroundProperty, "TextF");
        // The sub-line reads Type, then " · " and City when a city is set; a null Type becomes an
        // empty run.
        sub.Inlines.Add(new System.Windows.Documents.Run(org.Type ?? ""));
        if (!string.IsNullOrEmpty(org.City))
            sub.Inlines.Add(new System.Windows.Documents.Run(" · " + org.City));

        // UpdateOrgHighlight relies on this shape: Border, then a horizontal StackPanel holding
        // the icon TextBlock and a StackPanel whose first child is the name TextBlock.
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var iconText = new TextBlock
        {
            Text = icon,
            FontSize = 14,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        iconText.SetResourceReference(TextBlock.ForegroundProperty, "TextM");

        var textPanel = new StackPanel();
        textPanel.Children.Add(name);
        textPanel.Children.Add(sub);
        content.Children.Add(iconText);
        content.Children.Add(textPanel);

        var border = new Border
        {
            Padding = new Thickness(12 + depth * 20, 10, 12, 10),
            Cursor = Cursors.Hand,
            Background = System.Windows.Media.Brushes.Transparent,
            Child = content,
            Tag = org.Id
        };
        border.SetResourceReference(Border.BorderBrushProperty, "Border");
        border.BorderThickness = new Thickness(0, 0, 0, 1);
        border.MouseLeftButtonDown += (_, _) => _vm.SelectOrgUnitCommand.Execute(org.Id);
        // Recorded with its Id so highlighting can find nodes without walking the visual tree.
        _orgTreeItems.Add((border, org.Id));
        OrgTreePanel.Children.Add(border);

        foreach (var child in all.Where(c => c.ParentId == org.Id).ToList())
            AddOrgNode(child, all, depth + 1);
    }

    /// <summary>
    /// Only the background and the name colour change; the bottom border line stays. The name is
    /// located through the layout built by AddOrgNode, and nodes without that layout keep their
    /// name colour.
    /// </summary>
    private void UpdateOrgHighlight()
    {
        var selectedId = _vm.SelectedOrgId;

        foreach (var (border, id) in _orgTreeItems)
        {
            var isSelected = id == selectedId;
            border.Background = isSelected ? BrandBgBrush : System.Windows.Media.Brushes.Transparent;
            if (border.Child is StackPanel sp)
            {
                foreach (var child in sp.Children)
                {
                    if (child is StackPanel textPanel && textPanel.Children.Count > 0
                        && textPanel.Children[0] is TextBlock nameTb)
                    {
                        if (isSelected) nameTb.Foreground = BrandBrush;
                        else nameTb.SetResourceReference(TextBlock.ForegroundProperty, "TextP");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Node borders paired with their unit Ids, filled by AddOrgNode and cleared by BuildOrgTree.
    /// </summary>
    private readonly List<(Border Border, string Id)> _orgTreeItems = [];

    /// <summary>
    /// Depth-first search of the visual tree below parent; returns the first element of type T,
    /// or null when there is none.
    /// </summary>
    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Pre-order: a matching direct child wins over anything deeper, and earlier siblings'
        // subtrees are searched before later siblings. Elements whose templates are not yet
        // applied have no visual children, so the result stays null until then.
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T found) return found;
            if (FindChild<T>(child) is { } inner) return inner;
        }
        return null;
    }

    /// <summary>
    /// Compares each chip's Tag with the selected value, falling back to the text when Tag is null.
    /// A null or unknown selection matches nothing, so every chip returns to its theme colours.
    /// </summary>
    private void UpdateChipHighlight(WrapPanel wrap, string selected)
    {
        foreach (var child in wrap.Children)
        {
            if (child is Border b && b.Child is TextBlock tb)
            {
                var match = b.Tag?.ToString() ?? tb.Text;
                if (match == selected)
                {
                    b.BorderBrush = BrandBrush;
                    b.Background = BrandBgBrush;
                    tb.Foreground = BrandBrush;
                }
                else
                {
                        b.SetResourceReference(Border.BorderBrushProperty, "Border");
                        b.Background = System.Windows.Media.Brushes.Transparent;
                        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextS");
                }
            }
        }
    }
}

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Coastal;

sealed partial class Gameplay
{
    private bool favoritesOnly;

    /// <summary>
    /// The Features menu: one scrollable grid with a card and a switch for every feature, filtered
    /// by a single search box and the Favorites choice.
    /// </summary>
    private void OpenMenu()
    {
        ModulePreferences.Normalize(Profile);
        var cards = new WrapPanel();
        var search = new TextBox { Padding = new Thickness(12, 9, 12, 9), MaxLength = 100, ToolTip = "Search features", Margin = new Thickness(0, 0, 12, 10) };
        AutomationProperties.SetName(search, "Search features");
        search.Loaded += (_, _) => search.Focus();
        void Render()
        {
            // Cards that do not match are removed, not hidden, so only matching cards remain.
            cards.Children.Clear();
            foreach (var module in ModuleCatalog.Search(search.Text.Trim()))
                if (!favoritesOnly || ModulePreferences.Favorite(Profile, module.Name)) cards.Children.Add(FeatureCard(module));
            if (cards.Children.Count == 0) cards.Children.Add(Copy(favoritesOnly ? "No favorite features match." : "No features match.", 14, true));
        }
        search.TextChanged += (_, _) => Render();
        Render();

        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var entries = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        entries.Children.Add(SoftAction("HUD layout", BeginEdit));
        entries.Children.Add(SoftAction("Keybinds", KeybindMenu));
        entries.Children.Add(SoftAction("Theme", ThemeMenu));
        entries.Children.Add(SoftAction("Help", HelpMenu));
        entries.Children.Add(SoftAction("Close", () => CloseMenu(true)));
        DockPanel.SetDock(entries, Dock.Right);
        top.Children.Add(entries);
        top.Children.Add(Wordmark(32));

        var filter = new DockPanel();
        var favorites = Choices(["All features", "Favorites"], favoritesOnly ? "Favorites" : "All features", value => { favoritesOnly = value == "Favorites"; Render(); });
        DockPanel.SetDock(favorites, Dock.Right);
        filter.Children.Add(favorites);
        filter.Children.Add(search);
        DockPanel.SetDock(filter, Dock.Top);

        var body = new DockPanel();
        body.Children.Add(filter);
        body.Children.Add(new ScrollViewer { Content = cards, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        ShowMenu(top, body);
    }

    private Border FeatureCard(ModuleDefinition module)
    {
        string name = module.Name;
        var card = new StackPanel();
        if (FeatureState(name) is bool on) card.Children.Add(Switch(name, on, value => SetFeature(name, value)));
        else card.Children.Add(Heading(name, 15));
        string about = ModuleCatalog.CategoryName(module.Category) + " · " + module.Description;
        if (name == "Play mode") about += " Current: " + Profile.PlayMode + ".";
        if (name == "Profiles") about += " Active: " + config.Active + ".";
        if (!PlayModes.Allows(Profile, name)) about += " Paused in Legit.";
        card.Children.Add(Copy(about, 12, true));

        var actions = new WrapPanel();
        var star = SoftAction("", () => { });
        void ShowStar()
        {
            bool favorite = ModulePreferences.Favorite(Profile, name);
            star.Content = favorite ? "★" : "☆";
            star.ToolTip = favorite ? "Remove from favorites" : "Add to favorites";
        }
        star.Click += (_, _) =>
        {
            if (Profile.Items.TryGetValue(name, out var item)) item.Favorite = !item.Favorite;
            else Profile.ModulePreferences[name].Favorite = !Profile.ModulePreferences[name].Favorite;
            Save();
            ShowStar();
        };
        ShowStar();
        actions.Children.Add(star);
        Action? settings = name switch
        {
            "Crosshair" => CrosshairMenu,
            "Stopwatch" => StopwatchMenu,
            "Waypoints" or "Death coordinates" => WaypointMenu,
            "Script HUD" => ScriptMenu,
            "Server ping" => PingMenu,
            "Toggle sprint" => SprintMenu,
            _ => module.IsHud ? null : () => OpenFeatureSettings(name)
        };
        string label = name switch { "Script HUD" => "Edit script", "Waypoints" or "Death coordinates" => "Saved locations", _ => "Settings" };
        if (settings is not null) actions.Children.Add(SoftAction(label, settings));
        // Favorite and shortcut options exist for features that are not HUD widgets; the camera
        // features keep them on their own page.
        if (!module.IsHud && !CameraFeature(name)) actions.Children.Add(SoftAction("Options", () => FeatureOptions(name)));
        if (module.IsHud && name != "Crosshair") actions.Children.Add(SoftAction("Position & style", () => { selected = name; BeginEdit(); }));
        foreach (Button button in actions.Children) { button.Padding = new Thickness(10, 6, 10, 6); button.FontSize = 12; }
        card.Children.Add(actions);

        var surface = Surface(card, new Thickness(16));
        surface.Width = 276;
        surface.Margin = new Thickness(0, 0, 14, 14);
        return surface;
    }

    /// <summary>The on/off state a feature's switch shows, or null for features that are only pages.</summary>
    private bool? FeatureState(string name) => name switch
    {
        "Zoom" or "Freelook" or "Fullbright" => CameraEnabled(name),
        "Quick swap" => Profile.QuickSwapEnabled,
        "Java chat" => Profile.JavaChat,
        "Hotbar" => Profile.HotbarCustom,
        "Potion icons" => Profile.PotionCustom,
        "Discord" => config.DiscordPresence,
        _ => Profile.Items.TryGetValue(name, out var item) ? item.Enabled : null
    };

    private void SetFeature(string name, bool on)
    {
        switch (name)
        {
            case "Zoom" or "Freelook" or "Fullbright": EnableCamera(name, on); return;
            case "Quick swap": Profile.QuickSwapEnabled = on; break;
            case "Java chat": Profile.JavaChat = on; break;
            case "Hotbar": Profile.HotbarCustom = on; break;
            case "Potion icons": Profile.PotionCustom = on; break;
            // The tick passes the new setting to the presence.
            case "Discord": config.DiscordPresence = on; break;
            default: Profile.Items[name].Enabled = on; break;
        }
        Save();
        ApplyProfile();
    }

    /// <summary>
    /// Shows page as given inside the menu, under a button back to the named place. Key rows made
    /// by KeyRow while the page was built are shown beneath it.
    /// </summary>
    private void ShowMenuPage(UIElement page, string back)
    {
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var backButton = SoftAction("← " + back, OpenMenu);
        DockPanel.SetDock(backButton, Dock.Left);
        top.Children.Add(backButton);
        var mark = Wordmark(24);
        ((FrameworkElement)mark).HorizontalAlignment = HorizontalAlignment.Right;
        top.Children.Add(mark);
        var body = new DockPanel();
        if (keyRows is not null)
        {
            keyRows.Margin = new Thickness(0, 12, 0, 0);
            DockPanel.SetDock(keyRows, Dock.Bottom);
            body.Children.Add(keyRows);
            keyRows = null;
        }
        body.Children.Add(page);
        ShowMenu(top, Surface(body, new Thickness(24)));
        // The help page is rendered once its search box is in the menu.
        RenderHelp();
    }

    /// <summary>Puts a freshly built menu in place of the current one and sizes it to the window.</summary>
    private void ShowMenu(UIElement top, UIElement body)
    {
        var layout = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        layout.Children.Add(top);
        if (saveNotice is { Length: > 0 })
        {
            var notice = Copy(saveNotice, 13);
            notice.Foreground = Brushes.Firebrick;
            DockPanel.SetDock(notice, Dock.Top);
            layout.Children.Add(notice);
            saveNotice = null;
        }
        layout.Children.Add(body);
        var next = new Border
        {
            Child = layout, Background = ThemeBackground, CornerRadius = new CornerRadius(18), Padding = new Thickness(24),
            BorderBrush = Brushes.White, BorderThickness = new Thickness(1), Effect = SoftShadow(),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        ClientPolish.Apply(next);
        if (menu is not null) root.Children.Remove(menu);
        menu = next;
        root.Children.Add(menu);
        menuOpen = true;
        FitMenu();
    }

    /// <summary>
    /// Removes the menu. With returnToGame the window stops taking input at once instead of on the
    /// next tick, unless the HUD editor still needs it.
    /// </summary>
    private void CloseMenu(bool returnToGame)
    {
        if (menu is not null) root.Children.Remove(menu);
        menu = null;
        menuOpen = false;
        capturingKey = false;
        if (returnToGame && !editing) SetInteractive(false);
    }

    /// <summary>Fills the help page's topic list below its search box from HelpContent.Search.</summary>
    private void RenderHelp()
    {
        if (menu is null) return;
        var search = Descendants<TextBox>(menu).FirstOrDefault(box => AutomationProperties.GetName(box) == "Search help");
        if (search?.Parent is not Panel parent) return;
        int index = parent.Children.IndexOf(search) + 1;
        if (index >= parent.Children.Count || parent.Children[index] is not Panel articles) return;
        articles.Children.Clear();
        foreach (var article in HelpContent.Search(search.Text))
            articles.Children.Add(new Expander { Header = article.Title, Foreground = Ink, FontSize = 15, Margin = new Thickness(0, 0, 0, 10), Content = Copy(article.Text, 14, true) });
        if (articles.Children.Count == 0) articles.Children.Add(Copy("No matching help topics.", 14, true));
    }
}

using System.Windows;
using System.Windows.Controls;

namespace Coastal;

sealed partial class Gameplay
{
    /// <summary>
    /// Saved locations for the selected world/server group. Each change is saved as one
    /// transaction, as TrackDeath saves (a failed save restores the profiles and shows why), and
    /// the page is then rebuilt to show it.
    /// </summary>
    private void WaypointMenu()
    {
        var page = Page("Saved locations", "Choose the world or server group, save positions and navigate to them.");
        var status = Copy("", 13, subtle: true);
        void Change(Action change)
        {
            // The save is skipped in preview mode.
            try { ProfileSharing.Transaction(config, change, () => { if (!previewMode) config.Save(); }); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                status.Text = "Waypoints could not be saved: " + error.Message;
                // The page is not rebuilt here, because a rebuild would replace the status line
                // showing the error.
                return;
            }
            // Buttons capture values such as active when the page is built, so the page is rebuilt
            // after every change.
            WaypointMenu();
        }
        void UseGroup(string group)
        {
            group = group.Trim();
            // The length is checked after trimming, so a name of spaces is refused.
            if (group.Length is 0 or > 40) { status.Text = "Use a group name of 1–40 characters."; return; }
            // Navigation stays within the selected group.
            Change(() =>
            {
                Profile.WaypointGroup = group;
                // A target in the new group stays selected. A target in another group is cleared.
                if (Profile.Waypoints.Any(p => p.Id == Profile.ActiveWaypoint && p.Group != group)) Profile.ActiveWaypoint = "";
            });
        }

        page.Children.Add(Copy("World or server group", 14, subtle: false));
        // The current group is appended so it is listed even with no entries. Distinct is
        // case-sensitive, while sorting ignores case.
        var groups = Profile.Waypoints.Select(p => p.Group).Concat(Profile.DeathLocations.Select(p => p.Group))
            .Append(Profile.WaypointGroup).Distinct().OrderBy(g => g, StringComparer.CurrentCultureIgnoreCase).ToArray();
        var groupBox = new ComboBox { ItemsSource = groups, SelectedItem = Profile.WaypointGroup, Margin = new(0, 0, 0, 8) };
        // A rebuild selects the current group; the inequality check keeps that from saving again.
        groupBox.SelectionChanged += (_, _) => { if (groupBox.SelectedItem is string group && group != Profile.WaypointGroup) UseGroup(group); };
        page.Children.Add(groupBox);
        var newGroup = new TextBox { MaxLength = 40, Padding = new(10), Margin = new(0, 0, 0, 4), ToolTip = "New group name" };
        page.Children.Add(newGroup);
        page.Children.Add(SoftAction("Use new group", () => UseGroup(newGroup.Text)));

        page.Children.Add(Copy("Name for the next waypoint (optional)", 14, subtle: false));
        var nameBox = new TextBox { MaxLength = 40, Padding = new(10), Margin = new(0, 0, 0, 4) };
        page.Children.Add(nameBox);
        page.Children.Add(SoftAction("Save current position", () =>
        {
            if (worldState is not { InWorld: true } world) { status.Text = "Join a world to save your position."; return; }
            var label = nameBox.Text.Trim();
            // Numbering counts the waypoints in this group, so with two already there it gives
            // "Waypoint 3".
            if (label.Length == 0) label = "Waypoint " + (Profile.Waypoints.Count(p => p.Group == Profile.WaypointGroup) + 1);
            AddWaypoint(new Waypoint { Name = label, Group = Profile.WaypointGroup, X = world.X, Y = world.Y, Z = world.Z, Dimension = world.Dimension });
        }));
        page.Children.Add(status);

        page.Children.Add(Heading("Last death", 16));
        var death = Profile.DeathLocations.FirstOrDefault(p => p.Group == Profile.WaypointGroup);
        if (death is null) page.Children.Add(Copy("No death recorded in this group.", 13, subtle: true));
        else
        {
            // Floor gives the block coordinate, so -0.5 shows as -1.
            page.Children.Add(Copy($"{Math.Floor(death.X):0} {Math.Floor(death.Y):0} {Math.Floor(death.Z):0} · {death.Dimension}", 14, subtle: false));
            var actions = new WrapPanel();
            actions.Children.Add(SoftAction("Save death as waypoint", () => AddWaypoint(new Waypoint
                { Name = "Last death", Group = death.Group, X = death.X, Y = death.Y, Z = death.Z, Dimension = death.Dimension })));
            // This clears every death entry of the group, not only the one shown.
            actions.Children.Add(SoftAction("Clear death location", () => Change(() => Profile.DeathLocations.RemoveAll(p => p.Group == Profile.WaypointGroup))));
            page.Children.Add(actions);
        }

        page.Children.Add(Heading("Waypoints", 16));
        var points = Profile.Waypoints.Where(p => p.Group == Profile.WaypointGroup).ToArray();
        if (points.Length == 0) page.Children.Add(Copy("No waypoints in this group yet.", 13, subtle: true));
        foreach (var point in points)
        {
            bool active = point.Id == Profile.ActiveWaypoint;
            var row = new DockPanel { Margin = new(0, 0, 0, 8) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            buttons.Children.Add(SoftAction(active ? "Stop" : "Navigate", () => Change(() => Profile.ActiveWaypoint = active ? "" : point.Id)));
            buttons.Children.Add(SoftAction("Remove", () => Change(() =>
            {
                Profile.Waypoints.RemoveAll(p => p.Id == point.Id);
                if (Profile.ActiveWaypoint == point.Id) Profile.ActiveWaypoint = "";
            })));
            DockPanel.SetDock(buttons, Dock.Right);
            row.Children.Add(buttons);
            var text = Copy($"{(active ? "▸ " : "")}{point.Name}\n{Math.Floor(point.X):0} {Math.Floor(point.Y):0} {Math.Floor(point.Z):0} · {point.Dimension}", 14, subtle: false);
            text.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(text);
            page.Children.Add(row);
        }
        page.Children.Add(Copy("Groups are chosen by you; Coastal does not detect which world you are in.", 12, subtle: true));
        ShowMenuPage(new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden }, "Features");

        void AddWaypoint(Waypoint point)
        {
            if (!WaypointMath.Valid(point)) { status.Text = "This position cannot be saved."; return; }
            // The limit of 100 counts waypoints in all groups.
            if (Profile.Waypoints.Count >= 100) { status.Text = "Up to 100 waypoints are kept. Remove one first."; return; }
            // A new waypoint becomes the navigation target.
            Change(() => { Profile.Waypoints.Add(point); Profile.ActiveWaypoint = point.Id; });
        }
    }

    /// <summary>
    /// The HUD line for the navigation target: distance and direction in the same dimension, the
    /// target's dimension otherwise.
    /// </summary>
    private void RefreshWaypoint()
    {
        waypointText.Foreground = WidgetAccent("Waypoints");
        var target = Profile.Waypoints.FirstOrDefault(p => p.Id == Profile.ActiveWaypoint);
        if (target is null) { waypointText.Text = "No waypoint selected"; return; }
        var world = worldState;
        if (world is not { InWorld: true }) waypointText.Text = $"{target.Name} · —";
        else if (world.Dimension != target.Dimension) waypointText.Text = $"{target.Name} · in {target.Dimension}";
        else
        {
            var (distance, direction) = WaypointMath.Bearing(target, world);
            waypointText.Text = $"{target.Name} · {distance:0} blocks · {direction}";
        }
    }
}

/*
 * Builds the resource pack page: a list of installed packs, each with a check box to turn it on or
 * off and arrow buttons to change its priority, plus an import button that copies a .mcpack or
 * .zip into the data root's resource_packs folder. Every action goes through Run, which rebuilds
 * the list afterwards and shows any exception message in the status text. A pack's check state
 * comes from a pending change in ResourcePacks.Changes when one exists. Otherwise it comes from
 * whether the pack's id appears in any profile's global_resource_packs.json.
 */
using Microsoft.Win32;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Path = System.IO.Path;

namespace Coastal;

internal sealed class ResourcePackPage : UserControl {
  private readonly StackPanel list = new();
  /// <summary>
  /// Shared message area: Run writes exception messages here, and each action writes its own
  /// confirmation.
  /// </summary>
  private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 12) };

  internal ResourcePackPage() {
    ClientPolish.Apply(this);
    var panel = new StackPanel { Margin = new(30) };
    panel.Children.Add(new TextBlock {
      Text = "Resource packs", FontSize = 28, FontWeight = FontWeights.SemiBold
    });
    panel.Children.Add(new TextBlock {
      Text = "Applies next launch, including launches outside Coastal.",
      TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 12)
    });
    var import = new Button {
      Content = "Import .mcpack", Padding = new(14, 9, 14, 9),
      HorizontalAlignment = HorizontalAlignment.Left
    };
    ClientPolish.Button(import);
    import.Click += (_, _) => {
      var dialog = new OpenFileDialog { Filter = "Minecraft resource packs|*.mcpack;*.zip" };
      if (dialog.ShowDialog() is not true) return;
      Run(() => {
        // Throwing here skips both the import and the Refresh in Run, and the message lands in the
        // status text.
        if (HomeInstaller.GameRunning()) throw new IOException("Close Minecraft before importing a pack.");
        var destination = Path.Combine(HomeInstaller.ResolveDataRoot(HomeInstaller.Locations().Storage), "resource_packs");
        var imported = ResourcePacks.Import(dialog.FileName, destination);
        status.Text = "Imported " + imported.Name + ". Enable it below.";
      });
    };
    panel.Children.Add(import);
    panel.Children.Add(status);
    panel.Children.Add(list);
    Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    // The list is built once during construction and again each time the page is loaded, so packs
    // changed on disk in the meantime show up.
    Loaded += (_, _) => Run(() => { });
    Run(() => { });
  }

  /// <summary>
  /// If the action throws, Refresh is skipped. Exceptions from Refresh itself, such as a malformed
  /// profile JSON file, are also caught and shown.
  /// </summary>
  private void Run(Action action) {
    try { action(); Refresh(); }
    catch (Exception ex) { status.Text = ex.Message; }
  }

  private void Refresh() {
    list.Children.Clear();
    var pending = ResourcePacks.Changes();
    var installed = ResourcePacks.Installed();
    // Profiles without a global_resource_packs.json are skipped rather than treated as errors.
    var lists = HomeInstaller.Locations().Profiles
      .Select(root => Path.Combine(root, "minecraftpe", "global_resource_packs.json"))
      .Where(File.Exists)
      .Select(path => JsonNode.Parse(File.ReadAllText(path))!.AsArray()).ToArray();
    var order = ResourcePacks.Order();
    // Ids from all profiles are flattened into one distinct list. An entry without pack_id becomes
    // an empty string.
    var current = lists.SelectMany(p => p).Select(p => p?["pack_id"]?.GetValue<string>() ?? "")
      .Distinct().ToArray();
    // The saved order wins; if none is saved, the order found in the profiles is used. Packs found
    // in neither sort last, then by name. Example: with order [B, A] and installed A, B, C, the
    // result is B, A, C.
    var packs = installed.OrderBy(p => {
      var index = Array.IndexOf(order.Length == 0 ? current : order, p.Id);
      return index >= 0 ? index : int.MaxValue;
    }).ThenBy(p => p.Name).ToArray();
    // This keeps the same order as packs, so a pack's index here is its priority rank among
    // enabled packs.
    var enabled = packs.Where(p => pending.TryGetValue(p.Id, out var next)
      ? next : current.Contains(p.Id, StringComparer.OrdinalIgnoreCase)).ToArray();
    foreach (var pack in packs) {
      var initial = pending.TryGetValue(pack.Id, out var next)
        ? next : lists.Any(p => p.Any(e => string.Equals(e?["pack_id"]?.GetValue<string>(),
          pack.Id, StringComparison.OrdinalIgnoreCase)));
      var toggle = new CheckBox {
        Content = Regex.Replace(pack.Name, "§.", "") + "  ·  " + string.Join('.', pack.Version),
        IsChecked = initial, Margin = new(16), FontSize = 15
      };
      toggle.Click += (_, _) => Run(() => {
        // Only records a pending change; the Refresh in Run then re-reads Changes, so the arrows
        // and ranks follow the new state.
        ResourcePacks.Set(pack.Id, toggle.IsChecked == true);
        status.Text = "Saved for next launch.";
      });
      var dock = new DockPanel();
      var buttons = new StackPanel {
        Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
        Margin = new(0, 0, 10, 0)
      };
      // This is -1 for a pack that is not enabled.
      var position = Array.FindIndex(enabled, p => p.Id == pack.Id);
      foreach (var step in new[] { -1, 1 }) {
        var arrow = new Button {
          Content = step < 0 ? "↑" : "↓",
          ToolTip = step < 0 ? "Higher priority" : "Lower priority",
          IsEnabled = initial && position + step >= 0 && position + step < enabled.Length,
          Padding = new(10, 5, 10, 5)
        };
        ClientPolish.Button(arrow);
        // These are set after ClientPolish.Button, so they are the values left in place.
        arrow.Width = 36;
        arrow.Height = 36;
        arrow.Padding = new(0);
        arrow.Margin = new(4, 0, 0, 0);
        arrow.Click += (_, _) => Run(() => {
          // Swaps the pack with its neighbour and saves the full enabled order; disabled packs are
          // not part of it. Example: with [A, B, C], pressing down on A saves [B, A, C].
          var ids = enabled.Select(p => p.Id).ToArray();
          (ids[position], ids[position + step]) = (ids[position + step], ids[position]);
          ResourcePacks.SetOrder(ids);
          status.Text = "Priority saved for next launch. Higher packs take precedence.";
        });
        buttons.Children.Add(arrow);
      }
      DockPanel.SetDock(buttons, Dock.Right);
      dock.Children.Add(buttons);
      dock.Children.Add(toggle);
      list.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(242, 248, 255)),
        CornerRadius = new(12), Margin = new(0, 0, 0, 10), Child = dock });
    }
    // The test is on installed, which has the same length as packs.
    if (installed.Length == 0) list.Children.Add(new TextBlock {
      Text = "No additional resource packs installed.",
      Margin = new(0, 16, 0, 0)
    });
  }

  /// <summary>
  /// Does the same steps as the import button's click handler, with a routed-event handler
  /// signature.
  /// </summary>
  private void Import(object? sender, RoutedEventArgs e) {
    var dialog = new OpenFileDialog { Filter = "Minecraft resource packs|*.mcpack;*.zip" };
    if (dialog.ShowDialog() is not true) return;
    Run(() => {
      if (HomeInstaller.GameRunning()) throw new IOException("Close Minecraft before importing a pack.");
      var destination = Path.Combine(HomeInstaller.ResolveDataRoot(HomeInstaller.Locations().Storage), "resource_packs");
      var imported = ResourcePacks.Import(dialog.FileName, destination);
      status.Text = "Imported " + imported.Name + ". Enable it below.";
    });
  }

  /// <summary>
  /// An empty action makes Run only rebuild the list.
  /// </summary>
  private void RefreshClick(object? sender, RoutedEventArgs e) => Run(() => { });
}

/*
 * Shows a searchable list of fixed help topics: a static table of title/text pairs, a
 * case-insensitive filter over it, and a user control that rebuilds its collapsible entries from
 * that filter. The control keeps no state besides the search box and the two stack panels captured
 * by its local Render function, so the list always reflects the box's current text. Render runs
 * once during construction and again on every TextChanged event.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
namespace Coastal;
/// <summary>
/// Immutable pair shown as one entry: Title becomes the expander header and Text its wrapped body,
/// and both take part in search.
/// </summary>
internal sealed record HelpArticle(string Title, string Text);
/// <summary>
/// Holds the built-in help topics and the search over them, with no state beyond the fixed array.
/// </summary>
internal static class HelpContent
{
	/// <summary>
	/// The array order is the display order, since Search filters it with Where, which keeps source
	/// order and never ranks by relevance. Titles are not checked for uniqueness, so two entries
	/// sharing a title would both appear.
	/// </summary>
	internal static readonly HelpArticle[] Articles =
	[
		new("Play mode", "Legit pauses input helpers, scripts, navigation and inventory previews, while keeping ordinary HUD and appearance tools. Utility allows your individually enabled features. Switching preserves settings, keybinds and positions, and releases sprint input. Modes are saved per profile. Server rules still apply; Legit is not a server approval or anticheat guarantee."),
		new("Session recovery", "The session watcher restarts the HUD after a nonzero exit, at most twice per Minecraft session. A normal HUD exit is not restarted. Minecraft itself is never automatically relaunched after a crash. Nonzero Minecraft exits create a local metadata report; an exit code can also mean forced termination and does not establish the cause. Settings → Troubleshooting opens local reports. Session logs rotate; no report is automatically uploaded. Live crash-injection testing has not been performed."),
		new("Quick swap", "Enable Quick swap and select two different hotbar slots. Assign Quick swap in Keybinds. Press it once to switch from the first slot to the second, or from any other slot to the first. Defaults use Minecraft's number-key slot bindings; Remapped Minecraft controls can override those keys. Changing a chosen slot resets its game key to that slot's number key. The feature requires native selected-slot telemetry, focus and active gameplay. Held keys do not repeat. It does not attack, use items or rearrange inventory. Live game input validation remains pending."),
		new("Script HUD", "Open Script HUD → Edit script. JavaScript receives a game object with X/Y/Z, Pitch/Yaw, Dimension, Inventory, SelectedSlot, Armor, Effects and Attributes. Missing data is null. Return a text string of at most 512 characters/eight lines. Use height example provides a starting point. Save, then enable the widget. The script runs once per second in a fresh interpreter in a separate memory-limited process. There are no file, network, CLR or game-control APIs. Runtime errors pause the script; Save script retries it. Profiles include source but imported profiles disable scripts until you enable them. This is a read-only text HUD extension, not a general gameplay automation API."),
		new("Waypoints", "Enable Waypoints, open Saved locations and choose a world/server group. Save current position while in a world, then Navigate to a saved point. Groups are manually selected; Coastal does not infer the world identity. Different dimensions show the target dimension instead of a misleading bearing. Shared profiles include saved waypoint and death coordinates."),
		new("Death coordinates", "Experimental: enable before playing and select the correct world/server group in Saved locations. Saves the latest observed positive-to-zero health transition per group (up to 20 groups). The HUD shows coordinates, dimension and return direction. Save death as waypoint keeps it for navigation; Clear death location removes it. Missing samples, disconnects and profile changes are not treated as deaths. Very brief or unobserved deaths can be missed. The native health reader has fixture coverage; live death validation is still required."),
		new("Inventory preview", "Shows your own 36 inventory slots with item names and stack counts; the hotbar is the bottom row. This is a text grid, not item artwork or a preview of remote containers. Drag, scale and style it in HUD layout. Unknown data is cleared."),
		new("Native HUD", "Coordinates, equipment, item counters, movement and potion timers require the verified Minecraft executable. Unsupported builds show unavailable data. Reads run off the UI thread and stale results expire. On supported builds, the stopwatch waits for measured movement; otherwise it uses movement input."),
		new("Open Coastal", "Press Right Shift to open the menu and release the mouse. Esc or Right Shift returns control to Minecraft. Use windowed or borderless Minecraft for the overlay."),
		new("Arrange your HUD", "Open HUD layout, select a widget, then drag it. Position & style changes its size, opacity, background, color and font. The crosshair has separate settings. Reset position only resets the selected widget."),
		new("Shortcuts and favorites", "Open Keybinds and choose Press a key to assign a keyboard shortcut. Esc cancels capture; Backspace clears it. Right Shift is reserved. Conflicting assignments are rejected. HUD shortcuts toggle during gameplay; other feature shortcuts open settings. Favorite features appear in the Favorites filter."),
		new("Profiles and sharing", "Save current layout creates a named copy. Rename or delete profile manages the selected layout. The last profile cannot be deleted. Share layout code includes settings, keybinds and HUD placement. Back up all profiles exports the full collection. Importing keeps existing profiles. Local font files are excluded from shared layouts."),
		new("Crosshair", "Choose a shape, color, size, gap, thickness and outline. Changes are live. Turning the custom crosshair off uses a simple white crosshair. Coastal suppresses the original crosshair while its session resource pack is active."),
		new("Stopwatch", "Assign separate start/pause and reset shortcuts. A fresh run waits for movement input before timing starts. Opening chat or the Coastal menu should not start a run. Reset clears the elapsed time."),
		new("Java chat and hotbar", "These appearance options apply on the next Minecraft launch through Coastal. Turn an option off and restart through Coastal to restore its Bedrock layout. They do not change the game into Java Edition or add Java combat mechanics."),
		new("Performance and server ping", "FPS and frame time use captured Minecraft presentation events. If no frames arrive, Coastal shows a waiting state rather than an invented number. Server ping measures the selected server's query response, not the active gameplay connection's exact latency."),
		new("Video settings", "VSync, frame limit, render distance, particles and animation options apply at the next launch. Performance Mode applies a preset. Session cleanup restores managed settings when they have not been changed elsewhere."),
		new("Resource packs", "Import a resource pack, choose enabled packs and arrange their priority in the launcher. Changes apply while Minecraft is closed. Other packs are preserved. Coastal's own home-screen pack is activated for Coastal-launched sessions and cleaned up afterward."),
		new("Joining a server", "Servers is built into the launcher. Join starts Minecraft when needed, waits for the home screen, then requests the connection. Minecraft displays connection errors. Check ping is optional; a missing query response does not always mean the server is offline."),
		new("Discord presence", "Enable Discord in Features with the Discord desktop app running. Coastal reconnects when Discord becomes available. The current presence shows Minecraft and Coastal Client; server rank and gamemode are not yet included."),
		new("Store and accounts", "The embedded Store uses AlnoLio's existing website catalog and account sign-in. Its current purchases are network credits. Client cosmetics and premium entitlements are not implemented. Some payment authentication may require a browser."),
		new("Fonts", "HUD font selection affects Coastal widgets. It does not replace every Minecraft font. Imported fonts remain on this computer; recipients of a shared layout need their own font file."),
		new("Recovery and privacy", "Profiles and server lists retain backups for damaged-file recovery. Unexpected launcher failures create local crash reports, with at most 20 retained. Reports are not uploaded automatically. Review reports before sharing because exception messages can include local file paths.")
	];
	/// <summary>
	/// Returns every article whose title or body contains the text as an ordinal, case-ignoring
	/// substring, so "ping" matches the title "Performance and server ping" as well as any body
	/// mentioning it. An empty string is contained in every string, so an empty query returns all
	/// articles. The result is lazy and is re-evaluated on each enumeration, and Contains throws on
	/// a null argument, so callers pass a non-null string.
	/// </summary>
	internal static IEnumerable<HelpArticle> Search(string text) => Articles.Where(a => a.Title.Contains(text, StringComparison.OrdinalIgnoreCase) || a.Text.Contains(text, StringComparison.OrdinalIgnoreCase));
}
/// <summary>
/// User control with the search box above the result list; all of its behaviour is wired up in the
/// constructor.
/// </summary>
internal sealed class HelpPanel : UserControl
{
	internal HelpPanel()
	{
		var root = new StackPanel();
		// MaxLength caps a typed or pasted query at 200 characters, which bounds the substring
		// search.
		Content = root; TextBox search = new() { Padding = new Thickness(10), Margin = new Thickness(0, 10, 0, 12), MaxLength = 200, ToolTip = "Search help" };
		// The automation name lets screen readers announce the box, which has no visible label;
		// the tooltip only appears on hover.
		AutomationProperties.SetName(search, "Search help"); root.Children.Add(search);
		var results = new StackPanel(); root.Children.Add(results);
		// Subscribing before Render's declaration is legal because a local function is usable
		// anywhere in its enclosing method, and each keystroke triggers a full rebuild.
		search.TextChanged += (_, _) => Render();
		// Reads search.Text at call time, clears the list, adds one expander per matching article
		// and falls back to a placeholder when nothing matched.
		void Render()
		{
			// Clearing first keeps repeated renders from stacking duplicate entries.
			results.Children.Clear();
			// Each expander starts collapsed, so only titles show until one is opened, and any
			// expansion is lost on the next keystroke because the controls are recreated. The body
			// wraps to the panel width in a fixed dark blue-grey brush of RGB 54, 81, 110.
			foreach(var article in HelpContent.Search(search.Text)) results.Children.Add(new Expander { Header=article.Title, Margin=new Thickness(0,0,0,10), Content=new TextBlock { Text=article.Text, TextWrapping=TextWrapping.Wrap, Margin=new Thickness(4,10,4,12), FontSize=14, Foreground=new SolidColorBrush(Color.FromRgb(54,81,110)) } });
			// Checking the count after the loop separates a query with no matches from an empty
			// query, which would have listed every article.
			if(results.Children.Count==0) results.Children.Add(new TextBlock { Text="No matching help topics." });
		}
		// The initial call fills the list with all articles, since the box starts empty and an
		// empty query matches everything.
		Render();}}

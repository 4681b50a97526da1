using System.Windows;
using System.Windows.Controls;

namespace Coastal;

sealed partial class Gameplay
{
    /// <summary>
    /// An armed timer waits for the first movement in play before it counts. Arming is kept per
    /// profile, like the stopwatches.
    /// </summary>
    private bool TimerArmed => armedTimers.Contains(config.Active);

    private void StopwatchMenu()
    {
        var page = Page("Stopwatch", "Start arms the timer; it counts from your first movement in game.");
        page.Children.Add(stopwatchPreview = Heading(ClockText(ActiveStopwatch.Elapsed), 36));
        var buttons = new WrapPanel { Margin = new(0, 0, 0, 12) };
        stopwatchAction = SoftAction("Start", () =>
        {
            ToggleStopwatch();
            // Starting a run also shows the stopwatch on the HUD.
            if (TimerArmed && !Profile.Items["Stopwatch"].Enabled) { Profile.Items["Stopwatch"].Enabled = true; Save(); ApplyProfile(); }
        });
        buttons.Children.Add(stopwatchAction);
        buttons.Children.Add(SoftAction("Reset", ResetStopwatch));
        page.Children.Add(buttons);
        var status = Copy("", 13, subtle: true);
        page.Children.Add(Copy("Start / pause key", 14, subtle: false));
        page.Children.Add(ShortcutBox(true, () => Profile.StopwatchKey, value => Profile.StopwatchKey = value, status));
        page.Children.Add(Copy("Reset key", 14, subtle: false));
        page.Children.Add(ShortcutBox(true, () => Profile.StopwatchResetKey, value => Profile.StopwatchResetKey = value, status));
        page.Children.Add(status);
        page.Children.Add(Copy("Reset clears the time and waits for movement again. Movement while the Coastal menu is open does not start a run.", 13, subtle: true));
        RefreshStopwatch();
        ShowMenuPage(page, "Features");
    }

    /// <summary>
    /// The keys act once per press. A press counts only in play and while the Stopwatch widget is
    /// on; the previous key states are kept in any case, so a key held while leaving the menu does
    /// not act.
    /// </summary>
    private void TickStopwatch(bool playing, bool toggleDown, bool resetDown, bool moving)
    {
        bool toggle = toggleDown && !stopwatchKeyWasDown, reset = resetDown && !stopwatchResetWasDown;
        stopwatchKeyWasDown = toggleDown;
        stopwatchResetWasDown = resetDown;
        if (playing && ModuleEnabled("Stopwatch"))
        {
            if (reset) ResetStopwatch();
            else if (toggle) ToggleStopwatch();
            if (moving && armedTimers.Remove(config.Active)) ActiveStopwatch.Start();
        }
        RefreshStopwatch();
    }

    /// <summary>Pauses a running timer, cancels an armed one, or arms a stopped one.</summary>
    private void ToggleStopwatch()
    {
        if (ActiveStopwatch.IsRunning) ActiveStopwatch.Stop();
        else if (!armedTimers.Remove(config.Active)) armedTimers.Add(config.Active);
        RefreshStopwatch();
    }

    private void ResetStopwatch()
    {
        ActiveStopwatch.Reset();
        armedTimers.Add(config.Active);
        RefreshStopwatch();
    }

    private void RefreshStopwatch()
    {
        var time = ClockText(ActiveStopwatch.Elapsed);
        stopwatchText.Text = (TimerArmed ? "Ready · " : "Stopwatch · ") + time;
        if (stopwatchPreview is not null) stopwatchPreview.Text = time;
        if (stopwatchAction is not null) stopwatchAction.Content = ActiveStopwatch.IsRunning || TimerArmed ? "Pause" : "Start";
    }

    /// <summary>
    /// A key list by name ("F7"). A choice that clashes with another shortcut is rejected and the
    /// box returns to the key kept.
    /// </summary>
    private ComboBox ShortcutBox(bool allowNone, Func<int> get, Action<int> set, TextBlock status)
    {
        var codes = new Dictionary<string, int>();
        if (allowNone) codes["None"] = 0;
        foreach (int code in Keybinds.Available) codes.TryAdd(Keybinds.Name(code), code);
        var box = new ComboBox { ItemsSource = codes.Keys.ToArray(), SelectedItem = Keybinds.Name(get()), Margin = new(0, 0, 0, 12) };
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedItem is not string name || codes[name] == get()) return;
            int previous = get(), code = codes[name];
            if (Keybinds.TryChange(Profile, () => set(code), () => set(previous))) { Save(); status.Text = ""; return; }
            box.SelectedItem = Keybinds.Name(previous);
            status.Text = "That key is already assigned.";
        };
        return box;
    }
}

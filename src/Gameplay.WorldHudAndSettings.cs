/*
 * Refreshes the in-game HUD text widgets from the latest world telemetry and builds several
 * settings pages in the Gameplay window's menu. RenderWorldTelemetry first refreshes the waypoint,
 * inventory preview and death widgets and resets each text widget to a placeholder. It then fills
 * the widgets from worldState only when the player is in a world. The inventory preview rebuilds
 * its tiles only when a signature stored in inventorySignature changes. The menu pages wire
 * handlers that change Profile or config, usually save at once, and show the page through
 * ShowMenuPage under "Features".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Coastal;

sealed partial class Gameplay : Window
{
    /// <summary>
    /// previous and seconds are used only for the speed estimate. Every widget gets a placeholder
    /// before worldState is checked, so an absent or out-of-world state shows "—" rather than stale
    /// numbers.
    /// </summary>
    void RenderWorldTelemetry(GameTelemetry.Snapshot previous, double seconds)
    {
        RefreshWaypoint();
        RefreshInventoryPreview();
        RefreshDeath();
        // Accent colours are looked up by widget name and reapplied on every call, so a colour
        // change in the profile shows on the next refresh.
        foreach ((string name, TextBlock widget) in new (string, TextBlock)[] {
            ("Coordinates",coordinatesText),("Compass",compassText),("Speed",speedText),("Altitude",altitudeText),("Item counters",countersText),("Held item",heldItemText),("Armor",armorText),("Potion effects",effectsText)})
            widget.Foreground=WidgetAccent(name);
        armorText.Text="Armor · —";
        effectsText.Text="Effects · —";
        durabilityText.Text="Durability · —";
        // The colour is reset to the accent here because the OrangeRed set further down would
        // otherwise remain after gear recovers.
        durabilityText.Foreground=WidgetAccent("Low durability");
        // RefreshArmor runs before the in-world check and may receive null armor.
        RefreshArmor(worldState?.Armor);
        countersText.Text="Inventory · —";
        heldItemText.Text="Held item · —";
        var world=worldState;
        // On this early return the durability, effects, inventory and held-item widgets keep the
        // placeholders set above.
        if(world is null or {InWorld:false})
        {
            coordinatesText.Text="Coordinates · —"; compassText.Text="Direction · —"; speedText.Text="Speed · —"; altitudeText.Text="Altitude · —"; return;
        }
        coordinatesText.Text=$"XYZ {Math.Floor(world.X):0}  {Math.Floor(world.Y):0}  {Math.Floor(world.Z):0}";
        // Overworld coordinates are divided by 8 and Nether coordinates multiplied by 8, then
        // floored. X=100.5 gives Nether 12, and Z=-20 gives -2.5, which floors to -3. Other
        // dimensions get no second line.
        if(Profile.NetherCoordinateConversion&&world.Dimension=="Overworld") coordinatesText.Text+=$"\nNether {Math.Floor(world.X/8):0}  {Math.Floor(world.Z/8):0}";
        else if(Profile.NetherCoordinateConversion&&world.Dimension=="Nether") coordinatesText.Text+=$"\nOverworld {Math.Floor(world.X*8):0}  {Math.Floor(world.Z*8):0}";
        // C# % keeps the sign of the dividend, so 360 is added before taking % again. Yaw -90
        // gives -90, then 270, then 270. Yaw 450 gives 90.
        compassText.Text=$"{WorldMetrics.Facing(world.Yaw)} · {(world.Yaw%360+360)%360:0}°";
        // A null speed from WorldMetrics.Speed, for example with no usable previous snapshot,
        // falls back to the placeholder.
        altitudeText.Text=$"Altitude {world.Y:0.0}"; double? speed=WorldMetrics.Speed(previous,world,seconds); speedText.Text=speed is {} b?$"{b:0.0} blocks/s":"Speed · —";
        var inventory=world.Inventory;
        // The checked gear is every armor entry plus the held slot, but only when SelectedSlot
        // indexes the inventory.
        var checkedItems=new List<GameTelemetry.ItemEntry>(world.Armor??[]); if(inventory!=null&&world.SelectedSlot>=0&&world.SelectedSlot<inventory.Length) checkedItems.Add(inventory[world.SelectedSlot]);
        // The warning threshold is clamped to 1–50, so a setting of 80 acts as 50. Items whose
        // Durability is null never count as low.
        var lowGear=checkedItems.Where(i=>WorldMetrics.Durability(i) is {} value&&value<=Math.Clamp(Profile.DurabilityWarningPercent,1,50)).ToArray();
        // The message is written only when both armor and inventory are known. The colour below
        // can still turn orange without this block.
        if(world.Armor!=null&&inventory!=null)
        {
            // With nothing low, "Durability unavailable" wins if any present item with a max
            // durability yields no percentage. Otherwise each low item lists its remaining uses,
            // e.g. max 250 and damage 240 shows "10 left".
            durabilityText.Text=lowGear.Length==0
                ?checkedItems.Any(i=>i.Count>0&&i.MaxDurability>0&&WorldMetrics.Durability(i) is null)?"Durability unavailable":"Gear durability OK"
                :string.Join("\n",lowGear.Select(i=>$"Low: {WorldMetrics.ItemName(i.Id)} · {i.MaxDurability-i.Damage} left"));
        }
        if(lowGear.Length!=0)durabilityText.Foreground=Brushes.OrangeRed;
        var effects=world.Effects;
        // A null effects array keeps the placeholder, while an empty one reads "No active
        // effects".
        if(effects!=null) effectsText.Text=effects.Length==0?"No active effects":string.Join("\n",effects.Select(WorldMetrics.Effect));
        if(inventory!=null) {
            // The held-item durability line is appended only when WorldMetrics.Durability returns
            // a value for that item.
            countersText.Text=WorldMetrics.Counters(inventory); if(world.SelectedSlot>=0&&world.SelectedSlot<inventory.Length) { var held=inventory[world.SelectedSlot]; heldItemText.Text=held.Count>0?$"{WorldMetrics.ItemName(held.Id)} ×{held.Count}":"Empty hand"; if(WorldMetrics.Durability(held) is not null) heldItemText.Text+=$"\nDurability {held.MaxDurability-held.Damage}/{held.MaxDurability}"; }
        }
    }

    void RefreshInventoryPreview()
    {
        // While editing the layout, the preview is built even when the widget is disabled.
        if(!Profile.Items["Inventory preview"].Enabled&&!editing)return;
        var slots=worldState?.InWorld==true?worldState.Inventory:null;
        // The signature joins the serialized slots, the selected slot and the accent, so a change
        // to any of them forces a rebuild.
        string signature=System.Text.Json.JsonSerializer.Serialize(slots)+worldState?.SelectedSlot+WidgetAccent("Inventory preview");
        if(signature==inventorySignature)return;inventorySignature=signature;inventoryPanel.Children.Clear();
        // Only a 36-slot inventory is drawn. A null or differently sized array shows a single
        // label instead.
        if(slots==null||slots.Length!=36){inventoryPanel.Children.Add(Label("Inventory unavailable",14));return;}
        // Slots 9–35 are laid out first and hotbar slots 0–8 last.
        foreach(int slot in Enumerable.Range(9,27).Concat(Enumerable.Range(0,9)))
        {
            var item=slots[slot];string name=item.Count>0?WorldMetrics.ItemName(item.Id):"";
            var tile=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
            tile.Children.Add(new TextBlock{Text=name,FontSize=10,MaxWidth=60,TextTrimming=TextTrimming.CharacterEllipsis,Foreground=WidgetAccent("Inventory preview"),HorizontalAlignment=HorizontalAlignment.Center});
            tile.Children.Add(new TextBlock{Text=item.Count>0?item.Count.ToString():"·",FontSize=12,Foreground=WidgetAccent("Inventory preview"),HorizontalAlignment=HorizontalAlignment.Center});
            // The border of the selected slot is white. Every tile has a fixed 66×42 size, and its
            // tooltip repeats the item name.
            inventoryPanel.Children.Add(new Border{Width=66,Height=42,Margin=new Thickness(2),Padding=new Thickness(2),CornerRadius=new CornerRadius(4),
                Background=new SolidColorBrush(Color.FromArgb(45,255,255,255)),
                BorderBrush=slot==worldState?.SelectedSlot?Brushes.White:Brushes.Transparent,BorderThickness=new Thickness(1),Child=tile,ToolTip=name});
        }
    }
    void KeybindMenu()
    {
        var page=Page("Keybinds","Choose a shortcut. Shared shortcuts are flagged before saving.");
        TextBlock status=Copy("",14,true);
        page.Children.Add(Copy("Coastal menu · Right Shift",14,true));
        // current is captured by the handler and only advances after Keybinds.TryChange succeeds.
        // The success callback applies the new code, and the failure callback restores old.
        void Bind(string label,int current,Action<int> apply)
        {
            // Code 0 is offered first, as "None", ahead of every key in Keybinds.Available.
            var box=new ComboBox{Width=310,DisplayMemberPath="Label",SelectedValuePath="Code"}; foreach(int code in new[]{0}.Concat(Keybinds.Available)) box.Items.Add(new ModuleKeyChoice(code,code==0?"None":Keybinds.Name(code))); box.SelectedValue=current;
            // SelectedValue is set above, before this handler is attached, so the starting
            // selection does not call apply. A clashing choice is rejected and the box returns to
            // the key that was kept.
            box.SelectionChanged+=(_,_)=>{ if(box.SelectedValue is int code&&code!=current){int old=current;if(Keybinds.TryChange(Profile,()=>apply(code),()=>apply(old))){current=code;Save();status.Text="Saved.";}else{status.Text="That shortcut is already assigned.";box.SelectedValue=old;}}};
            page.Children.Add(new Border{Background=new SolidColorBrush(Color.FromArgb(190,28,31,38)),BorderBrush=new SolidColorBrush(Color.FromArgb(120,255,255,255)),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),Padding=new Thickness(10,8,10,8),Margin=new Thickness(0,0,0,10),Child=Grid(label,box)});
        }
        Bind("Stopwatch start / pause",Profile.StopwatchKey,v=>Profile.StopwatchKey=v);
        Bind("Stopwatch reset",Profile.StopwatchResetKey,v=>Profile.StopwatchResetKey=v);
        Bind("Zoom hold",Profile.Camera.ZoomKey,v=>Profile.Camera.ZoomKey=v);
        Bind("Freelook hold",Profile.Camera.FreelookKey,v=>Profile.Camera.FreelookKey=v);
        Bind("Quick swap",Profile.QuickSwapKey,v=>Profile.QuickSwapKey=v);
        Bind("Toggle sprint",Profile.SprintToggleKey,v=>Profile.SprintToggleKey=v);
        // Rows are sorted by key so the page order is stable. Each lambda writes to the Keybind of
        // its own item.
        foreach(var item in Profile.Items.OrderBy(p=>p.Key))Bind($"{item.Key} toggle",item.Value.Keybind,v=>item.Value.Keybind=v);
        // Normalize runs before ModulePreferences is enumerated for the settings-shortcut rows.
        ModulePreferences.Normalize(Profile);
        foreach(var item in Profile.ModulePreferences.OrderBy(p=>p.Key))Bind($"{item.Key} settings",item.Value.Keybind,v=>item.Value.Keybind=v);
        // The status line starts by listing any conflicts already present, joined with "; ", and
        // stays empty if there are none.
        status.Text=string.Join("; ",Keybinds.Conflicts(Profile));page.Children.Add(status);
        page.Children.Add(Copy("Conflict checks cover Coastal shortcuts. Choose keys that also leave your Minecraft controls free.",12,true));
        ShowMenuPage(new ScrollViewer{Content=page,VerticalScrollBarVisibility=ScrollBarVisibility.Hidden},"Features");
    }

    /// <summary>
    /// Routes a feature name to its dedicated menu. Names not listed here do nothing.
    /// </summary>
    void OpenFeatureSettings(string name)
    {
        switch(name)
        {
            case "Zoom" or "Freelook" or "Fullbright": CameraMenu(name); break;
            case "Play mode": PlayModeMenu(); break;
            case "Quick swap": QuickSwapMenu(); break;
            case "Profiles": ProfilesMenu(); break;
            case "Discord": DiscordMenu(); break;
            case "Video settings": VideoMenu(); break;
            case "Java chat" or "Hotbar" or "Potion icons": AppearanceMenu(name); break;
        }
    }

    void FeatureOptions(string name)
    {
        // Camera features skip the favourite and shortcut page and open the camera menu directly.
        if(CameraFeature(name)){CameraMenu(name);return;}
        ModulePreferences.Normalize(Profile);
        var preference=Profile.ModulePreferences[name];
        // Single throws unless exactly one catalog module carries this name.
        var module=ModuleCatalog.All.Single(m=>m.Name==name);
        var page=Page(name,module.Description);
        page.Children.Add(Switch("Favorite",preference.Favorite,value=>{preference.Favorite=value;Save();}));
        page.Children.Add(Copy("Open settings shortcut",14));
        var choices=new[]{0}.Concat(Keybinds.Available).Select(k=>new ModuleKeyChoice(k,k==0?"None":Keybinds.Name(k))).ToArray();
        // SelectedValue is set in the initializer, before the handler is attached, so the initial
        // selection does not trigger a save.
        var picker=new ComboBox{ItemsSource=choices,DisplayMemberPath="Label",SelectedValuePath="Code",SelectedValue=preference.Keybind,Margin=new Thickness(0,0,0,12)};
        var status=Copy("",13,true);
        // The flag stops the programmatic revert below from re-entering the handler through
        // SelectionChanged.
        bool reverting=false;
        picker.SelectionChanged+=(_,_)=>
        {
            if(reverting||picker.SelectedValue is not int code)return;
            // The new key is assigned first so Keybinds.Conflicts checks the whole profile with
            // it. On any conflict the previous key is restored and nothing is saved.
            int previous=preference.Keybind;preference.Keybind=code;
            string[] conflicts=Keybinds.Conflicts(Profile);
            if(conflicts.Length>0)
            {
                preference.Keybind=previous;reverting=true;picker.SelectedValue=previous;reverting=false;
                status.Text="Already assigned: "+string.Join("; ",conflicts);
                return;
            }
            Save();status.Text="Saved.";
        };
        page.Children.Add(picker);
        page.Children.Add(status);
        // The Settings action goes through OpenFeatureSettings, so modules without a case there
        // get a button that does nothing.
        page.Children.Add(SoftAction("Settings",()=>OpenFeatureSettings(name)));
        ShowMenuPage(page,"Features");
    }

    /// <summary>
    /// Each action rebuilds the page by calling this method again and passes the notice text
    /// through message, so it survives the rebuild.
    /// </summary>
    void PerformanceMenu(string message="")
    {
        PerformanceSettings.Normalize(Profile); var page=Page("Performance","Changes apply on your next launch through Coastal."); TextBlock notice=Copy(message,13,true);
        // The preset is applied with the opposite of the current Performance flag, toggling the
        // mode on each press.
        page.Children.Add(SoftAction("Performance Mode",()=>{PerformanceSettings.ApplyPreset(Profile,!Profile.Performance);notice.Text=Profile.Performance?"Saved; applies on next launch.":"Saved; this tweak is off.";Save();PerformanceMenu(notice.Text);}));
        // Clearing Video makes every setting below show "Minecraft" and leaves the game's own
        // values in force.
        page.Children.Add(SoftAction("Use Minecraft settings",()=>{Profile.Performance=false;Profile.Video.Clear();notice.Text="Saved; applies on next launch.";Save();PerformanceMenu(notice.Text);}));
        page.Children.Add(Copy("Performance Mode selects an 8-chunk render distance, uncapped FPS, reduced particle range, and simpler sky, leaves, lighting and menus.",13,true));
        // A key absent from Video shows as "Minecraft". Any manual choice turns Performance Mode
        // off.
        void Setting(string label,string key,params (string Label,string Value)[] choices)=>page.Children.Add(Grid(label,Choices(choices,Profile.Video.GetValueOrDefault(key)??"Minecraft",value=>{Profile.Video[key]=value;Profile.Performance=false;notice.Text="Saved; applies on next launch.";Save();})));
        Setting("Frame limit","gfx_max_framerate",("Uncapped","0"),("60 FPS","60"),("120 FPS","120"),("144 FPS","144"),("240 FPS","240"));
        Setting("VSync","gfx_vsync",("VSync on","1"),("VSync off","0"));
        // Each chunk count is stored as sixteen times its value, e.g. 8 chunks as "128".
        Setting("Render distance","gfx_viewdistance",("4 chunks","64"),("8 chunks","128"),("12 chunks","192"),("16 chunks","256"),("24 chunks","384"),("32 chunks","512"));
        Setting("Particle distance","gfx_particleviewdistance",("Minimum","0"),("Low","0.25"),("Medium","0.5"),("Full","1"));
        // Each of these keys is a plain toggle stored as "1" or "0".
        foreach(var(label,key)in new (string,string)[]{("Bubble particles","gfx_bubble_particles"),("Clouds","gfx_toggleclouds"),("Fancy skies","gfx_fancyskies"),("Smooth lighting","gfx_smoothlighting"),("Transparent leaves","gfx_transparentleaves"),("View bobbing","gfx_viewbobbing"),("Damage bobbing","gfx_damagebobbing"),("Menu animations","screen_animations"),("Auto Jump · keyboard/mouse","ctrl_autojump_mouse"),("Auto Jump · controller","ctrl_autojump_gamepad")})Setting(label,key,("On","1"),("Off","0"));
        page.Children.Add(notice);ShowMenuPage(new ScrollViewer{Content=page,VerticalScrollBarVisibility=ScrollBarVisibility.Hidden},"Features");
    }

    bool ModuleEnabled(string name)=>PlayModes.Enabled(Profile,name);

    void PlayModeMenu()
    {
        var page=Page("Play mode","Choose which tools can run in this profile.");
        // Switching modes releases any held sprint input and clears sprintOn and utilityRefresh
        // before saving and reapplying the profile. The page is then rebuilt to show the new text.
        page.Children.Add(Choices(["Legit","Utility"],Profile.PlayMode,value=>{Profile.PlayMode=value;sprintInput.Release();sprintOn=false;utilityRefresh=0;Save();ApplyProfile();PlayModeMenu();}));
        page.Children.Add(Copy(Profile.PlayMode=="Utility"?"Utility allows your enabled tools. Each tool keeps its own settings.":"Legit keeps ordinary HUD and appearance tools. Input helpers, scripts, navigation and inventory previews are paused.",14,true));
        page.Children.Add(Copy("Your choices are preserved when switching modes. Server rules still apply.",13,true));
        // The paused list is every catalog module whose name is absent from PlayModes.Legit.
        var locked=ModuleCatalog.All.Where(m=>!PlayModes.Legit.Contains(m.Name)).Select(m=>m.Name);
        page.Children.Add(Heading("Paused in Legit",16));page.Children.Add(Copy(string.Join(" · ",locked),13,true));
        ShowMenuPage(page,"Features");
    }

    void ManageProfileMenu()
    {
        var page=Page("Manage profile",config.Active);
        var name=new TextBox{Text=config.Active,MaxLength=40,Padding=new Thickness(10)};
        var status=Copy("",13,true);
        page.Children.Add(name);
        page.Children.Add(SoftAction("Rename",()=>
        {
            try
            {
                // Saving is skipped in preview mode. The rename itself and any IO error still come
                // from ProfileManagement.Rename.
                string oldName=config.Active;ProfileManagement.Rename(config,name.Text,()=>{if(!previewMode)config.Save();});
                // Stopwatches and armed timers are keyed by profile name, so a successful rename
                // moves both entries to the new name.
                if(oldName!=config.Active)
                {
                    if(stopwatches.Remove(oldName,out Stopwatch? clock)) stopwatches[config.Active]=clock;
                    if(armedTimers.Remove(oldName)) armedTimers.Add(config.Active);
                }
                ApplyProfile();ProfilesMenu();
            }catch(Exception error)when(error is IOException or UnauthorizedAccessException){status.Text=error.Message;}
        }));
        var confirmation=new CheckBox{Content="Delete this profile and its saved layout",Margin=new Thickness(0,20,0,10)};
        page.Children.Add(confirmation);
        var remove=SoftAction("Delete profile",()=>
        {
            // Nothing happens unless the confirmation box is ticked.
            if(confirmation.IsChecked!=true)return;
            try
            {
                string deleted=config.Active;ProfileManagement.Delete(config,()=>{if(!previewMode)config.Save();});sprintInput.Release();
                // The deleted profile's stopwatch is stopped and dropped along with its
                // armed-timer entry.
                if(stopwatches.Remove(deleted,out Stopwatch? clock))clock.Stop();armedTimers.Remove(deleted);
                ApplyProfile();ProfilesMenu();
            }catch(Exception error)when(error is IOException or UnauthorizedAccessException){status.Text=error.Message;}
        });
        remove.IsEnabled=false;
        // Deleting is allowed only while more than one profile exists. The count is read at the
        // moment the box is ticked.
        confirmation.Checked+=(_,_)=>remove.IsEnabled=config.Profiles.Count>1;
        confirmation.Unchecked+=(_,_)=>remove.IsEnabled=false;
        page.Children.Add(remove);page.Children.Add(status);
        ShowMenuPage(page,"Features");
    }
}

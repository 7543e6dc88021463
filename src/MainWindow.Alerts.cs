/*
 * Fills the alerts and Discord controls from _config and writes changes back. LoadAlertSettings
 * sets the controls while _eventsLoading is true, so handlers that check the flag ignore the
 * change events this raises. The lead pills and the own-alarm rows are built in code with their
 * own click handlers. Most handlers update the config object and call _config.Save at once. The
 * webhook text is only kept in memory until the box loses focus. The aether threshold is kept both
 * in the config and in _aether.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using AionDropTracker.Services;

namespace AionDropTracker;

// The alerts and Discord cards of the settings page: event alerts, own alarms, aether, the shared
// field-boss timers and the Discord webhook. Loading sets _eventsLoading, so the handlers below
// don't write back the values being shown.
public partial class MainWindow
{
    private void LoadAlertSettings()
    {
        // The pill handlers below capture this object and change its Leads list directly.
        var a = _config.Alerts;
        _eventsLoading = true;
        try
        {
            EvShugo.IsChecked = a.Shugo;
            EvRift.IsChecked = a.Rift;
            EvRaid.IsChecked = a.Raid;
            EvWorldBoss.IsChecked = a.WorldBoss;
            EvArtifact.IsChecked = a.Artifact;
            EvShop.IsChecked = a.BlackCloud;
            EvAtStart.IsChecked = a.AtStart;
            EvOnlyGame.IsChecked = a.OnlyWhenGameRunning;

            // Older configs have only LeadMinutes; the list starts from it.
            a.Leads ??= [a.LeadMinutes];
            EvLeads.Children.Clear();
            // One pill per entry of AlertLeads, checked when that lead is already in the list.
            foreach (int lead in AlertLeads)
            {
                var pill = new ToggleButton { Content = Lang.L("evLeadN", lead), Tag = lead, IsChecked = a.Leads.Contains(lead), Margin = new Thickness(0, 0, 6, 4) };
                pill.SetResourceReference(FrameworkElement.StyleProperty, "Pill");
                pill.Click += (_, _) =>
                {
                    // The Contains check prevents duplicates, and the sort keeps the list
                    // ascending. For example, checking 5 with [10, 30] gives [5, 10, 30].
                    if (pill.IsChecked == true) { if (!a.Leads.Contains(lead)) a.Leads.Add(lead); }
                    else a.Leads.Remove(lead);
                    a.Leads.Sort();
                    _config.Save();
                };
                EvLeads.Children.Add(pill);
            }

            EvSound.ItemsSource = AlertSounds.Select(s => Lang.L("evSnd_" + s)).ToList();
            // A saved sound name not found in AlertSounds gives -1, which is clamped to 0, the
            // first sound.
            EvSound.SelectedIndex = Math.Max(0, Array.IndexOf(AlertSounds, a.Sound));
            EvVolume.Value = a.Volume;

            AetherAlertsToggle.IsChecked = a.AetherAlerts;
            AetherThresholdBox.Text = _aether.ThresholdPercent.ToString(Lang.Culture);
            AetherSound.ItemsSource = AlertSounds.Select(s => Lang.L("evSnd_" + s)).ToList();
            // Selects the sound that SoundFor reports for the aether group, with the same fallback
            // to the first entry.
            AetherSound.SelectedIndex = Math.Max(0, Array.IndexOf(AlertSounds, a.SoundFor("aether")));
            ShareBossTimersToggle.IsChecked = _config.CommunityBosses.Enabled;

            var d = _config.Discord;
            DiscordWebhookBox.Text = d.WebhookUrl;
            // An empty address shows no message. Only a non-empty address that fails ValidUrl
            // shows the warning.
            DiscordStatus.Text = d.WebhookUrl.Length == 0 || d.ValidUrl ? "" : Lang.L("discordBadUrl");
            DiscordShowNames.IsChecked = d.ShowNames;
            DiscordBoss.IsChecked = d.BossKill;
            DiscordDrop.IsChecked = d.RareDrop;
            DiscordCube.IsChecked = d.HiddenCube;
            DiscordRecord.IsChecked = d.PersonalRecord;
            DiscordPet.IsChecked = d.PetLevelUp;

            DrawGroupVolumes();
            DrawCustomAlarms();
        }
        finally { _eventsLoading = false; }
    }

    /// <summary>The own alarms, each with its switch and delete mark, then the row that adds one.</summary>
    private void DrawCustomAlarms()
    {
        var a = _config.Alerts;
        // The list is rebuilt from scratch, so calling this again replaces every row and the add
        // form.
        EvCustom.Children.Clear();
        foreach (var alarm in a.Custom)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var on = new CheckBox { IsChecked = alarm.On, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            // Each row's handlers capture that row's alarm object.
            on.Click += (_, _) => SetCustomAlarmOn(alarm, on);
            DockPanel.SetDock(on, Dock.Left);
            row.Children.Add(on);
            var delete = new TextBlock { Text = "✕", Cursor = Cursors.Hand, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            delete.MouseLeftButtonDown += (_, e) => DeleteCustomAlarm(a, alarm, e);
            DockPanel.SetDock(delete, Dock.Right);
            row.Children.Add(delete);
            // Bit (int)DayOfWeek of Days marks a day. For example, 0b0111110 lists Monday to
            // Friday, in the order Week gives.
            string days = string.Join(" ", Week().Where(d => (alarm.Days >> (int)d & 1) == 1).Select(DayShort));
            string name = string.IsNullOrEmpty(alarm.Name) ? Lang.L("evCustomName") : alarm.Name;
            var text = new TextBlock { Text = $"{alarm.Time}  {name}  ·  {days}", VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            text.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            row.Children.Add(text);
            EvCustom.Children.Add(row);
        }

        var add = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        var fields = new StackPanel { Orientation = Orientation.Horizontal };
        // A new alarm's time box starts at 20:00.
        var time = new TextBox { Width = 64, Text = "20:00", Margin = new Thickness(0, 0, 6, 0) };
        var title = new TextBox { Width = 160, Margin = new Thickness(0, 0, 6, 0) };
        var note = new TextBox { Width = 200 };
        fields.Children.Add(time);
        fields.Children.Add(title);
        fields.Children.Add(note);
        add.Children.Add(fields);

        var dayRow = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // The pills are kept in this list so the presets and the add button can read or set them.
        var dayPills = new List<ToggleButton>();
        foreach (var day in Week())
        {
            var pill = new ToggleButton { Content = DayShort(day), Tag = day, Margin = new Thickness(0, 0, 6, 4) };
            pill.SetResourceReference(FrameworkElement.StyleProperty, "Pill");
            dayPills.Add(pill);
            dayRow.Children.Add(pill);
        }
        // Presets: the working week and every day (bit (int)DayOfWeek, Sunday is bit 0).
        foreach (var (label, mask) in new[] { ($"{DayShort(DayOfWeek.Monday)}–{DayShort(DayOfWeek.Friday)}", 0b0111110), ($"{DayShort(DayOfWeek.Monday)}–{DayShort(DayOfWeek.Sunday)}", 0b1111111) })
        {
            var preset = new Button { Content = label, Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(6, 0, 0, 4) };
            // Each preset passes its mask and the day pills to ApplyDayMask.
            preset.Click += (_, _) => ApplyDayMask(dayPills, mask);
            dayRow.Children.Add(preset);
        }
        add.Children.Add(dayRow);

        var leadRow = new WrapPanel();
        // The lead choices for a new alarm are 0 followed by the AlertLeads values.
        var leadPills = new[] { 0 }.Concat(AlertLeads).Select(lead => AddLeadPill(leadRow, lead)).ToList();
        add.Children.Add(leadRow);

        var addButton = new Button { Content = "+", Padding = new Thickness(14, 2, 14, 2), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        // The form controls are passed whole, so AddCustomAlarm reads their contents when clicked,
        // not when the form is built.
        addButton.Click += (_, _) => AddCustomAlarm(a, time, title, note, dayPills, leadPills);
        add.Children.Add(addButton);
        EvCustom.Children.Add(add);
    }

    /// <summary>The days of the week from the interface language's first day.</summary>
    private static IEnumerable<DayOfWeek> Week()
    {
        int first = (int)Lang.Culture.DateTimeFormat.FirstDayOfWeek;
        // For example, a culture whose week starts on Monday (1) gives 1, 2, …, 6, 0, which is
        // Monday to Sunday.
        return Enumerable.Range(0, 7).Select(i => (DayOfWeek)((first + i) % 7));
    }

    // The group switches, the two event options and the shared sound: one handler writes them all.
    private void EvSetting_Click(object sender, RoutedEventArgs e)
    {
        // Ignores the check events raised while LoadAlertSettings fills the controls.
        if (_eventsLoading) return;
        var a = _config.Alerts;
        a.Shugo = EvShugo.IsChecked == true;
        a.Rift = EvRift.IsChecked == true;
        a.Raid = EvRaid.IsChecked == true;
        a.WorldBoss = EvWorldBoss.IsChecked == true;
        a.Artifact = EvArtifact.IsChecked == true;
        a.BlackCloud = EvShop.IsChecked == true;
        a.AtStart = EvAtStart.IsChecked == true;
        a.OnlyWhenGameRunning = EvOnlyGame.IsChecked == true;
        // SelectedIndex is -1 when nothing is selected, and then the saved sound is kept.
        if (EvSound.SelectedIndex >= 0) a.Sound = AlertSounds[EvSound.SelectedIndex];
        _config.Save();
    }

    private void EvVolume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_eventsLoading) return;
        // The slider value is truncated to a whole number.
        _config.Alerts.Volume = (int)EvVolume.Value;
        _config.Save();
    }

    /// <summary>The events page's link to the alerts card of the settings page.</summary>
    private void EvOpenAlerts_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        OpenSettingsSection("alerts");
    }

    private void AetherSettings_Click(object sender, RoutedEventArgs e)
    {
        _config.Alerts.AetherAlerts = AetherAlertsToggle.IsChecked == true;
        _config.Save();
    }

    /// <summary>Read when the box is left: a whole percent, 1–100; anything else puts back the threshold in use.</summary>
    private void AetherThreshold_Changed(object sender, RoutedEventArgs e)
    {
        var a = _config.Alerts;
        // Accepts a trailing "%" and surrounding spaces, so " 25% " reads as 25. A value of 0
        // becomes 1 and 250 becomes 100.
        if (int.TryParse(AetherThresholdBox.Text.Trim().TrimEnd('%'), NumberStyles.Integer, Lang.Culture, out int percent))
        {
            a.AetherThresholdPercent = Math.Clamp(percent, 1, 100);
            _aether.ThresholdPercent = a.AetherThresholdPercent;
            _config.Save();
        }
        // Always rewrites the box with the threshold in use, so unparsable text is replaced and a
        // clamped value shows as stored.
        AetherThresholdBox.Text = _aether.ThresholdPercent.ToString(Lang.Culture);
    }

    private void AetherSound_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_eventsLoading || AetherSound.SelectedIndex < 0) return;
        var a = _config.Alerts;
        a.GroupSounds["aether"] = AlertSounds[AetherSound.SelectedIndex];
        _config.Save();
        // Plays the chosen sound as a preview at the group's volume, converted from percent to
        // 0–1.
        AlertSound.Play(a.SoundFor("aether"), a.VolumeFor("aether") / 100.0);
    }

    private void ShareBossTimers_Click(object sender, RoutedEventArgs e)
    {
        _config.CommunityBosses.Enabled = ShareBossTimersToggle.IsChecked == true;
        _config.Save();
    }

    private async void DiscordTest_Click(object sender, RoutedEventArgs e)
    {
        var url = DiscordWebhookBox.Text.Trim();
        // The button is disabled while the test runs and re-enabled in the finally block, even if
        // the request throws.
        DiscordTestButton.IsEnabled = false;
        try
        {
            // When ValidUrl fails, no request is sent and only the warning is shown.
            DiscordStatus.Text = !_config.Discord.ValidUrl ? Lang.L("discordBadUrl")
                : await DiscordWebhookClient.Test(url) ? Lang.L("discordTestSent") : Lang.L("discordTestFailed");
        }
        finally { DiscordTestButton.IsEnabled = true; }
    }

    // Every keystroke updates the address and its check; leaving the box saves it.
    private void DiscordWebhook_Changed(object sender, TextChangedEventArgs e)
    {
        if (_eventsLoading) return;
        // Only the in-memory value and the warning change here. Saving happens in
        // DiscordWebhook_LostFocus.
        _config.Discord.WebhookUrl = DiscordWebhookBox.Text.Trim();
        DiscordStatus.Text = _config.Discord.WebhookUrl.Length == 0 || _config.Discord.ValidUrl ? "" : Lang.L("discordBadUrl");
    }

    private void DiscordWebhook_LostFocus(object sender, RoutedEventArgs e)
    {
        _config.Discord.WebhookUrl = DiscordWebhookBox.Text.Trim();
        _config.Save();
    }

    private void DiscordSetting_Click(object sender, RoutedEventArgs e)
    {
        var d = _config.Discord;
        d.ShowNames = DiscordShowNames.IsChecked == true;
        d.BossKill = DiscordBoss.IsChecked == true;
        d.RareDrop = DiscordDrop.IsChecked == true;
        d.HiddenCube = DiscordCube.IsChecked == true;
        d.PersonalRecord = DiscordRecord.IsChecked == true;
        d.PetLevelUp = DiscordPet.IsChecked == true;
        _config.Save();
    }
}

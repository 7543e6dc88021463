/*
 * Builds the settings rows for event alerts, per-group alert sounds, field boss status and the
 * combat assistant, adding each control to `_rows` in the order it is built. The closures read and
 * write the live `_config.Alerts` and `_config.Assist` objects directly, and most edits then call
 * `Changed()`. The helpers `Switch`, `Slider`, `Choice`, `Multi` and `Note` are called with a
 * label key, a description key and, where they edit a value, a getter and setter. The sound
 * pickers, test buttons and voice list are built by hand here. The assistant section builds only
 * the rows of the tab held in `_assistTab`, and picking another tab rebuilds the section through
 * `Show(_section)`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AionDropTracker.Services;

namespace AionDropTracker;

internal sealed partial class OverlaySettingsWindow : Window
{
   /// <summary>
   /// Sound and volume per event group.
   /// </summary>
   private void GroupSounds()
   {
      // Every closure below captures this same alert settings object, so an edit lands in the
      // config at once with no separate save step here.
      var s = _config.Alerts;
      var head = Label(Lang.L("osSoundsTitle"), 13.5, "Ink");
      head.FontWeight = FontWeights.SemiBold;
      head.Margin = new Thickness(0, 12, 0, 2);
      _rows.Children.Add(head);
      var note = Label(Lang.L("osSoundsD"), 11.5, "Faint");
      note.Margin = new Thickness(0, 0, 0, 6);
      note.TextWrapping = TextWrapping.Wrap;
      _rows.Children.Add(note);
      // One row per group, in this fixed order; the group key is used for the sound and volume
      // dictionaries, the icon lookup and the label key.
      foreach (var group in new[] {"shugo", "rift", "raid", "worldboss", "fieldboss", "shop"})
      {
         var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
         var box = new StackPanel { Orientation = Orientation.Horizontal };
         var combo = new ComboBox { Width = 170, VerticalAlignment = VerticalAlignment.Center };
         combo.Items.Add(Lang.L("osSoundCommon"));
         foreach (var o in Sounds) combo.Items.Add(Lang.L("evSnd_" + o));
         // Item 0 is the shared sound, so a stored sound at position 2 of `Sounds` selects item 3.
         // A stored name missing from `Sounds` gives IndexOf -1, plus 1 is 0, so the row shows the
         // shared sound.
         combo.SelectedIndex = s.GroupSounds.TryGetValue(group, out var cur) ? Array.IndexOf(Sounds, cur) + 1 : 0;
         // The value list lines up with the combo items: position 0 is the empty string, meaning
         // no override, and position n is `Sounds[n-1]`.
         combo.Tag = new[] {""}.Concat(Sounds).ToArray();
         // The getter reports a missing override as the empty string, and the setter turns the
         // empty string back into a removed key, so an override is never stored as "".
         _bindings.Add($"sound:{group}", () => s.GroupSounds.GetValueOrDefault(group, ""),
            value => { if (value.Length == 0) s.GroupSounds.Remove(group); else s.GroupSounds[group] = value; }, combo, null);
         combo.SelectionChanged += (_, _) =>
         {
            // Index 0, or -1 when the selection is cleared, removes the override so the group uses
            // the shared sound again.
            if (combo.SelectedIndex <= 0) s.GroupSounds.Remove(group);
            else s.GroupSounds[group] = Sounds[combo.SelectedIndex - 1];
            Changed();
         };
         box.Children.Add(combo);
         var volumeText = new TextBlock { Width = 40, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right, FontSize = 12 };
         volumeText.SetResourceReference(TextBlock.ForegroundProperty, "Dim");
         // The label and the slider both start from `VolumeFor(group)`, so they agree before any
         // edit.
         volumeText.Text = s.VolumeFor(group) + "%";
         var volume = new Slider { Width = 110, Minimum = 0, Maximum = 100, SmallChange = 5, LargeChange = 10, IsSnapToTickEnabled = true, TickFrequency = 5,
            Value = s.VolumeFor(group), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = Lang.L("osAlertVolume") };
         // The slider snaps to ticks of 5 between 0 and 100, so the stored value is a multiple of
         // 5. Any move writes an explicit per-group entry into `GroupVolumes`.
         volume.ValueChanged += (_, _) => { s.GroupVolumes[group] = (int) volume.Value; volumeText.Text = (int) volume.Value + "%"; Changed(); };
         box.Children.Add(volume);
         box.Children.Add(volumeText);
         // The preview resolves sound and volume when clicked, so it plays the current choice; a
         // volume of 35 is passed as 0.35.
         box.Children.Add(Small("▶", () => AlertSound.Play(s.SoundFor(group), s.VolumeFor(group) / 100.0)));
         // The controls are docked right and added before the label, so the label panel, added
         // last, fills the rest of the row.
         DockPanel.SetDock(box, Dock.Right);
         row.Children.Add(box);
         var label = new DockPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
         var icon = EventIcons.Overlay(group);
         // Groups without an overlay icon get a text-only label.
         if (icon is not null)
         {
            var image = new Image { Source = icon, Width = 28, Height = 28, Margin = new Thickness(0, 0, 8, 0) };
            DockPanel.SetDock(image, Dock.Left);
            label.Children.Add(image);
         }
         // Field bosses use their own title key; the other groups use the `evg_` prefix.
         var name = Label(group == "fieldboss" ? Lang.L("fbTitle") : group is "custom" ? Lang.L("evCustom") : Lang.L("evg_" + group), 13, "Ink");
         name.TextWrapping = TextWrapping.Wrap;
         name.VerticalAlignment = VerticalAlignment.Center;
         label.Children.Add(name);
         row.Children.Add(label);
         _rows.Children.Add(row);
      }
      Line();
   }

   /// <summary>
   /// Event alerts, lead times, sounds, toast size and the boost warning.
   /// </summary>
   private void Alerts()
   {
      var a = _config.Alerts;
      // A null lead list is seeded from the single `LeadMinutes` value, so `Multi` below always
      // gets a list object.
      a.Leads ??= [a.LeadMinutes];
      Switch("evShugo", "evShugoD", () => a.Shugo, v => a.Shugo = v);
      Switch("evRift", "evRiftD", () => a.Rift, v => a.Rift = v);
      Switch("evRaid", "evRaidD", () => a.Raid, v => a.Raid = v);
      Switch("evArtifact", "evArtifactD", () => a.Artifact, v => a.Artifact = v);
      Switch("evShop", "evShopD", () => a.BlackCloud, v => a.BlackCloud = v);
      // Each lead choice is keyed by its number as text; `Multi` is given the list object itself
      // rather than a getter and setter.
      Multi("evLead", "evLeadD", LeadChoices.Select(n => (n.ToString(), Lang.L("evLeadN", n))).ToArray(),
         a.Leads);
      Switch("evAtStart", "evAtStartD", () => a.AtStart, v => a.AtStart = v);
      Switch("evOnlyGame", "evOnlyGameD", () => a.OnlyWhenGameRunning, v => a.OnlyWhenGameRunning = v);
      // Whole seconds from 3 to 30; the slider value is truncated to int when stored.
      Slider("notificationDuration", "notificationDurationD", 3, 30, 1, () => a.NotificationSeconds, v => a.NotificationSeconds = (int)v, Lang.L("osSec"));
      Slider("osAlertVolume", "osAlertVolumeD", 0, 100, 5, () => a.Volume, v => a.Volume = (int)v, "%");
      GroupSounds();
      Choice("osToastSize", "osToastSizeD", [("small", "osTs_small"), ("default", "osTs_default"), ("wide", "osTs_wide"), ("large", "osTs_large")],
         () => a.ToastSize, v => a.ToastSize = v);
      var testRow = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };
      // The same test alert as the main window's events page: a Shugo toast with its sound.
      var testBtn = Small(Lang.L("evTest"), () =>
      {
         // The toast shows the largest lead; a null or empty list falls back to 5. With leads {5,
         // 15} the text says 15.
         AlertToast.Show(Lang.L("evToastSoon", Lang.L("evg_shugo"), (a.Leads ?? new List<int> { 5 }).DefaultIfEmpty(5).Max()), "shugo");
         // The test uses the global volume, not the Shugo group volume set in the rows above.
         AlertSound.Play(a.SoundFor("shugo"), a.Volume / 100.0);
      });
      DockPanel.SetDock(testBtn, Dock.Right);
      testRow.Children.Add(testBtn);
      testRow.Children.Add(Text("osAlertTest", "osAlertTestD", false));
      _rows.Children.Add(testRow);
      Line();
      // The boss warning rows follow: an on/off switch, an HP threshold from 10 to 90 percent in
      // steps of 5, and a share from 1 to 10 percent.
      Switch("bwOn", "bwOnD", () => a.BossWarn, v => a.BossWarn = v);
      Slider("bwHp", "bwHpD", 10, 90, 5, () => a.BossWarnHp, v => a.BossWarnHp = (int)v, "%");
      Slider("bwShare", "bwShareD", 1, 10, 1, () => a.ShareWarn, v => a.ShareWarn = (int)v, "%");
      Note("bwNote");
      // The last row of the section opens the alert history.
      _rows.Children.Add(Small(Lang.L("settingsAlertHistory"), OpenAlertHistory));
   }

   /// <summary>
   /// Field boss timers: current status and a button to open the boss window.
   /// </summary>
   private void Bosses()
   {
      var a = _config.Alerts;
      // A null field boss lead list starts as a single 5 minutes.
      a.FieldBossLeads ??= [5];
      Note("fbSteps");
      int count;
      DateTimeOffset last;
      // The count and the newest `Seen` time are read under one lock, so they describe the same
      // set of timers.
      lock (FieldBosses.Timers)
      {
         count = FieldBosses.Timers.Count;
         // `DefaultIfEmpty` keeps `Max` from throwing on an empty set; the `MinValue` result is
         // never shown, because the detail line needs a count above zero.
         last = FieldBosses.Timers.Values.Select(t => t.Seen).DefaultIfEmpty(DateTimeOffset.MinValue).Max();
      }
      var row = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };
      var btn = Small(Lang.L("fbOpen"), () => FieldBossWindow.Open(this, _config, 0));
      DockPanel.SetDock(btn, Dock.Right);
      row.Children.Add(btn);
      var status = new StackPanel();
      // With no timers the heading uses the warning colour and the no-status text.
      var statusHead = Label(count > 0 ? Lang.L("fbStatusOk") : Lang.L("fbStatusNone"), 13.5, count > 0 ? "Good" : "Warn");
      statusHead.FontWeight = FontWeights.SemiBold;
      status.Children.Add(statusHead);
      if (count > 0)
      {
         // The last sighting is shown in local time as HH:mm:ss in the UI culture, with the timer
         // count and the number of starred bosses, 0 when `BossStars` is null.
         var detail = Label(Lang.L("fbStatusLine", last.ToLocalTime().ToString("HH:mm:ss", Lang.Culture), count, a.BossStars?.Count ?? 0), 11.5, "Faint");
         detail.TextWrapping = TextWrapping.Wrap;
         status.Children.Add(detail);
      }
      row.Children.Add(status);
      _rows.Children.Add(row);
      Line();
      Note("fbMapNote");
   }

   /// <summary>
   /// Reads `_config.Assist` on every use, so the closures below always see the current assist
   /// settings object.
   /// </summary>
   private AssistSettings AS { get => _config.Assist; }

   /// <summary>
   /// Auto battle assistant. Tabs: start, skills, voice, look.
   /// </summary>
   private void AssistSection()
   {
      var tabs = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
      foreach (var (key, title) in new[] {("start", "caTabStart"), ("skills", "caTabSkills"), ("voice", "caTabVoice"), ("look", "caTabLook")})
      {
         // `IsChecked` is set before the `Checked` handler is attached, so building the tabs does
         // not itself trigger a rebuild.
         var radio = new RadioButton { Content = Lang.L(title), GroupName = "caTabs", IsChecked = _assistTab == key };
         radio.SetResourceReference(StyleProperty, "Seg");
         // Picking a tab stores its key, flags a change and redraws the whole section with that
         // tab's rows.
         radio.Checked += (_, _) => { _assistTab = key; Changed(); Show(_section); };
         tabs.Children.Add(radio);
      }
      _rows.Children.Add(tabs);
      switch (_assistTab)
      {
         case "start":
            Switch("caEnabled", "caEnabledD", GetAssistEnabled, SetAssistEnabled);
            // Only a true result gives the live note; null, from a missing overlay or assist, and
            // false both show the fallback note, and the fallback passes true as the second
            // argument.
            Note(OverlayAssistLive() == true ? "caLiveOk" : "caLiveFallback", OverlayAssistLive() != true);
            Choice("caClass", "caClassD", AssistData.Classes.Select(x => (x, Lang.L("class_" + x))).ToArray(), GetAssistClass, SetAssistClass);
            var topRow = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };
            var reco = Small(Lang.L("caRecommend"), () =>
            {
               // The recommendation is applied only when the dialog for the current class returns
               // true.
               if (!AssistRecommend.Ask(this, AS.Class)) return;
               RecommendAssist();
            });
            DockPanel.SetDock(reco, Dock.Right);
            topRow.Children.Add(reco);
            topRow.Children.Add(Text("caRecommendTitle", "caRecommendD", false));
            _rows.Children.Add(topRow);
            Line();
            Switch("caOnlyFight", "caOnlyFightD", GetAssistOnlyInFight, SetAssistOnlyInFight);
            Switch("caOnlyActive", "caOnlyActiveD", GetAssistOnlyWhenActive, SetAssistOnlyWhenActive);
            Switch("caOthers", "caOthersD", GetAssistOthersBuffs, SetAssistOthersBuffs);
            Switch("caStay", "caStayD", GetAssistStayWhenHidden, SetAssistStayWhenHidden);
            break;
         case "skills":
            AssistSkills();
            break;
         case "voice":
            Switch("caVoice", "caVoiceD", GetAssistVoice, SetAssistVoice);
            var voices = CombatAssist.Voices();
            var voiceRow = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };
            var voiceList = new ComboBox { Width = 260, VerticalAlignment = VerticalAlignment.Center };
            voiceList.Items.Add(Lang.L("caVoiceAuto"));
            foreach (var v in voices) voiceList.Items.Add(v);
            // An empty stored name selects the automatic entry; a stored name no longer installed
            // gives IndexOf -1, plus 1 is 0, which also falls back to automatic.
            voiceList.SelectedIndex = AS.VoiceName.Length == 0 ? 0 : Math.Max(0, voices.ToList().IndexOf(AS.VoiceName) + 1);
            voiceList.SelectionChanged += (_, _) =>
            {
               // Index 0 stores the empty string for automatic. Speech in progress is stopped so
               // the next test uses the new voice.
               AS.VoiceName = voiceList.SelectedIndex <= 0 ? "" : voices[voiceList.SelectedIndex - 1];
               AlertSound.SayStop();
               Changed();
            };
            DockPanel.SetDock(voiceList, Dock.Right);
            voiceRow.Children.Add(voiceList);
            // The description changes when no voices are installed, and the list then holds only
            // the automatic entry.
            voiceRow.Children.Add(Text("caVoiceName", voices.Count == 0 ? "caVoiceNone" : "caVoiceNameD", false));
            _rows.Children.Add(voiceRow);
            Line();
            Choice("caStyle", "caStyleD", [("full", "caStyleFull"), ("name", "caStyleName")], GetAssistVoiceStyle, SetAssistVoiceStyle);
            Switch("caSayLeft", "caSayLeftD", GetAssistSayRemaining, SetAssistSayRemaining);
            // Besides storing the volume, moving this slider stops current speech and flags a
            // change.
            Slider("caVolume", "caVolumeD", 0, 100, 5, GetAssistVoiceVolume, v => { SetAssistVoiceVolume(v); AlertSound.SayStop(); Changed(); }, "%");
            Switch("caPopup", "caPopupD", GetAssistPopup, SetAssistPopup);
            Slider("caCdWarn", "caCdWarnD", 1, 15, 1, GetAssistCdWarn, SetAssistCdWarn, Lang.L("osSec"));
            Slider("caBuffWarn", "caBuffWarnD", 1, 15, 1, GetAssistBuffWarn, SetAssistBuffWarn, Lang.L("osSec"));
            // Falls back to Ranger when no class is chosen, and to "Skill" when that class has no
            // skill with a cooldown.
            var name = AssistData.ForClass(AS.Class.Length > 0 ? AS.Class : "Ranger").FirstOrDefault(x => x.Cd > 0)?.Name ?? "Skill";
            var testRow = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
            // A separate engine built on the current assist settings speaks the test lines when no
            // specific voice is picked.
            var engine = new CombatAssist(AS);
            foreach (var (key, say) in new[]
            {
               ("caTestCd", Lang.L("caSayCd", name, AS.CdWarn)),
               ("caTestReady", Lang.L("caSayReady", name)),
               ("caTestBuff", Lang.L("caSayBuff", name, AS.BuffWarn))
            })
            {
               var text = say;
               testRow.Children.Add(Small("▶ " + Lang.L(key), () =>
               {
                  // A named voice goes through `AlertSound.Say` with that name, and otherwise the
                  // engine chooses. If either reports nothing played, the plain alert sound plays
                  // at the voice volume instead.
                  var played = voiceList.SelectedIndex > 0 ? AlertSound.Say(text, AS.VoiceVolume / 100.0, voiceList.SelectedItem as string) : engine.Speak(text);
                  if (!played) AlertSound.Play(_config.Alerts.Sound, AS.VoiceVolume / 100.0);
               }));
            }
            _rows.Children.Add(testRow);
            break;
         case "look":
            // The look tab: display mode, size from 60 to 200 percent, direction, timers, invert,
            // time font and icon opacity, a lock switch and a place reset.
            Choice("caMode", "caModeD", [("both", "caModeBoth"), ("buffs", "caModeBuffs"), ("cds", "caModeCds")], GetAssistMode, SetAssistMode);
            Slider("caSize", "caSizeD", 60, 200, 10, GetAssistSize, SetAssistSize, "%");
            Choice("caDir", "caDirD", [("h", "caDirH"), ("v", "caDirV")], GetAssistOrientation, SetAssistOrientation);
            Switch("caTimers", "caTimersD", GetAssistShowTimers, SetAssistShowTimers);
            Switch("caInvert", "caInvertD", GetInvert, SetInvert);
            Slider("caTimeFont", "caTimeFontD", 50, 150, 10, GetTimeFont, SetTimeFont, "%");
            Slider("caIconOpacity", "caIconOpacityD", 20, 100, 5, GetAssistIconOpacity, SetAssistIconOpacity, "%");
            Switch("caLock", "caLockD", GetAssistLocked, SetAssistLocked);
            var placeRow = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };
            var resetPlace = Small(Lang.L("caResetPlace"), () =>
            {
               // NaN marks "no saved spot", so the assist window takes its default place; a live
               // assist window moves there at once.
               AS.Left = AS.Top = double.NaN;
               // `ResetAssistPlace` runs after the saved spot is cleared, so it reads the NaN
               // values.
               ResetAssistPlace();
               Changed();
            });
            DockPanel.SetDock(resetPlace, Dock.Right);
            placeRow.Children.Add(resetPlace);
            placeRow.Children.Add(Text("caPlace", "caPlaceD", false));
            _rows.Children.Add(placeRow);
            break;
      }
   }

   /// <summary>
   /// Null when there is no owning overlay or it has no assist window; otherwise the engine's
   /// `LiveApi` flag.
   /// </summary>
   private bool? OverlayAssistLive() => _ownerOverlay?.Assist?.Engine.LiveApi;
}

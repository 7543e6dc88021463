/*
 * Copies settings by reflection. CopyAssist and Restore set every writable public property into
 * the live config; CopyAssist can keep Left and Top, and Restore skips names in Personal. Copy
 * makes a detached clone through a JSON round trip.
 */
using System.Reflection;
using System.Text.Json;
using System.Windows.Controls;
using AionDropTracker.Services;

namespace AionDropTracker;

internal sealed partial class OverlaySettingsWindow
{
	private void CopyAssist(AssistSettings from, bool keepPlace = false)
	{
		foreach (var p in typeof(AssistSettings).GetProperties().Where(p => p.CanWrite && !(keepPlace && p.Name is "Left" or "Top")))
			p.SetValue(_config.Assist, p.GetValue(from));
		// Assist lock state is reapplied after the copy.
		_ownerOverlay?.Assist?.ApplyLock();
	}

	private static Button Action(string text, Action act)
	{
		var b = new Button { Content = text, Padding = new(18, 7, 18, 7), Margin = new(10, 0, 0, 0), MinWidth = 110 };
		b.Click += (_, _) => act();
		return b;
	}

	private void Restore(string json)
	{
		var o = JsonSerializer.Deserialize<OverlaySettings>(json, AppearanceConfig.Json);
		// A JSON null leaves O untouched.
		if (o is null) return;
		foreach (var p in typeof(OverlaySettings).GetProperties().Where(p => p.CanWrite && !Personal.Contains(p.Name)))
			p.SetValue(O, p.GetValue(o));
	}

	private static OverlaySettings Copy(OverlaySettings from)
		=> JsonSerializer.Deserialize<OverlaySettings>(JsonSerializer.Serialize(from, AppearanceConfig.Json), AppearanceConfig.Json)!;
}

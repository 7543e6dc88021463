/*
 * Reacts to each settings edit by recording the focused or hovered element, pushing values to the
 * preview, render policy, alert toasts and bindings, saving the config, redrawing the preview and
 * then raising SettingsChanged. Available decides, per setting id, whether that setting's control
 * is usable, based on other toggles and on MainWindow.FarmEntitled.
 */
using System.Windows;
using System.Windows.Input;
using AionDropTracker.Services;

namespace AionDropTracker;

internal sealed partial class OverlaySettingsWindow : Window
{
	private void Changed()
	{
		Note(Keyboard.FocusedElement as FrameworkElement ?? Mouse.DirectlyOver as FrameworkElement);
		DpsTab.ClassOverrides = M.ClassColorMap;
		M.Clamp();
		RenderPolicy.Apply(_config);
		// The toast duration is kept between 3 and 30 seconds, so a stored 0 shows for 3 and a
		// stored 45 for 30; the stored value is left unchanged.
		AlertToast.DurationSeconds = Math.Clamp(_config.Alerts.NotificationSeconds, 3, 30);
		_bindings.Refresh();
		O.VisibilitySettingsVersion ??= 1;
		_config.Save();
		DrawPreview();
		SettingsChanged?.Invoke();
	}

	/// <summary>
	/// Ids not listed here fall through to true, so they are always available.
	/// </summary>
	private bool Available(string id) => id switch
	{
		"bwHp" or "bwShare" => _config.Alerts.BossWarn,
		"timelineVoiceSetting" => M.BossTimelineEnabled,
		"osFightInfo" => !O.FightInfoAlways,
		"osMapZoom" => !O.MapAutoZoom,
		"osMapNearRange" => O.MapNearOnly,
		"osMapWindow" => MainWindow.FarmEntitled,
		"dpsPostStatsOnlyMe" or "dpsPostStatsFrontBack" or "dpsPostStatsPower" or "dpsPostStatsParry" or "dpsPostStatsPerfect" or "dpsPostStatsCrit" => M.PostFightStats,
		"osPointerOpacity" => O.FadeWhenPointerOutside,
		"osDropMin" => MainWindow.FarmEntitled && O.DropPopup,
		"osDropPopup" or "caEnabled" or "osFarmSummary" => MainWindow.FarmEntitled,
		"lootPerHour" or "lootGroup" or "lootGatherOnly" or "lootLayout" => MainWindow.FarmEntitled,
		"osBlkFarm" or "osShowPets" or "ui180" => MainWindow.FarmEntitled,
		"ui181" or "ui182" or "uiCubeVolume" => MainWindow.FarmEntitled && _config.CubesAccepted,
		"osHidePetsAfter" => MainWindow.FarmEntitled && O.ShowPetsInOverlay,
		"osShowShare" or "osShowDps" or "osShortNumbers" or "osClickDetails" or "osHoverTip" or "osShowDamage" => O.Showing("dps"),
		_ => true,
	};
}

/*
 * Links the window's assist controls to AS through getter and setter pairs, turning slider doubles
 * into whole numbers and telling the owner overlay's assist view when the lock changes; records
 * for cube, shared and design settings follow.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using AionDropTracker.Services;

namespace AionDropTracker;

sealed partial class OverlaySettingsWindow : Window
{
    // Assist display options, read and written through the active assist settings.
    private bool GetInvert ()
    {
        return AS.Invert;
    }
    private void SetInvert (bool v)
    {
        AS.Invert = v;
    }
    private double GetTimeFont ()
    {
        return AS.TimeFont;
    }
    private void SetTimeFont (double v)
    {
        // The cast truncates, so a slider value of 12.7 stores 12.
        AS.TimeFont = (int)v;
    }
    private double GetAssistIconOpacity ()
    {
        return AS.IconOpacity;
    }
    private void SetAssistIconOpacity (double v)
    {
        AS.IconOpacity = (int)v;
    }

    private bool GetAssistLocked ()
    {
        return AS.Locked;
    }
    private void SetAssistLocked (bool v)
    {
        AS.Locked = v;
        // Runs after the flag is written so ApplyLock sees the new value; without an owner overlay
        // or assist view only the setting changes.
        _ownerOverlay?.Assist?.ApplyLock();
    }
    private void ResetAssistPlace ()
    {
        _ownerOverlay?.Assist?.ResetPlace();
    }

    // The cube's enabled flag and its alert settings; equality over the
    // record detects an edit's no-op writes.
    private sealed record CubeSettingsSnapshot(bool Enabled, bool Sound, int Volume, bool Arrow);

    /// <summary>
    /// Assist defaults to null, so shared settings can be built without assist options.
    /// </summary>
    private sealed record SharedSettings(string Kind, OverlaySettings Overlay, AlertSettings Alerts,
                                         AssistSettings? Assist = null);

    private sealed record DesignSettings(MeterSettings Meter, int Opacity, int Scale,
                                         Dictionary<string, bool> Shown, int? CombatOpacity = null);
}

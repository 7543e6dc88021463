/*
 * Shows a short drop notice. Announce fills the texts and picks a grade colour, then Display
 * places and shows the window and starts a 250 ms timer. Each timer tick counts visible time until
 * the lifetime from AlertToast is used up, then Animate fades and lifts the frame and closes the
 * window. Clicking the window closes it at once.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>Borderless, temporary notification window with grade-colour border.</summary>
public partial class DropPopupWindow : Window
{
    private readonly DispatcherTimer _timer;
    private Storyboard? _motion;
    private double _visibleSeconds, _lifetimeSeconds;
    /// <summary>
    /// Grades, Dark and Light are parallel arrays: a grade's index picks its colour in either
    /// palette.
    /// </summary>
    private static readonly string[] Grades = { "common","rare","legend","unique","epic","mythic","special" };
    static readonly string[] Dark = { "#cdcdcd","#19e048","#379aff","#ffd02b","#ff6c00","#ff5a69","#14b8ad" };
    static readonly string[] Light = { "#555b66","#0f7a2a","#1560c0","#8a6a00","#b34700","#c01f30","#017a74" };
    public DropPopupWindow()
    {
        InitializeComponent();
        MouseLeftButtonUp += (_, _) => Close();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _timer.Tick += (_, _) =>
        {
            // Each tick adds a quarter second only while the window shows, is not faded out and is
            // not hovered, so hovering pauses the countdown.
            if (IsVisible && Opacity > .01 && !IsMouseOver) _visibleSeconds += .25;
            if (_visibleSeconds < _lifetimeSeconds) return; _timer.Stop(); Animate(false);
        };
        Closed += (_, _) => _timer.Stop();
    }
    public void Announce(string name, int count, long value, string grade, double left, double top)
    {
        CaptionText.Text = Lang.L("cs076"); NameText.Text = count>1 ? $"{name} ×{count}" : name;
        ValueText.Text = $"{value:#,0}{Lang.L("cs077")}"; ValueText.FontSize = 11.5;
        StatsText.Visibility = Visibility.Collapsed;
        BestChip.Visibility = Visibility.Collapsed;
        // Matching ignores case, so "Epic" gives index 4 and #ff6c00 in the dark palette; an
        // unknown grade gives -1 and falls back to Dark[0].
        int g = Array.FindIndex(Grades,x=>x.Equals(grade,StringComparison.OrdinalIgnoreCase));
        var accent = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(
            g<0?Dark[0]:(Application.Current.Resources.MergedDictionaries[0].Source?.ToString().Contains("NebulaLight")==true?Light:Dark)[g])!;
        NameText.Foreground = accent; Frame.BorderBrush = accent;
        Frame.Effect = new DropShadowEffect { Color=((SolidColorBrush)accent).Color, BlurRadius=8, ShadowDepth=0, Opacity=.25 };
        Display(left,top,AlertToast.DurationSeconds);
    }
    private void Display(double left,double top,int seconds)
    {
        // Stopping the running storyboard first keeps a pending fade-out from closing a window
        // that is being shown again.
        _motion?.Stop(this);
        Left = left; Top = top; Show(); _visibleSeconds = 0; _lifetimeSeconds = seconds;
        _timer.Interval = TimeSpan.FromMilliseconds(250);
        if (Owner != null) OverlayLayoutManager.For(Owner).Register(this,10);
        // Restarting resets the tick phase, so the new lifetime counts from this call.
        _timer.Stop(); _timer.Start();
    }
    private void Animate(bool entering)
    {
        var d=TimeSpan.FromMilliseconds(260); var ease=new CubicEase{EasingMode=EasingMode.EaseOut};
        var opacity=new DoubleAnimation(entering?0:1,entering?1:0,d){EasingFunction=ease};
        var y=new DoubleAnimation(entering?-10:0,entering?0:-10,d){EasingFunction=ease};
        Storyboard.SetTarget(opacity,this); Storyboard.SetTargetProperty(opacity,new PropertyPath(OpacityProperty));
        // This path assumes Frame's RenderTransform is a TranslateTransform; on exit it moves up
        // 10 units while fading.
        Storyboard.SetTarget(y,Frame); Storyboard.SetTargetProperty(y,new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.Y)"));
        _motion=new Storyboard(); _motion.Children.Add(opacity); _motion.Children.Add(y);
        if(!entering) _motion.Completed += (_,_) => Close();
        // Beginning as controllable lets Display stop it later through this window.
        _motion.Begin(this,true);
    }
}

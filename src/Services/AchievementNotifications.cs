/*
 * Builds and shows the WPF achievement notifications: an embeddable feed card with per-row reward
 * overlays, a timed top-most summary popup, a pass-level popup and a queued reward-claim window.
 * BuildFeed and Summary render the same notice fields, the feed compactly and with hover overlays,
 * the summary larger and without them. Summary and PassLevel wrap their content through ShowPanel
 * and Card, while Claim renders through RenderClaim; both paths end in PlaceAndShow, which
 * positions the window and closes it on a timer. Claim, RenderClaim and the window's handlers
 * share the static Claims queue and the single _claimWindow. VerifyFeedHoverLayout checks a built
 * feed, and Preview and PreviewNotices build sample data from the catalog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

namespace AionDropTracker.Services;

internal static class AchievementNotifications
{
    /// <summary>
    /// Pending claims, each a title with its non-blank rewards; only the first entry is drawn and
    /// the rest are counted as "+N". Clicking or closing the claim window clears the list.
    /// </summary>
    static readonly List<(string Title,string[] R)> Claims=new();
    /// <summary>
    /// Parses a "#AARRGGBB" string on every call, so each call yields a new brush; an unparsable
    /// string makes the conversion throw.
    /// </summary>
    private static Brush B(string color)=>new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    /// <summary>
    /// The claim window currently on screen, or null; its Closed handler resets this so the next
    /// Claim builds a fresh window.
    /// </summary>
    static Window? _claimWindow;
    /// <summary>
    /// Installs the reward card as the target's ToolTip, replacing any earlier one, and reports
    /// open as true and close as false through hoverChanged. A null reward list is treated as empty
    /// here.
    /// </summary>
    internal static ToolTip AttachRewardHover(FrameworkElement target,string title,IEnumerable<string> rewards,Action<bool>? hoverChanged=null)
    {
        // Blank and duplicate entries are dropped before the card is built; RewardHoverCard
        // filters again because it can also be called directly.
        var rows=(rewards??Array.Empty<string>()).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct().ToArray();
        var content=RewardHoverCard(title,rows);
        var tip=new ToolTip{Content=content,Placement=System.Windows.Controls.Primitives.PlacementMode.Bottom,VerticalOffset=4,HorizontalOffset=0,PlacementTarget=target,StaysOpen=false,HasDropShadow=true};
        tip.Opened+=(_,_)=>hoverChanged?.Invoke(true);
        tip.Closed+=(_,_)=>hoverChanged?.Invoke(false);
        target.ToolTip=tip;
        return tip;
    }
    /// <summary>
    /// Stacks a localized header ("en" selects English, anything else Russian), the title, then up
    /// to 8 distinct non-blank rewards as bullets. Unlike AttachRewardHover, rewards must not be
    /// null here.
    /// </summary>
    internal static Border RewardHoverCard(string title,IEnumerable<string> rewards,Thickness? margin=null)
    {
        var stack=new StackPanel{MinWidth=190,MaxWidth=280};
        stack.Children.Add(new TextBlock{Text=Lang.Language=="en"?"Rewards":"Награды",FontSize=12,FontWeight=FontWeights.Bold,Foreground=B("#FFFFD76A"),Margin=new Thickness(0,0,0,3)});
        stack.Children.Add(new TextBlock{Text=title,FontSize=12,FontWeight=FontWeights.SemiBold,Foreground=B("#FFF4F5F8"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,4)});
        var rows=rewards.Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct().ToArray();
        // With no usable rewards a placeholder line appears; with 10 rewards only the first 8 are
        // listed and nothing marks the other 2.
        if(rows.Length==0)stack.Children.Add(new TextBlock{Text=Lang.Language=="en"?"No reward listed":"Награда не указана",FontSize=11,Foreground=B("#FFCBD2E2")});
        else foreach(var reward in rows.Take(8))stack.Children.Add(new TextBlock{Text="• "+reward,FontSize=11.5,Foreground=B("#FFE6C96F"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,1,0,1)});
        return new Border{Background=B("#FF171D2C"),BorderBrush=B("#FFB8872B"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7),Padding=new Thickness(9,7,10,7),Margin=margin??new Thickness(0),Child=stack};
    }
    /// <summary>
    /// Renders the first 5 notices as rows, while the header and the "more" line use the full
    /// count. Each row is a transparent Border tagged "achievement-hover-row" holding a one-cell
    /// Grid: the row card plus a collapsed reward overlay drawn on top and shown while the mouse is
    /// over the row.
    /// </summary>
    internal static Border BuildFeed(IReadOnlyList<AchievementNotice> notices,string? passLine=null,bool showHoverPreview=false,Action<bool>? hoverChanged=null)
    {
        var p=new StackPanel();
        if(notices.Count>0)p.Children.Add(new TextBlock{Text=Lang.L("achToastHeader",notices.Count),FontSize=15,FontWeight=FontWeights.Medium,Foreground=B("#FFE7D9B4"),Margin=new Thickness(0,0,0,4)});
        // Keeps showHoverPreview from opening more than one overlay: only the first row that has
        // rewards is pre-opened.
        var previewed=false;
        foreach(var a in notices.Take(5)){
            bool done=a.Completed;
            var row=new Grid{Margin=new Thickness(0,0,0,1)};
            row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(32)});
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(40)});
            row.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            row.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            row.Children.Add(AchievementVisuals.Badge(a.Icon,26));
            var text=new StackPanel{Margin=new Thickness(4,0,3,0)};
            var top=new DockPanel();
            // Stored time is UTC and is shown as local hours and minutes.
            var time=new TextBlock{Text=a.TimeUtc.ToLocalTime().ToString("HH:mm"),FontSize=13,Foreground=B("#FF9AA8C6"),Margin=new Thickness(0,0,6,0)};DockPanel.SetDock(time,Dock.Left);top.Children.Add(time);
            top.Children.Add(new TextBlock{Text=AchievementGoalText.WithStep(a.Title,a.Roman),FontSize=16,FontWeight=FontWeights.SemiBold,Foreground=done?B("#FFFFD76A"):B("#FFF4F5F8"),TextTrimming=TextTrimming.CharacterEllipsis,ToolTip=a.Title});
            text.Children.Add(top);
            text.Children.Add(new TextBlock{Text=a.Goal,FontSize=14,Foreground=B("#FFCBD2E2"),TextTrimming=TextTrimming.CharacterEllipsis,ToolTip=a.Goal});
            var pv=AchievementGoalText.Number(a.Count)+" / "+AchievementGoalText.Number(a.Target);
            // Remaining count is Target minus Count, floored at 0: Count 7 and Target 10 gives "3
            // left", Count 12 gives "0 left".
            var status=done?(Lang.Language=="en"?"Reward available":"Награда доступна"):(Lang.Language=="en"?$"{AchievementGoalText.Number(Math.Max(0,a.Target-(int)a.Count))} left":$"ещё {AchievementGoalText.Number(Math.Max(0,a.Target-(int)a.Count))}");
            text.Children.Add(new TextBlock{Text=$"{pv} — {status}",FontSize=14,FontWeight=FontWeights.SemiBold,Foreground=done?B("#FFFFD76A"):B("#FFCBD2E2"),TextTrimming=TextTrimming.CharacterEllipsis});
            Grid.SetColumn(text,1);row.Children.Add(text);
            var badge=new Border{Background=B(done?"#443D2A0A":"#443B4C7F"),BorderBrush=B(done?"#99D4AA55":"#886C83C6"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7),Padding=new Thickness(3,0,3,0),VerticalAlignment=VerticalAlignment.Top,Child=new TextBlock{Text=$"+{a.Delta}",FontSize=10.5,FontWeight=FontWeights.Bold,Foreground=done?B("#FFFFD76A"):B("#FFE7EDFF"),TextAlignment=TextAlignment.Center}};
            Grid.SetColumn(badge,2);row.Children.Add(badge);
            // Maximum is at least 1 so a zero target still yields a valid range, and Value is
            // clamped to the target so overshoot shows a full bar.
            var bar=new ProgressBar{Minimum=0,Maximum=Math.Max(1,a.Target),Value=Math.Min(a.Target,a.Count),Height=3,Margin=new Thickness(0,2,0,0),Foreground=done?B("#FFFFD76A"):B("#FF9FB7FF")};
            Grid.SetColumn(bar,1);Grid.SetRow(bar,1);Grid.SetColumnSpan(bar,2);row.Children.Add(bar);
            // Both children share the single cell, so the overlay covers exactly the area of the
            // row card; VerifyFeedHoverLayout depends on this two-Border layout and its order.
            var inner=new Grid();
            var column=new Border{Background=B(done ? "#221A1408" : "#221F2D4D"),BorderBrush=B(done?"#99D4AA55":"#44536D9C"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),Padding=new Thickness(2,0,1,0),Child=row};
            inner.Children.Add(column);
            // MaxHeight keeps the wrapped reward chips from growing taller than 64 units.
            var rewards=new WrapPanel{Margin=new Thickness(6,3,6,3),VerticalAlignment=VerticalAlignment.Center,MaxHeight=64};
            var rows=a.Rewards??Array.Empty<string>();
            // At most 4 reward chips are drawn; with 6 rewards the loop draws 4 and the line below
            // adds a "+2" chip.
            var shown=Math.Min(rows.Length,4);
            for(int r=0;r<shown;r++){
                var content=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
                // Icons pair with rewards by index; a missing key or an image lookup returning
                // null leaves that chip as text only.
                if(r<(a.RewardIconKeys?.Length??0)){var img=AchievementVisuals.Image(a.RewardIconKeys![r]);if(img!=null)content.Children.Add(new Image{Source=img,Width=22,Height=22,Margin=new Thickness(0,0,5,0)});}
                content.Children.Add(new TextBlock{Text=rows[r],FontSize=13,FontWeight=FontWeights.SemiBold,Foreground=B("#FFFFD76A"),TextTrimming=TextTrimming.CharacterEllipsis,MaxWidth=230,VerticalAlignment=VerticalAlignment.Center});
                rewards.Children.Add(new Border{Background=B("#FF252B37"),BorderBrush=B("#FF6F582B"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(6),Padding=new Thickness(4,1,5,1),Margin=new Thickness(0,0,4,3),Child=content});
            }
            if(rows.Length > shown)rewards.Children.Add(new Border{Background=B("#FF252B37"),BorderBrush=B("#FF6F582B"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(6),Padding=new Thickness(5,1,5,1),Child=new TextBlock{Text=$"+{rows.Length-shown}",FontSize=10.5,FontWeight=FontWeights.Bold,Foreground=B("#FFFFD76A")}});
            var hover=new Border{Background=B("#FF171D2C"),BorderBrush=B(done?"#99D4AA55":"#44536D9C"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),Padding=new Thickness(2,0,1,0),Child=rewards,Visibility=Visibility.Collapsed};
            // ZIndex 1 draws the overlay above the row card rather than beside it.
            Panel.SetZIndex(hover,1);
            inner.Children.Add(hover);
            // The Tag is the marker VerifyFeedHoverLayout searches for, and the Help cursor
            // signals that hovering reveals more.
            var dot=new Border{Background=Brushes.Transparent,BorderBrush=Brushes.Transparent,BorderThickness=new Thickness(0),Padding=new Thickness(0),Child=inner,Cursor=System.Windows.Input.Cursors.Help,Tag="achievement-hover-row"};
            dot.MouseEnter+=(_,_)=>{hover.Visibility=Visibility.Visible;hoverChanged?.Invoke(true);};
            dot.MouseLeave+=(_,_)=>{hover.Visibility=Visibility.Collapsed;hoverChanged?.Invoke(false);};
            p.Children.Add(dot);
            // Only rows with at least one reward are pre-opened, so an empty overlay is never
            // shown by the preview flag.
            if(showHoverPreview&&!previewed&&rows.Length>0){hover.Visibility=Visibility.Visible;previewed=true;}
        }
        if(notices.Count>5)p.Children.Add(new TextBlock{Text=Lang.L("achToastMore",notices.Count-5),FontSize=13,Foreground=B("#FFE1B95D"),HorizontalAlignment=HorizontalAlignment.Right});
        if(!string.IsNullOrWhiteSpace(passLine))p.Children.Add(PassSummaryLine(passLine));
        // Same gradient as Card but without the drop shadow, because this border is embedded in
        // another view instead of shown in its own window.
        return new Border{Background=new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#F2111728"),(Color)ColorConverter.ConvertFromString("#F21A1B2B"),0),BorderBrush=B("#66536D9C"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(10),Padding=new Thickness(5,3,5,3),Child=p};
    }
    /// <summary>
    /// Forces a layout pass, finds the tagged feed rows and throws InvalidOperationException if
    /// there are none or one lacks the expected Grid with a row card and an overlay. For each row
    /// it shows the overlay, checks that it matches the row's size within 1 unit without resizing
    /// it, then restores the overlay's earlier visibility and checks the height again.
    /// </summary>
    internal static void VerifyFeedHoverLayout(FrameworkElement feed)
    {
        feed.UpdateLayout();
        var rows=Descendants(feed).OfType<Border>().Where(x=>Equals(x.Tag,"achievement-hover-row")).ToArray();
        if(rows.Length==0)throw new InvalidOperationException("Achievement hover layout has no feed rows");
        foreach(var row in rows){
            // Requires exactly the two children BuildFeed adds, the row card first and the overlay
            // second.
            if(row.Child is not Grid grid||grid.Children.Count!=2||grid.Children[0] is not Border self||grid.Children[1] is not Border overlay)
                throw new InvalidOperationException("Achievement hover layout does not share the row grid");
            // The baseline size is taken with the overlay in its current state, which may already
            // be visible when the feed was built with a hover preview.
            var selfWidth=row.ActualWidth;var selfHeight=row.ActualHeight;
            var overlayState=overlay.Visibility;
            overlay.Visibility=Visibility.Visible;feed.UpdateLayout();
            const double tolerance=1;
            // Overlay width and height must match the row, and the row card must fill the row's
            // height.
            if(Math.Abs(selfWidth-overlay.ActualWidth)>tolerance||Math.Abs(selfHeight-overlay.ActualHeight)>tolerance||Math.Abs(self.ActualHeight-selfHeight)>tolerance)throw new InvalidOperationException("Achievement hover bounds differ from the feed row");
            if(Math.Abs(row.ActualHeight-selfHeight)>tolerance)throw new InvalidOperationException("Achievement hover resized a feed row");
            // Restores the visibility found before the check and lays out again, so a row that was
            // pre-opened stays open.
            overlay.Visibility=overlayState;feed.UpdateLayout();
            if(Math.Abs(row.ActualHeight-selfHeight)>tolerance)throw new InvalidOperationException("Achievement hover changed the feed row height");
        }
        // Walks the visual tree depth-first, yielding the root before its children.
        static IEnumerable<DependencyObject> Descendants(DependencyObject root){
            yield return root;
            for(int i=0;i<System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);i++)
                foreach(var child in Descendants(System.Windows.Media.VisualTreeHelper.GetChild(root,i)))yield return child;
        }
    }
    /// <summary>
    /// Does nothing when there are no notices and no pass line. Otherwise builds larger rows than
    /// BuildFeed, without hover overlays, and shows them for 6 seconds with a gold edge if any
    /// notice is completed and a blue edge otherwise.
    /// </summary>
    internal static void Summary(IReadOnlyList<AchievementNotice> notices,string? passLine=null)
    {
        if(notices.Count==0&&string.IsNullOrWhiteSpace(passLine))return;
        var p=new StackPanel();
        if(notices.Count>0)p.Children.Add(new TextBlock{Text=Lang.L("achToastHeader",notices.Count),FontSize=15,FontWeight=FontWeights.Bold,Foreground=B("#FFF0C46A"),Margin=new Thickness(0,0,0,8)});
        foreach(var a in notices.Take(5)){
            bool done=a.Completed;
            var row=new Grid{Margin=new Thickness(0,0,0,6)};
            row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(40)});
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(44)});
            row.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            row.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            row.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            row.Children.Add(AchievementVisuals.Badge(a.Icon,32));
            var text=new StackPanel{Margin=new Thickness(7,0,5,0)};
            var top=new DockPanel();
            var time=new TextBlock{Text=a.TimeUtc.ToLocalTime().ToString("HH:mm"),FontSize=13,Foreground=B("#FF9AA8C6"),Margin=new Thickness(0,0,7,0)};DockPanel.SetDock(time,Dock.Left);top.Children.Add(time);
            top.Children.Add(new TextBlock{Text=AchievementGoalText.WithStep(a.Title,a.Roman),FontSize=13.5,FontWeight=FontWeights.SemiBold,Foreground=done?B("#FFFFD76A"):B("#FFF4F5F8"),TextTrimming=TextTrimming.CharacterEllipsis,ToolTip=a.Title});
            text.Children.Add(top);
            text.Children.Add(new TextBlock{Text=a.Goal,FontSize=13,Foreground=B("#FFCBD2E2"),TextTrimming=TextTrimming.CharacterEllipsis,ToolTip=a.Goal});
            var pv=AchievementGoalText.Number(a.Count)+" / "+AchievementGoalText.Number(a.Target);
            // Completed rows say the reward is available in game; others show the remaining count
            // computed as in BuildFeed.
            var status=done?(Lang.Language=="en"?"Reward available in game":"Награда доступна в игре"):Lang.Language=="en"?$"{AchievementGoalText.Number(Math.Max(0,a.Target-(int)a.Count))} left":$"ещё {AchievementGoalText.Number(Math.Max(0,a.Target-(int)a.Count))}";
            text.Children.Add(new TextBlock{Text=$"{pv} — {status}",FontSize=13,Foreground=done?B("#FFFFD76A"):B("#FFCBD2E2"),TextTrimming=TextTrimming.CharacterEllipsis});
            Grid.SetColumn(text,1);row.Children.Add(text);
            var badge=new Border{Background=B(done?"#443D2A0A":"#443B4C7F"),BorderBrush=B(done?"#99D4AA55":"#886C83C6"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(7),Padding=new Thickness(5,2,5,2),VerticalAlignment=VerticalAlignment.Top,Child=new TextBlock{Text=$"+{a.Delta}",FontSize=13,FontWeight=FontWeights.Bold,Foreground=done?B("#FFFFD76A"):B("#FFE7EDFF"),TextAlignment=TextAlignment.Center}};
            Grid.SetColumn(badge,2);row.Children.Add(badge);
            var prog=new ProgressBar{Minimum=0,Maximum=Math.Max(1,a.Target),Value=Math.Min(a.Target,a.Count),Height=4,Margin=new Thickness(0,4,0,0),Foreground=done?B("#FFFFD76A"):B("#FF9FB7FF")};
            Grid.SetColumn(prog,1);Grid.SetRow(prog,1);Grid.SetColumnSpan(prog,2);row.Children.Add(prog);
            p.Children.Add(new Border{Background=B(done ? "#221A1408" : "#221F2D4D"),BorderBrush=B(done?"#99D4AA55":"#44536D9C"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(9),Padding=new Thickness(7,6,6,5),Child=row});
        }
        if(notices.Count>5)p.Children.Add(new TextBlock{Text=Lang.L("achToastMore",notices.Count-5),FontSize=13,Foreground=B("#FFE1B95D"),HorizontalAlignment=HorizontalAlignment.Right});
        if(!string.IsNullOrWhiteSpace(passLine))p.Children.Add(PassSummaryLine(passLine));
        ShowPanel(p,6,notices.Any(x=>x.Completed)?"#FFB8872B":"#FF526D9C");
    }
    /// <summary>
    /// Shows a single pass line for 6 seconds; sticky is false, so no click handler is added and
    /// only the timer closes it.
    /// </summary>
    internal static void PassLevel(string message)
    {
        var p=new StackPanel();p.Children.Add(PassSummaryLine(message));
        ShowPanel(p,6,"#FFB8872B",false);
    }
    /// <summary>
    /// Builds a borderless, transparent window around a sample feed and a localized pass line; the
    /// window is returned without being shown.
    /// </summary>
    internal static Window Preview()
    {
        var feed=BuildFeed(PreviewNotices(),Lang.Language=="en"?"Daeva Pass · +30 EXP":"Пропуск даэва · +30 опыта");
        return new Window{Title="Achievement toast preview",Width=500,SizeToContent=SizeToContent.Height,WindowStyle=WindowStyle.None,AllowsTransparency=true,Background=Brushes.Transparent,Content=feed,ShowInTaskbar=false};
    }
    /// <summary>
    /// Builds four sample notices from fixed catalog ids and throws InvalidDataException if an id
    /// is not found or has no steps. The last notice is completed with full progress and a delta of
    /// 1; the others get a delta of i+1 and a time i minutes in the past.
    /// </summary>
    internal static IReadOnlyList<AchievementNotice> PreviewNotices()
    {
        var catalog=new AchievementCatalog();
        uint[] ids={444100700,444100800,411100200,431100200};
        return ids.Select((id,i)=>{
            var def=catalog.Find(id)??throw new System.IO.InvalidDataException($"Preview achievement {id} missing from catalog");
            var previewStep=def.Steps.FirstOrDefault()??throw new System.IO.InvalidDataException($"Preview achievement {id} has no step");
            bool completed=i==ids.Length-1;
            // Unfinished samples fall 24-i short of the step count, floored at 0: for a count of
            // 100, index 0 gets 76 and index 2 gets 78.
            uint progress=(uint)(completed?previewStep.Count:Math.Max(0,previewStep.Count-(24-i)));
            return new AchievementNotice(
                AchievementCatalog.Local(previewStep.Title),
                Roman(previewStep.Step),
                AchievementGoalText.WithoutCount(AchievementCatalog.Local(previewStep.Desc),
                    previewStep.Count),progress,
                previewStep.Count,completed?1:i+1,DateTime.UtcNow.AddMinutes(-i),
                AchievementVisuals.ObjTypeIcon(def),completed,id,
                previewStep.Rewards.Select(r=>(Lang.Language=="en"?r.En:r.Ru)+(r.Count>1?" ×"+AchievementGoalText.Number(r.Count):""))
                    .Where(x=>!string.IsNullOrWhiteSpace(x)).Take(3).ToArray(),
                previewStep.Rewards.Select(r=>AchievementVisuals.RewardIcon(r.Id)??"").Take(3).ToArray());
        }).ToArray();
    }
    /// <summary>
    /// Numbers 1 to 10 become Roman numerals and any other value stays decimal: 4 gives "IV", 11
    /// gives "11".
    /// </summary>
    static string Roman(int value)=>value switch{1=>"I",2=>"II",3=>"III",4=>"IV",5=>"V",6=>"VI",7=>"VII",8=>"VIII",9=>"IX",10=>"X",_=>value.ToString()};
    /// <summary>
    /// Appends the claim and, if the claim window is already visible, redraws it so the "+N" count
    /// grows. Otherwise creates a new window, wires click-to-dismiss and close cleanup, renders it
    /// and shows it for 6 seconds. Rewards must not be null.
    /// </summary>
    internal static void Claim(string title,IEnumerable<string> rewards)
    {
        Claims.Add((title,rewards.Where(x=>!string.IsNullOrWhiteSpace(x)).ToArray()));
        // Redrawing does not restart the timer, so a window that is already open still closes 6
        // seconds after it was first shown.
        if(_claimWindow?.IsVisible==true){RenderClaim();return;}
        _claimWindow=new Window{WindowStyle=WindowStyle.None,AllowsTransparency=true,Background=Brushes.Transparent,Topmost=true,ShowActivated=false,ShowInTaskbar=false,ResizeMode=ResizeMode.NoResize,SizeToContent=SizeToContent.Height,Width=400};
        // A click dismisses every queued claim at once, not just the one on display.
        _claimWindow.MouseLeftButtonUp+=(_,_)=>{Claims.Clear();_claimWindow?.Close();};
        _claimWindow.Closed+=(_,_)=>{Claims.Clear();_claimWindow=null;};
        RenderClaim();
        PlaceAndShow(_claimWindow,6);
    }
    /// <summary>
    /// Rebuilds the whole claim card from Claims on each call: the header, the first claim's title
    /// and up to 4 reward chips, and "+2" when three claims are queued.
    /// </summary>
    static void RenderClaim()
    {
        if(_claimWindow==null)return;
        var p=new StackPanel();p.Children.Add(new TextBlock{Text=Lang.L("achToastReady"),FontSize=14,FontWeight=FontWeights.Bold,Foreground=B("#FFFFD76A"),Margin=new Thickness(0,0,0,5)});
        var first=Claims.FirstOrDefault();if(first.Title!=null)p.Children.Add(new TextBlock{Text=first.Title,FontSize=15,FontWeight=FontWeights.SemiBold,Foreground=B("#FFFFF7DE"),TextWrapping=TextWrapping.Wrap});
        var grid=new WrapPanel{Margin=new Thickness(0,6,0,0)};
        foreach(var r in first.R.Take(4))grid.Children.Add(new Border{Background=B("#443E2A0B"),BorderBrush=B("#99D4AA55"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),Padding=new Thickness(7,3,7,3),Margin=new Thickness(0,0,5,4),Child=new TextBlock{Text=r,FontSize=13,Foreground=B("#FFFFD76A")}});
        p.Children.Add(grid);
        if(Claims.Count>1)p.Children.Add(new TextBlock{Text=$"+{Claims.Count-1}",FontSize=13,FontWeight=FontWeights.Bold,Foreground=B("#FFFFD76A"),HorizontalAlignment=HorizontalAlignment.Right});
        _claimWindow.Content=Card(p,"#FFB8872B");
    }
    /// <summary>
    /// Puts the body in a 500-wide top-most window that does not take focus or appear in the
    /// taskbar; sticky adds click-to-close on top of the timer.
    /// </summary>
    static void ShowPanel(UIElement body,int seconds,string edge,bool sticky=false)
    {
        var w=new Window{WindowStyle=WindowStyle.None,AllowsTransparency=true,Background=Brushes.Transparent,Topmost=true,ShowActivated=false,ShowInTaskbar=false,ResizeMode=ResizeMode.NoResize,SizeToContent=SizeToContent.Height,Width=500,Content=Card(body,edge)};
        PlaceAndShow(w,seconds);
        if(sticky)w.MouseLeftButtonUp+=(_,_)=>w.Close();
    }
    /// <summary>
    /// The border and the glow shadow both use the edge color, so one string sets the card's
    /// accent.
    /// </summary>
    static Border Card(UIElement body,string edge)=>new(){Background=new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#F2111728"),(Color)ColorConverter.ConvertFromString("#F21A1B2B"),0),BorderBrush=B(edge),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),Padding=new Thickness(14,10,14,10),Child=body,Effect=new System.Windows.Media.Effects.DropShadowEffect{Color=(Color)ColorConverter.ConvertFromString(edge),BlurRadius=15,ShadowDepth=0,Opacity=.32}};
    /// <summary>Компактная плашка для строки опыта пропуска внизу карточек.</summary>
    static Border PassSummaryLine(string message)=>new(){
        Background=B("#F2141826"),BorderBrush=B("#66536D9C"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(5),
        Padding=new Thickness(4,2,5,2),Margin=new Thickness(0,3,0,0),
        Child=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center,Children={
            AchievementVisuals.Badge("icon_battlepass",18),
            new TextBlock{Text=message,FontSize=13,Foreground=B("#FFE1B95D"),VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(4,0,0,0),TextTrimming=TextTrimming.CharacterEllipsis}}}};
    /// <summary>
    /// Reads the anchor window from AlertToast.Anchor and the work area that belongs to it.
    /// Positioning waits for Loaded because ActualWidth and ActualHeight are only known after
    /// layout.
    /// </summary>
    static void PlaceAndShow(Window w,int seconds)
    {
        var anchor=Services.AlertToast.Anchor?.Invoke();var area=WindowDrag.WorkAreaOf(anchor);
        w.Loaded+=(_,_)=>{
            if(anchor!=null&&anchor.IsVisible){
                // Centers under the anchor: an anchor at Left 100 with width 600 puts a 500-wide
                // window at Left 150. A window wider than its anchor aligns to the anchor's left
                // edge.
                w.Left=anchor.Left+Math.Max(0,(anchor.ActualWidth-w.ActualWidth)/2);
                // Places the window 6 units below the anchor, but moves it up when needed so its
                // bottom stays 8 units above the work area's bottom.
                w.Top=Math.Min(anchor.Top+anchor.ActualHeight+6,area.Bottom-w.ActualHeight-8);
            }else{
                // With no visible anchor, the window goes to the bottom-right corner of the work
                // area, 24 units in from each edge.
                w.Left=area.Right-w.ActualWidth-24;w.Top=area.Bottom-w.ActualHeight-24;}};
        // A zero or negative duration leaves the window open until something else closes it.
        w.Show();if(seconds<=0)return;
        var t=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromSeconds(seconds)};
        // The timer fires once, and closing the window early also stops it.
        t.Tick+=(_,_)=>{t.Stop();w.Close();};w.Closed+=(_,_)=>t.Stop();t.Start();
    }
}

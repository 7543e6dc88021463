/*
 * Draws a 1200×630 summary image of one farming session and can save it as a PNG and copy it to
 * the clipboard. Render draws a header with the character, class icon and server, then four stat
 * tiles, the top non-soul drops, up to five pet souls counted from the drops, and a footer. Before
 * drawing, it awaits icons.Data for each top drop, and the drop loop then reads those icons
 * through icons.Of. TopDrops supplies the drop list both to Render and to SelfTest.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AionDropTracker.Services;

static class FarmReportCard
{
    internal static async Task<BitmapSource> Render(FarmSession session,string character,string server,PetKnowledge pets,Icons icons,string? className=null,CancellationToken cancellationToken=default)
    {
        // Computed once so the icons that are preloaded are the same rows that are drawn.
        var top=TopDrops(session);
        ImageSource? classIcon=await icons.ClassOfAsync(className);
        // Cancellation is checked only here, after the awaits; once drawing starts it is not
        // checked again.
        await Task.WhenAll(top.Select(x=>icons.Data(x.ItemId)));cancellationToken.ThrowIfCancellationRequested();
        var v=new DrawingVisual();
        using(var dc=v.RenderOpen())
        {
            dc.DrawRectangle(new LinearGradientBrush(Color.FromRgb(8,15,31),Color.FromRgb(32,20,58),25),null,new Rect(0,0,1200,630));
            dc.DrawRoundedRectangle(new LinearGradientBrush(Color.FromRgb(14,24,47),Color.FromRgb(28,25,52),25),new Pen(new SolidColorBrush(Color.FromArgb(85,194,170,255)),1),new Rect(40,38,1120,554),22,22);
            Text(dc,"DBAion2",30,Color.FromRgb(202,174,255),78,60,true);
            Text(dc,"droptracker.example",17,Color.FromRgb(149,157,185),1000,72,false);
            if(classIcon is not null)dc.DrawImage(classIcon,new Rect(78,111,36,36));
            // With a class icon the name moves from x 78 to 124, which is the icon's 36 px width
            // plus a gap.
            Text(dc,character,40,Colors.White,classIcon is null?78:124,112,true);
            Text(dc,server,19,Color.FromRgb(179,169,210),80,164,false);
            // The h specifier prints only the hours part of the TimeSpan, so 90000 seconds (1 day
            // 1 hour) shows as "1:00".
            Tile(dc,Lang.L("reportTime"),TimeSpan.FromSeconds(session.Seconds).ToString(@"h\:mm"),82,222);
            Tile(dc,Lang.L("reportKills"),session.KillCount.ToString("N0",Lang.Culture),355,222);
            Tile(dc,Lang.L("reportKinahHour"),session.PerHour(session.Kinah).ToString("N0",Lang.Culture),628,222);
            Tile(dc,Lang.L("reportXpHour"),session.PerHour(session.Experience).ToString("N0",Lang.Culture),901,222);
            Text(dc,Lang.L("reportDrops"),19,Color.FromRgb(205,190,238),82,342,true);
            for(int i=0;i<top.Length;i++)
            {
                // Rows start at 380 and are 36 px apart, so the fifth and last row sits at 524,
                // above the footer at 560.
                var x=top[i];var y=380+i*36;
                var img=icons.Of(x.ItemId);
                if(img is not null)dc.DrawImage(img,new Rect(84,y,26,26));
                // The value suffix appears only when Total is positive.
                string value=x.Total>0?$"  ·  {x.Total:N0} {Lang.L("reportDropValueUnit")}":"";
                Text(dc,$"{x.Name} ×{x.Count:N0}{value}",15,Color.FromRgb(231,232,244),img is not null?122:84,y+2,false);
            }
            Text(dc,Lang.L("reportSouls"),19,Color.FromRgb(205,190,238),660,342,true);double y2=382;
            // For each catalog pet, this sums the counts of drops whose ItemId equals that pet's
            // Soul, drops pets with zero, and keeps the five largest. Ties keep catalog order
            // because OrderByDescending is stable.
            foreach(var (p,c) in pets.Catalog.Pets.Select(p=>(p,c:session.Drops.Where(d=>d.ItemId==p.Soul).Sum(d=>d.Count))).Where(x=>x.c>0).OrderByDescending(x=>x.c).Take(5))
            {
                var name=Lang.Language=="en"?p.En:p.Ru;
                // Any failure to load the icon is swallowed, so the row is drawn without a
                // picture.
                try{var b=new BitmapImage(new Uri("pack://application:,,,/assets/pets/"+p.Icon+".png"));dc.DrawImage(b,new Rect(660,y2-3,30,30));}catch{}
                Text(dc,$"{name}  +{c}",15,Color.FromRgb(231,232,244),698,y2,false);y2+=36;
            }
            // If y2 is unchanged, no soul row was drawn, so a dash is shown instead.
            if(y2==382)Text(dc,"—",15,Color.FromRgb(149,157,185),664,y2,false);
            var aetherIcon=EventIcons.Get("Icon_Item_Odenergy_A_001","ev");
            if(aetherIcon is not null)dc.DrawImage(aetherIcon,new Rect(632,558,22,22));
            Text(dc,Lang.L("reportAetherSpent",session.AetherUsed),15,Color.FromRgb(169,212,235),660,560,false);
            Text(dc,Lang.L("reportSessionAt",session.StartedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm",Lang.Culture)),13,Color.FromRgb(149,157,185),82,560,false);
        }
        // At 96 DPI one drawing unit equals one pixel. Freeze makes the bitmap immutable and
        // usable from other threads.
        var bmp=new RenderTargetBitmap(1200,630,96,96,PixelFormats.Pbgra32);bmp.Render(v);bmp.Freeze();return bmp;
    }
    internal static string SaveAndCopy(BitmapSource bitmap)
    {
        string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),"DBAion2");Directory.CreateDirectory(dir);
        // The file name is precise to the second, and File.Create truncates an existing file, so
        // two saves within the same second leave one file.
        string path=Path.Combine(dir,$"farm-{DateTime.Now:yyyyMMdd-HHmmss}.png");var e=new PngBitmapEncoder();e.Frames.Add(BitmapFrame.Create(bitmap));
        // Returns the folder, not the file path.
        using(var f=File.Create(path))e.Save(f);Clipboard.SetImage(bitmap);return dir;
    }
    private static void Tile(DrawingContext dc,string label,string value,double x,double y)
    {
        // Each tile is 250 px wide, and the callers space the tiles 273 px apart.
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(42,186,169,237)),new Pen(new SolidColorBrush(Color.FromArgb(45,202,185,247)),1),new Rect(x,y,250,93),13,13);
        Text(dc,label,14,Color.FromRgb(164,169,194),x+16,y+14,false);Text(dc,value,26,Color.FromRgb(242,232,255),x+16,y+43,true);
    }
    private static void Text(DrawingContext dc,string text,double size,Color color,double x,double y,bool bold)
    {
        // A pixelsPerDip of 1 matches the 96 DPI render target.
        var f=new FormattedText(text,Lang.Culture,FlowDirection.LeftToRight,new Typeface(new FontFamily("Segoe UI"),FontStyles.Normal,
            bold?FontWeights.SemiBold:FontWeights.Normal,FontStretches.Normal),size,new SolidColorBrush(color),1);
        dc.DrawText(f,new Point(x,y));
    }
    internal static void SelfTest()
    {
        var s=new FarmSession{Name="Sample",Seconds=3600,Kinah=100,Experience=200,AetherUsed=12,Drops=[
            new(){ItemId=3,Name="B",Count=1},new(){ItemId=4,Name="A",Count=2}]};
        // B has count 1 and A has count 2, so A must come first. The test also expects PerHour
        // over 3600 seconds to return the value unchanged.
        if(s.PerHour(s.Kinah)!=100||s.PerHour(s.Experience)!=200||s.AetherUsed!=12||TopDrops(s).Length!=2||TopDrops(s)[0].Name!="A")
            throw new InvalidOperationException("Farm report source metrics failed");
    }
    /// <summary>
    /// Excludes soul items, sorts by count in descending order, breaks ties by name ignoring case,
    /// and keeps at most five.
    /// </summary>
    internal static DropRow[] TopDrops(FarmSession session)
        => session.Drops.Where(x=>!FarmSession.IsSoul(x.ItemId)).OrderByDescending(x=>x.Count).ThenBy(x=>x.Name,StringComparer.OrdinalIgnoreCase).Take(5).ToArray();
}

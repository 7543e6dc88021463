/*
 * Starts, reattaches and stops the DPS meter service and wires it into the DPS view, the overlay
 * and the icon source through one shared snapshot coordinator. StartDps reattaches a running
 * service, or else launches a fake meter in smoke mode, an in-process local meter when
 * App.OwnMeter is set, or an external program found from the configured path. Launch attempts
 * outside smoke mode are spaced at least five seconds apart. StopDps detaches every consumer,
 * disposes the service and keeps its shutdown task so that window closing can wait on it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using AionDropTracker.Services;
using Microsoft.Win32;

namespace AionDropTracker;

public partial class MainWindow
{
    /// <summary>
    /// Turns on the group-only overlay setting in the live config, reconfigures the view with it,
    /// and returns the skills preview or the main preview.
    /// </summary>
    internal Task PrepareDpsScreenshot(bool skills=false)
    {
        _config.Overlay.GroupOnly=true;
        DpsView.Configure(_config);
        return skills ? DpsView.PreviewSkills() : DpsView.Preview();
    }
    /// <summary>
    /// Builds a fixed two-participant duel with a 200-kill goal: a running duel shows scores of 128
    /// and 93, while a finished one raises the first score to 200 and passes 0 instead of null.
    /// </summary>
    internal static DuelRoom SampleDuel(bool finished)
    {
        var code="ABCD23"; var me=Lang.L("cs181");
        var goal=new DuelGoal("kills",200,0,Lang.L("cs092"));
        var state=finished?"finished":"running";
        return new(code,me,goal,state,1,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),finished?0:null,
            [new(Lang.L("cs182"),true,(long)(finished?200:128),false,0),new(Lang.L("cs183"),true,93,false,1)],0);
    }
    private void StartDps()
    {
        if(_updateInstalling) return;
        // A service whose process has exited is torn down here, so the code below launches a new
        // one instead of reattaching the dead one.
        if(_dps?.Exited==true) StopDps();
        if(_dps!=null)
        {
            // Keeps any existing coordinator, or makes one for the current service, and hands the
            // same instance to both the view and the overlay.
            _dpsSnapshots??=new DpsSnapshotCoordinator(_dps,_names.NpcName);
            DpsView.SnapshotCoordinator=_dpsSnapshots;
            if(_overlay!=null)
                _overlay.SnapshotCoordinator=_dpsSnapshots;
            _overlay?.Use(_dps);
            if(PageDps.IsVisible) DpsView.Resume();
            return;
        }
        // The next attempt time is set before the try block, so a failed launch also waits five
        // seconds before the next try.
        if(!App.Smoke&&DateTime.UtcNow<_nextDpsAttempt) return;
        _nextDpsAttempt=DateTime.UtcNow.AddSeconds(5);
        try
        {
            var exe=DpsService.FindExe(_config.DpsExe);
            // A missing executable only matters when the external meter is the one to run.
            if(!App.Smoke&&!App.OwnMeter&&exe==null)
            {
                DpsView.Problem(Lang.L("cs030"),Lang.L("cs031"));
                return;
            }
            _dps=App.Smoke?DpsService.StartFake()
                :App.OwnMeter
                    ?DpsService.StartLocal(WithDeathRecap(new Services.Meter.LocalDps(_capture.Decoder,_names,System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AlroDor","meter-history.jsonl"))))
                    :DpsService.Start(exe);
            _dpsSnapshots=new DpsSnapshotCoordinator(_dps,_names.NpcName);
            DpsView.SnapshotCoordinator=_dpsSnapshots;
            DpsView.Configure(_config);
            _icons.Service=_dps;
            DpsView.Use(_dps);
            if(_overlay!=null)
                _overlay.SnapshotCoordinator=_dpsSnapshots;
            _overlay?.Use(_dps);
        }
        catch(Exception ex)
        {
            // Clears any partly wired state, for example a service that started before a later
            // step threw.
            DpsView.Problem(Lang.L("cs184"),ex.Message);
            StopDps();
        }
    }
    /// <summary>
    /// The own player's death shows the death recap over the open overlay. PlayerDown is raised on
    /// the capture thread, so the recap is opened on the UI thread.
    /// </summary>
    private Services.Meter.LocalDps WithDeathRecap(Services.Meter.LocalDps meter)
    {
        meter.PlayerDown+=(player,self)=>
        {
            if(self) Dispatcher.BeginInvoke(()=>
            {
                // Both fields are checked again on the UI thread because the overlay or the meter
                // may have been closed between the event and this dispatch.
                if(_overlay!=null&&_dps!=null) _=DeathRecapWindow.Show(_overlay,_dps,player,_config.Overlay.FightInfoSeconds);
            });
        };
        return meter;
    }
    private void StopDps()
    {
        _pvpWindow?.Close();
        DpsView.Pause();
        _overlay?.Use(null);
        _dpsSnapshots?.Invalidate();
        _dpsSnapshots=null;
        DpsView.SnapshotCoordinator=null;
        var old=_dps;
        if(old!=null)
        {
            old.Dispose();
            // Keeps the disposed service's completion task so that OnClosed can wait for it.
            _dpsShutdown=old.ShutdownCompletion;
        }
        _icons.Service=null;
        _dps=null;
    }
    private void DpsChoose_Click(object sender,RoutedEventArgs e)
    {
        var open=new OpenFileDialog{Filter="Programs (*.exe)|*.exe",Title=Lang.L("cs185")};
        if(open.ShowDialog()!=true) return;
        // The old meter is stopped before the path changes, so StartDps works with the newly
        // chosen program.
        StopDps(); _config.DpsExe=open.FileName; _config.Save(); DpsExePath.Text=open.FileName;
        DpsPickMissing.Visibility=Visibility.Collapsed; StartDps();
    }
}

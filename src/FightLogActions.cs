/*
 * Uploads a fight log and removes uploaded ones, reporting the outcome to the user through toasts.
 * Share fetches the fight's state only when the caller has none, can ask for consent first, then
 * uploads and copies the link. Neither method throws: any exception becomes an error toast.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using AionDropTracker.Services;

namespace AionDropTracker;

internal static class FightLogActions
{
    internal const bool Enabled = false;

    internal static async Task Share(Window owner, DpsService service, DpsFight fight, DpsState? state, int server, bool showNames, bool confirm)
    {
        try
        {
            // The fight is loaded from the service only when no state was passed in.
            state ??= await service.Fight(fight.FightId);
            // A null target is shown as an empty boss name, and declining returns before anything
            // is uploaded.
            if (confirm && !FightLogConfirmWindow.Confirm(owner, fight.Target ?? "", state.Players.Length, showNames))
                return;
            var upload = await FightLogs.Upload(service, fight, state, server, showNames);
            Clipboard.SetText(upload.Url);
            AlertToast.ShowLink(Lang.L("flCopied"), upload.Url);
        }
        catch (Exception ex) { AlertToast.Show(Lang.L("flError", ex.Message)); }
    }

    internal static async Task Delete(Window owner, FightLogDeleteEntry entry)
    {
        try
        {
            await FightLogs.Delete(entry);
            AlertToast.Show(Lang.L("flDeleted"));
        }
        catch (Exception ex) { AlertToast.Show(Lang.L("flError", ex.Message)); }
    }
}

/*
 * Keeps a black market list window and an in-game card overlay in step with the live stock.
 * UpdateBlackMarket finds the game window, asks the tracker whether the market is open, builds
 * rows and redraws a view only when it first shows or a render signature changes. Closing the list
 * records that opening and reruns the update.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class MainWindow
{
    private void UpdateBlackMarket()
    {
        var now = DateTimeOffset.UtcNow;
        var s = _config.Overlay;
        // No game lookup happens when both views are off or no stock is live.
        var game = !s.BlackMarketList && !s.BlackMarketCards || _blackMarket.Live(now) is null
            ? null
            : BlackMarketCardsWindow.Game(_blackMarketList == null ? nint.Zero : new WindowInteropHelper(_blackMarketList).Handle);
        // The close key only counts if the views were shown on the previous call.
        var opened = _blackMarket.Open(now, game?.Hand, _blackMarketShown && game?.CloseKey == true, _config.GameControlMode == 2);
        var stock = opened && game?.Hand is not null ? _blackMarket.Live(now) : null;
        _blackMarketShown = stock is not null;
        var list = stock is null ? [] : BlackMarket.Rows(stock, _names, _pets, _blackMarket.OwnedSkins);
        // Minutes are truncated, so the refresh countdown changes the signature at most once a
        // minute.
        var draw = stock is not null
            ? $"{stock.Tab}|{stock.OpenedAt.Ticks}|{string.Join(",", list.Select(r => $"{r.Goods.SoldOut}{r.Souls}{r.Skin}"))}|{s.BlackMarketHideMaxed}{s.BlackMarketHideOwned}{s.BlackMarketGameUi}|{game?.Frame}|{(int)(stock.RefreshAt - now).TotalMinutes}"
            : "";
        // A closed list stays hidden until a new opening brings a different OpenedAt.
        if (stock is not null && s.BlackMarketList && _blackMarketListClosedFor != stock.OpenedAt)
        {
            _blackMarketList ??= new(s, _icons, () => _config.Save(),
                () => { _blackMarketListClosedFor = _blackMarket.Current(DateTimeOffset.UtcNow)?.OpenedAt; UpdateBlackMarket(); });
            if (draw != _blackMarketDrawn || !_blackMarketList.IsVisible)
                _blackMarketList.Draw(stock, list, now);
            if (!_blackMarketList.IsVisible)
                _blackMarketList.Show();
        }
        else if (_blackMarketList is { IsVisible: true })
        {
            _blackMarketList.Hide();
            _config.Save();
        }

        if (stock is not null && s.BlackMarketCards)
        {
            _blackMarketCards ??= new();
            var open = !_blackMarketCards.IsVisible;
            if (open)
                _blackMarketCards.Show();
            if (open || draw != _blackMarketDrawn)
                _blackMarketCards.Draw(game!.Value.Frame, list, s.BlackMarketGameUi);
        }
        else
            _blackMarketCards?.Hide();
        _blackMarketDrawn = draw;
    }

    /// <summary>
    /// &amp;&amp; binds before ||, so smoke runs pass unless testing entitlement.
    /// </summary>
    internal static bool FarmEntitled => App.Smoke && !App.EntitlementTest || ProAccessSession.Current.Allowed;

    /// <summary>An English reader gets the /en prefix.</summary>
    internal static string SiteBase => _siteHost + (Lang.Language == "en" ? "/en" : "");
}

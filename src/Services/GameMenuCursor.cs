/*
 * Detects whether the system cursor counts as a game menu being open. MenuOpen samples at most
 * every 50 ms unless the control mode changes, passing Alt state, game focus and cursor visibility
 * to Decide, whose Latch carries state between samples. Step smooths a raw open flag into a hidden
 * flag with separate delays for hiding and showing.
 */
using System.Runtime.InteropServices;

namespace AionDropTracker.Services;

static class GameMenuCursor
{
    [StructLayout(LayoutKind.Sequential)] struct CursorInfo { public int Size, Flags; public IntPtr Cursor; public int X, Y; }
    [DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)] static extern bool GetCursorInfo(ref CursorInfo info);

    /// <summary>
    /// Starts far in the past so the first call always samples.
    /// </summary>
    static long _at = -1000;
    static bool _open;
    static int? _mode;

    internal static bool MenuOpen(int? controlMode)
    {
        var now = Environment.TickCount64;
        if (now - _at >= 50 || _mode != controlMode)
        {
            _at = now;
            _mode = controlMode;
            // 0x12 is the Alt virtual key; the held-now bit or the pressed-since-last-query bit
            // both count.
            var altHeld = (NativeApi.GetAsyncKeyState(0x12) & 0x8001) != 0;
            _open = Decide(ref _latch, MsqTracker.GameInFront(false), controlMode, CursorShown(), altHeld);
        }
        return _open;
    }

    /// <summary>A shown cursor counts only with the game in front and in action mode. A cursor that
    /// appears while Alt is held is latched as Alt's and does not count until the cursor goes.</summary>
    internal static bool Decide(ref Latch latch, bool gameFront, int? controlMode, bool cursor, bool alt)
    {
        // The latch clears only when the cursor goes, and sets only on the sample where the cursor
        // first appears with Alt held, so Alt pressed over an already shown cursor does not latch.
        if (!cursor) latch.Alt = false;
        else if (!latch.CursorWas && alt) latch.Alt = true;
        latch.CursorWas = cursor;
        return gameFront && controlMode == 1 && cursor && !latch.Alt;
    }
    static Latch _latch;

    internal struct Latch { public bool Alt, CursorWas; }

    internal struct Hysteresis
    {
        public bool Open, Hidden;
        public long Since;
    }

    internal static bool Step(ref Hysteresis h, bool open, long nowMs)
    {
        // Since restarts on every change, so flicker delays both transitions.
        if (open != h.Open) { h.Open = open; h.Since = nowMs; }
        // Hiding needs 250 ms open, showing needs 500 ms closed: open at 0 hides at 300; closed at
        // 300 is still hidden at 600 and shown at 900.
        if (open && !h.Hidden && nowMs - h.Since >= 250) h.Hidden = true;
        else if (!open && h.Hidden && nowMs - h.Since >= 500) h.Hidden = false;
        return h.Hidden;
    }

    /// <summary>True when the system cursor is showing and has a valid handle.</summary>
    internal static bool CursorShown()
    {
        // Size must be set before the call; 0x0001 is the cursor-showing flag, and handles 0 and
        // -1 are rejected.
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        return GetCursorInfo(ref info) && (info.Flags & 0x0001) != 0 && info.Cursor != 0 && info.Cursor != -1;
    }

    internal static void SelfTest()
    {
        var h = default(Hysteresis);
        if (!new[] { Step(ref h, true, 0), Step(ref h, true, 100), Step(ref h, true, 300), Step(ref h, false, 300), Step(ref h, false, 600), Step(ref h, false, 900) }
            .SequenceEqual(new[] { false, false, true, true, true, false }))
            throw new Exception("Game menu hysteresis: open 100 ms visible, 300 ms hidden, closed 300 ms hidden, 600 ms visible");
        var l = default(Latch);
        if (!Decide(ref l, true, 1, true, false) || Decide(ref l, true, 2, true, false) ||
            Decide(ref l, true, null, true, false) || Decide(ref l, false, 1, true, false))
            throw new Exception("Game menu: only the action mode with the game in front counts");
        l = default(Latch);
        // Trace: no cursor; cursor with Alt latches; Alt released, still latched; cursor gone
        // clears; cursor again without Alt counts.
        Decide(ref l, true, 1, false, false);
        bool alt = Decide(ref l, true, 1, true, true), owncursor = Decide(ref l, true, 1, true, false);
        Decide(ref l, true, 1, false, false);
        if (alt || owncursor || !Decide(ref l, true, 1, true, false))
            throw new Exception("Game menu: an Alt cursor must not count until it goes, a menu after it must");
    }
}

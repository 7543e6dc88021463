/*
 * Declares private positional records nested in the main window that pair display text, WPF
 * brushes and optional icons with integer ids; as records they compare by value and their
 * properties are init-only, so a changed row needs a new instance, for example via a with
 * expression.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using PacketDotNet;
using SharpPcap;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using Path = System.IO.Path;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using ComboBox = System.Windows.Controls.ComboBox;

namespace AionDropTracker;

public partial class MainWindow : Window
{
    /// <summary>
    /// Icon is nullable here, as in Line and CraftFind, so a row may have no image.
    /// </summary>
    private record Hit(string Mark, ImageSource? Icon, string Title, string Note, Brush Colour, int Npc, int Item);
    private record PinRow(string Name, int Npc);
    /// <summary>
    /// Chance and Amount are held as strings, so any numeric formatting happens before
    /// construction.
    /// </summary>
    private record Line(string Chance, string Name, string Amount, ImageSource? Icon, Brush Colour, int ItemId);
    private record QualityChip(string Label, string Key, Brush Back, Brush Colour);
    private record CraftFind(string Name, string Note, Brush Colour, ImageSource? Icon, int Id);
    /// <summary>
    /// Value is a long, unlike the int ids in the other records.
    /// </summary>
    private record CountChip(string Label, long Value, Brush Back);
    private partial record CraftStep(string? Mark, string Name, string Count, ImageSource? Icon, Brush Colour,
        Thickness Indent, Cursor Cursor, int Item, bool Craftable, Brush ArrowColour,
        Cursor ArrowCursor);
}

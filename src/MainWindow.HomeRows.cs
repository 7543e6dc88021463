/*
 * Nested immutable records carry the text, brushes and ids behind the main window's home rows and
 * tiles. Tile and Happening add computed properties that the display reads beside the stored
 * values.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class MainWindow : Window, IComponentConnector, IStyleConnector
{
	public sealed partial record NewsEntry
	{
	}

	private sealed record PendingUpdate(string From, string To, DateTime At);

	private record Tile(string Icon, string Label, string Value, string Note = "", Brush Colour = null)
	{
		/// <summary>
		/// Paint falls back to the application resource "Ink" when no Colour is given, and looks it
		/// up again on each read; WPF's FindResource throws if that key is missing.
		/// </summary>
		public Brush Paint => Colour ?? (Brush)Application.Current.FindResource("Ink");
	}

	private record TopLine(string Name, int Count, string Total, Brush Colour, int ItemId);

	private record Happening(string Time, string Text, string Link)
	{
		/// <summary>
		/// HasLink is true only for a non-empty Link; a null Link would throw here, so "" means no
		/// link.
		/// </summary>
		public bool HasLink => Link.Length > 0;
	}

	/// <summary>
	/// Icon and Colour are optional and stay null when omitted.
	/// </summary>
	private record LinkedRow(string Text, string Section, int Id, ImageSource Icon = null, Brush Colour = null);

	private partial record HistoryLine(int Id, string Name, string Location, string Time, string Kills, string Experience, string Abyss, string Profit, string Pvp, FarmSession Session);
}

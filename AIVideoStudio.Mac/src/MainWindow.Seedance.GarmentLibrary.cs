/*
 * Holds nested state for the garment library view: a mutable card grouping one look gallery's
 * controls, items and keyed thumbnails, and an immutable record tagging a model mutation with
 * garment, two long values, cancellation token, tab and trash flag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using AIVideoStudio.Core.Services;
using static AIVideoStudio.Core.Services.CloudGarmentClient;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Security.Cryptography;
using System.Net.Http;
namespace AIVideoStudio.Mac;

public partial class MainWindow
{
	private sealed partial class GarmentLibraryView
	{
		private sealed class LookGalleryCard
		{
			/// <summary>
			/// null! suppresses nullability warnings; these stay null until assigned after
			/// construction.
			/// </summary>
			public Control Frame = null!; public Button Add = null!; public string Selected = null!;
			public ContentControl Main = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
			public StackPanel Rail = Column();
			public Dictionary<string, (string Source, Button Host)> Thumbnails = new();
			public Dictionary<string, (string Source, Control Host)> Boards = new();
			public List<GarmentStyleGallery.Item> Items = new(); public string Slot = null!;
		}
		/// <summary>
		/// As a readonly record struct, two owners compare equal only when all six fields match.
		/// </summary>
		private readonly record struct ModelMutationOwner(string Garment, long Detail, long Operation,
			CancellationToken Token, string Tab, bool Trash);
	}
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using AIVideoStudio.Core.Services;
using static AIVideoStudio.Core.Services.CloudGarmentClient;
using static AIVideoStudio.Core.Services.StyleLibrary;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Security.Cryptography;
using System.Net.Http;
namespace AIVideoStudio.Mac;

public partial class MainWindow
{
	private sealed class GarmentLibraryView
	{
		/// <summary>
		/// One generation request as it moves through its lifecycle. Properties are init-only, so a
		/// state change means producing a copy with a with-expression.
		/// </summary>
		private sealed record PendingRequest
		{
			public string Garment { get; init; } = ""; public string Kind { get; init; } = "";
			/// <summary>
			/// A request built without explicit sources defaults to a single "generated" source.
			/// </summary>
			public string Key { get; init; } = ""; public string[] Sources { get; init; } = ["generated"];
			public int Count { get; init; } = 1; public string Style { get; init; } = "";
			/// <summary>
			/// New requests start in the "generating" state unless the creator sets another state.
			/// </summary>
			public string Operation { get; init; } = ""; public string State { get; init; } = "generating";
			public string Target { get; init; } = ""; public string Error { get; init; } = "";
			/// <summary>
			/// Gender and clip length fall back to "female" and 6 seconds when not supplied.
			/// </summary>
			public string Gender { get; init; } = "female"; public int Seconds { get; init; } = 6;
			public string Prompt { get; init; } = ""; public int VariantIndex { get; init; }
			public int VariantCount { get; init; } = 1;
			public CatalogCompanion[] Companions { get; init; } = [];
			public BoardModelReference? ModelReference { get; init; }
			public bool SendAttempt { get; init; }
			public string Look { get; init; } = "";
			public string OutputDirectory { get; init; } = "";
			/// <summary>
			/// The price is held as whole cents, so 250 means 2.50.
			/// </summary>
			public int PriceCent { get; init; }
			public string ParentSession { get; init; } = "";
			public int LookIndex { get; init; }
			public int PlanRevision { get; init; }
			// Model operations persist only their stable business selectors.
			// A running card snapshots the exact passport that user confirmed.
			[System.Text.Json.Serialization.JsonIgnore]
			public LibraryModel? ClientModel { get; init; }
			public string SelectedColor { get; init; } = "";
			public ModelIdentityLook? ClientLook { get; init; }
			public bool CancelledByProvider { get; init; }
			public bool PollingPaused { get; init; }
			public bool Hidden { get; init; }
			public bool ArchiveConfirmed { get; init; }
			/// <summary>
			/// Records with init properties get no generated Deconstruct, so this one is written by
			/// hand. Its out parameters follow the property order, so positional patterns depend on
			/// that order. A new property must be added to both the signature and the body, or
			/// positional callers will not see it.
			/// </summary>
			public void Deconstruct(out string Garment, out string Kind, out string Key, out string[] Sources,
				out int Count, out string Style, out string Operation, out string State, out string Target,
				out string Error, out string Gender, out int Seconds, out string Prompt, out int VariantIndex,
				out int VariantCount, out CatalogCompanion[] Companions, out BoardModelReference? ModelReference,
				out bool SendAttempt, out string Look, out string OutputDirectory, out int PriceCent,
				out string ParentSession, out int LookIndex, out int PlanRevision, out LibraryModel? ClientModel,
				out string SelectedColor, out ModelIdentityLook? ClientLook, out bool CancelledByProvider,
				out bool PollingPaused, out bool Hidden, out bool ArchiveConfirmed)
			{
				Garment = this.Garment; Kind = this.Kind; Key = this.Key; Sources = this.Sources;
				Count = this.Count; Style = this.Style; Operation = this.Operation; State = this.State;
				Target = this.Target; Error = this.Error; Gender = this.Gender; Seconds = this.Seconds;
				Prompt = this.Prompt; VariantIndex = this.VariantIndex; VariantCount = this.VariantCount;
				Companions = this.Companions; ModelReference = this.ModelReference; SendAttempt = this.SendAttempt;
				Look = this.Look; OutputDirectory = this.OutputDirectory; PriceCent = this.PriceCent;
				ParentSession = this.ParentSession; LookIndex = this.LookIndex; PlanRevision = this.PlanRevision;
				ClientModel = this.ClientModel; SelectedColor = this.SelectedColor; ClientLook = this.ClientLook;
				CancelledByProvider = this.CancelledByProvider; PollingPaused = this.PollingPaused;
				Hidden = this.Hidden; ArchiveConfirmed = this.ArchiveConfirmed;
			}
		}
		private sealed class LookGalleryCard
		{
			/// <summary>
			/// These fields use null! and must be assigned while the card is built, before any
			/// handler reads them.
			/// </summary>
			public Control Frame = null!; public Button Add = null!; public string Selected = null!;
			public ContentControl Main = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
			public StackPanel Rail = Column();
			/// <summary>
			/// Entries are keyed by a string and pair the source with the button that displays it.
			/// </summary>
			public Dictionary<string, (string Source, Button Host)> Thumbnails = new();
			public Dictionary<string, (string Source, Control Host)> Boards = new();
			public List<GarmentStyleGallery.Item> Items = new(); public string Slot = null!;
		}
		/// <summary>
		/// As a record struct, two owners are equal only when every field matches, including the
		/// cancellation token.
		/// </summary>
		private readonly record struct ModelMutationOwner(string Garment, long Detail, long Operation,
			CancellationToken Token, string Tab, bool Trash);
		/// <summary>
		/// Private and Public are both nullable, so callers must check which of the two styles is
		/// set.
		/// </summary>
		private sealed record LibraryStyleChoice(string Key,string Name,
			StyleLibraryStyle? Private,PublicStyle? Public);
	}
}

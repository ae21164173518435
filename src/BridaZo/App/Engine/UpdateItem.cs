/*
 * Models one driver update row whose display texts are computed from init-only version, date, size
 * and source data. Selected, State and Note are the only settable members, and their setters raise
 * PropertyChanged so a bound list redraws the row in place. A State change also notifies StateText
 * and the four Is flags, since they are computed from the same backing field.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BridaZo.App.Engine;

public enum ItemState { Ready, Waiting, Downloading, Installing, Done, Failed }

/// <summary>One row in the update list. It implements INotifyPropertyChanged so the row
///      updates in place without the list being rebuilt.</summary>
public sealed class UpdateItem : INotifyPropertyChanged
{
    public string Device { get; init; } = "";
    public string Category { get; init; } = "";
    public string InstanceId { get; init; } = "";
    public string CurrentVersion { get; init; } = "";
    public string NewVersion { get; init; } = "";
    public DateTime? CurrentDate { get; init; }
    public DateTime? NewDate { get; init; }
    public long SizeBytes { get; init; }
    /// <summary>Text shown in the list: "1.0.0  ·  2021-01-05" — version and date of
    ///      the driver package.</summary>
    public string CurrentText => (CurrentVersion.Length > 0 ? CurrentVersion : "—") + (CurrentDate is { } cd ? "  ·  " + cd.ToString("yyyy-MM-dd") : "");
    /// <summary>
    /// Without a version string, falls back to the localized "newer version" label; the date is
    /// appended only when NewDate has a value.
    /// </summary>
    public string NewText => (NewVersion.Length > 0 ? NewVersion : Loc.T("newer version")) + (NewDate is { } nd ? "  ·  " + nd.ToString("yyyy-MM-dd") : "");
    /// <summary>
    /// Under 1048576 bytes the size shows in whole KB, e.g. 524288 gives "512 KB"; above that in MB
    /// with one optional decimal, e.g. 1572864 gives "1.5 MB". Zero or negative gives "", so
    /// SourceText drops its separator.
    /// </summary>
    public string SizeText => SizeBytes > 0 ? SizeBytes < 1048576 ? $"{SizeBytes / 1024.0:0} KB" : $"{SizeBytes / 1048576.0:0.#} MB" : "";
    /// <summary>Source + size in one cell.</summary>
    public string SourceText => SizeText.Length > 0 ? Source + "  ·  " + SizeText : Source;
    /// <summary>Whether this update is selected.</summary>
    public bool Selected { get => _selected; set { _selected = value; On(); } }
    public string Provider { get; init; } = "";
    public string Source { get; init; } = "";
    internal object WuUpdate { get; init; } = null!;
    internal Oem.OemPack Pack { get; init; } = null!;
    public string Title { get; init; } = "";
    internal string WuId { get; init; } = "";
    private string _note = "";
    /// <summary>
    /// Every assignment raises all six notifications, even when the value is unchanged; a new
    /// property that reads _state needs its own On call here.
    /// </summary>
    public ItemState State { get => _state; set { _state = value; On(); On(nameof(StateText)); On(nameof(IsReady)); On(nameof(IsBusy)); On(nameof(IsDone)); On(nameof(IsFailed)); } }
    public bool IsReady => _state == ItemState.Ready;
    public bool IsBusy => _state is ItemState.Waiting or ItemState.Downloading or ItemState.Installing;
    public bool IsDone => _state == ItemState.Done;
    public bool IsFailed => _state == ItemState.Failed;
    public string StateText => Loc.T(_state switch
    {
        ItemState.Waiting => "Waiting…",
        ItemState.Downloading => "Downloading…",
        ItemState.Installing => "Installing…",
        ItemState.Done => "Updated",
        ItemState.Failed => "Not installed",
        _ => "",
    });
    /// <summary>
    /// Loc.T runs on set, not on get, so the stored note is the translated text.
    /// </summary>
    public string Note { get => _note; set { _note = Loc.T(value); On(); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills n with the calling setter's name, so a bare On() reports that
    /// property.
    /// </summary>
    private void On([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    /// <summary>
    /// New items start selected.
    /// </summary>
    private bool _selected = true;
    private ItemState _state = ItemState.Ready;
}

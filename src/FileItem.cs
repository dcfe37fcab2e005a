using System.ComponentModel;
using System.IO;

namespace SpeechTranscriberWPF;

/// <summary>A file in the list: its state, progress, transcript and status line.</summary>
public sealed class FileItem : INotifyPropertyChanged
{
    private readonly MainWindow _owner;
    private double _progress;
    private string? _error;

    public FileItem(string path, MainWindow owner)
    {
        FullPath = path;
        _owner = owner;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string FullPath { get; }
    public string Name => Path.GetFileName(FullPath);
    public ItemState State { get; private set; }
    public IReadOnlyList<Segment> Segments { get; private set; } = Array.Empty<Segment>();
    public List<string> SavedFiles { get; } = new();
    public string? Language { get; private set; }
    public TimeSpan Took { get; private set; }
    public TimeSpan? Length { get; set; }
    public string? EditedText { get; set; }
    public string LiveText { get; private set; } = "";

    /// <summary>0–1, bound to the item's bar.</summary>
    public double Progress
    {
        get => _progress;
        set { _progress = value; Changed(nameof(Progress)); }
    }

    /// <summary>Made through the owner's T and F, so Refresh after a language switch re-renders it.</summary>
    public string Status => State switch
    {
        ItemState.Waiting => _owner.T("item_waiting"),
        ItemState.Done when Segments.Count == 0 => _owner.T("item_empty"),
        ItemState.Done => _owner.F("item_done", Segments.Count, MainWindow.Duration(Took)),
        ItemState.Failed => _error ?? "",
        ItemState.Stopped => _owner.T("item_stopped"),
        _ => "",
    };

    public void Reset()
    {
        State = ItemState.Waiting;
        Segments = Array.Empty<Segment>();
        SavedFiles.Clear();
        Language = null;
        EditedText = null;
        LiveText = "";
        _error = null;
        _progress = 0;
        Refresh();
    }

    public void Begin(string lang, bool translate)
    {
        State = ItemState.Working;
        LiveText = "";
        Refresh();
    }

    /// <summary>The same single-space rule as MainWindow.OnLive, which then shows the segment.</summary>
    public void AddLive(Segment s)
    {
        LiveText += (LiveText.Length > 0 ? " " : "") + s.Text.Trim();
        _owner.OnLive(this, s);
    }

    public void Finish(TranscribeResult result, TimeSpan took)
    {
        Segments = result.Segments;
        Language = result.Language;
        Took = took;
        State = ItemState.Done;
        _progress = 1;
        Refresh();
    }

    public void Fail(string message)
    {
        _error = message;
        State = ItemState.Failed;
        Refresh();
    }

    public void SetStopped()
    {
        State = ItemState.Stopped;
        Refresh();
    }

    /// <summary>Tells the list that every property may have changed, the status text included.</summary>
    public void Refresh() => Changed(string.Empty);

    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/*
 * Lets the user set up a dataset export in YOLO or COCO form from the loaded videos, then either
 * check it or run it. On initialisation every loaded video is selected, and checkboxes toggle ids
 * in a set. The same field values build the options for both a dry-run check and the real export.
 * The check plans the export and computes statistics. The export reports progress and can be
 * cancelled through a token source that only exists while it runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Components;
using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Export;
using VisualLabelling.Core.Models;

namespace VisualLabelling.UI.Components;

public partial class ExportDialog : ComponentBase
{
    [Parameter] public EventCallback OnClose { get; set; }

    [Inject] private YoloExportService Exporter { get; set; } = null!;
    [Inject] private CocoExportService CocoExporter { get; set; } = null!;
    [Inject] private IVideoService Videos { get; set; } = null!;

    private enum DatasetFormat
    {
        Yolo,
        Coco,
    }

    /// <summary>
    /// The default name uses local time, to the minute, taken when the component is created.
    /// </summary>
    private string _name = $"dataset-{DateTime.Now:yyyyMMdd-HHmm}";
    private DatasetFormat _format = DatasetFormat.Yolo;
    private YoloTask _task = YoloTask.Detect;
    /// <summary>
    /// Percent fields hold whole numbers, and the option builders divide them by 100, so 20 becomes
    /// 0.2.
    /// </summary>
    private int _valPercent = 20;
    private int _testPercent;
    private int _stride = 1;
    private int _seed = 42;
    private SplitGranularity _granularity = SplitGranularity.ContiguousChunk;
    private int _backgroundPercent;
    private int _dedupe;

    private bool _running;
    private bool _checking;
    private string? _error;
    private ExportProgress? _progress;
    private ExportResult? _result;
    private DatasetStatistics? _stats;
    private CancellationTokenSource? _cts;

    private List<Video> _videos = [];
    /// <summary>
    /// Because this is a set, re-adding an id that is already included has no effect.
    /// </summary>
    private readonly HashSet<int> _selectedVideoIds = [];

    protected override async Task OnInitializedAsync()
    {
        _videos = await Videos.GetVideosAsync();
        foreach (var video in _videos)
            _selectedVideoIds.Add(video.Id);
    }

    private void ToggleVideo(int videoId, bool include)
    {
        if (include) _selectedVideoIds.Add(videoId);
        else _selectedVideoIds.Remove(videoId);
    }

    private string GranularityHint => _granularity switch
    {
        SplitGranularity.ContiguousChunk =>
            "Runs of about a second stay together, so near-duplicate frames never straddle the split.",
        SplitGranularity.Video =>
            "Each video goes entirely to one split. Needs several videos to hit the requested percentages.",
        _ =>
            "Neighbouring frames are near-identical, so validation frames will closely resemble training " +
            "frames and reported accuracy will read higher than it really is.",
    };

    /// <summary>
    /// Counts what an export would write and checks the dataset, without saving anything.
    /// </summary>
    private async Task CheckDataset()
    {
        _error = null;
        _checking = true;
        try
        {
            // Any format other than Coco takes the YOLO path.
            var plan = _format == DatasetFormat.Coco
                ? await CocoExporter.PlanAsync(BuildCocoOptions())
                : await Exporter.PlanAsync(BuildYoloOptions());
            _stats = DatasetAnalyser.Compute(plan);
        }
        catch (Exception ex)
        {
            // Statistics are cleared on failure so that figures from an earlier check are not
            // shown beside the error.
            _stats = null;
            _error = ex.Message;
        }
        finally
        {
            _checking = false;
        }
    }

    /// <summary>
    /// Only counts are compared. For example, 3 of 3 selected gives null, while 2 of 3 gives a
    /// two-item list.
    /// </summary>
    private List<int>? SelectedVideoIds() =>
        _selectedVideoIds.Count == _videos.Count ? null : _selectedVideoIds.ToList();

    private ExportOptions BuildYoloOptions() => new(_name,
        _task, _valPercent / 100.0, _stride, _seed, SelectedVideoIds(), _granularity,
        _testPercent / 100.0, _backgroundPercent / 100.0, _dedupe);

    private CocoExportOptions BuildCocoOptions() => new(_name,
        _valPercent / 100.0, _stride, _seed, SelectedVideoIds(), _granularity,
        _testPercent / 100.0, _backgroundPercent / 100.0, _dedupe);

    private async Task Run()
    {
        _error = null;
        _running = true;
        _cts = new CancellationTokenSource();
        // Progress<T> posts each report to the context captured here, and StateHasChanged
        // re-renders with the latest value.
        var progress = new Progress<ExportProgress>(p =>
        {
            _progress = p;
            StateHasChanged();
        });

        try
        {
            _result = _format == DatasetFormat.Coco
                ? await CocoExporter.ExportAsync(BuildCocoOptions(), progress, _cts.Token)
                : await Exporter.ExportAsync(BuildYoloOptions(), progress, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // This handler must come before the general Exception handler, or cancellation would
            // surface as that exception's message.
            _error = "Export cancelled.";
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _running = false;
            // Disposing and then nulling the source turns CancelRun into a no-op once the export
            // has ended.
            _cts.Dispose();
            _cts = null;
        }
    }

    private void CancelRun() => _cts?.Cancel();

    /// <summary>
    /// Close requests are ignored while an export runs. A running check does not block closing.
    /// </summary>
    private Task CloseIfIdle() => _running ? Task.CompletedTask : OnClose.InvokeAsync();
}

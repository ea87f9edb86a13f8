/*
 * Renders a modal that brings YOLO label files into one video and moves through a form, a running
 * import and a summary, all held in fields. Choosing a folder fills _preview from the static
 * AnnotationImportService.Preview and pre-fills _mapping. The per-class selects then edit that
 * mapping. Import passes the folder, task and mapping to ImportYoloAsync, and its progress reports
 * redraw the dialog. A non-null _result switches the whole body to a summary, and _running locks
 * the form and keeps the overlay from closing while an import is in flight.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Export;
using VisualLabelling.Core.Import;
using VisualLabelling.Core.Models;

namespace VisualLabelling.UI.Components;

/// <summary>
/// The YOLO label import dialog — the mirror of the export dialog. The user
/// points at a folder of <c>.txt</c> label files, says what kind of task the
/// numbers encode, and maps each class id the files use onto one of the
/// project's labels.
///
/// Classes are matched up front by name, using the dataset's <c>data.yaml</c>
/// when there is one, so an exported dataset round-trips with no work at all.
/// What is still unmatched is left for the user.
/// </summary>
public class ImportDialog : ComponentBase
{
    [Inject] ILabelService Labels { get; set; } = null!;
    [Inject] IFileDialogService FileDialogs { get; set; } = null!;
    [Inject] AnnotationImportService Importer { get; set; } = null!;

    [Parameter] public Video Video { get; set; } = null!;
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Project labels in the order GetLabelsAsync returns them. Positional class matching in
    /// PickFolder relies on that order. The list stays empty until OnInitializedAsync finishes, so
    /// until then each class row offers only the skip option.
    /// </summary>
    List<Label> _labels = new();

    string? _folder;
    ImportPreview? _preview;
    /// <summary>
    /// Which YOLO layout the numbers are read as. It is only passed to the importer and is never
    /// used to inspect the files here.
    /// </summary>
    YoloTask _task = YoloTask.Detect;

    /// YOLO class id → label id, for the classes found in the chosen folder.
    readonly Dictionary<int, int> _mapping = new();

    /// <summary>
    /// True only between the start and end of Run. It disables the inputs, leaves out the action
    /// buttons and turns overlay clicks into no-ops.
    /// </summary>
    bool _running;
    string? _error;
    ImportProgress? _progress;
    /// <summary>
    /// Once set, BuildRenderTree shows only the summary and the Done button. Nothing here clears
    /// it, so a finished dialog cannot start a second import.
    /// </summary>
    ImportResult? _result;

    /// <summary>
    /// Import stays disabled until at least one class is mapped, so a folder whose classes are all
    /// left on skip cannot be imported.
    /// </summary>
    bool CanImport => _folder is not null && _mapping.Count > 0 && !_running;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vl-export-overlay");
        // A click on the dimmed backdrop closes the dialog through CloseIfIdle, which ignores the
        // click while an import runs.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseIfIdle));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "vl-export-dialog");
        // Stopping propagation keeps clicks inside the dialog from reaching the overlay handler
        // above, which would otherwise close the dialog on every click.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        builder.OpenElement(6, "h2");
        builder.AddContent(7, "Import labels into ");
        builder.AddContent(8, Video.DisplayName);
        builder.CloseElement();

        // The form shows until an import returns a result. A failed import leaves _result null, so
        // the form stays up with the error beneath it.
        if (_result is null)
        {
            builder.AddMarkupContent(9,
                "<p class=\"vl-dim vl-export-hint\">\n" +
                "                Reads Ultralytics YOLO <code>.txt</code> files whose names end in a frame number,\n" +
                "                like <code>clip_001_000123.txt</code> — an export from AnnotateIX, or predictions\n" +
                "                written per frame. Each detection comes in as its own single-frame object.\n" +
                "            </p>");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "vl-export-field");
            builder.AddMarkupContent(12, " Labels folder ");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "vl-export-row");
            builder.OpenElement(15, "input");
            builder.AddAttribute(16, "value", _folder);
            builder.AddAttribute(17, "readonly");
            builder.AddAttribute(18, "placeholder", "Choose a folder…");
            builder.CloseElement();
            builder.AddMarkupContent(19, " ");
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "disabled", _running);
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickFolder));
            builder.AddMarkupContent(23, "Browse…");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (_preview is not null)
            {
                builder.OpenElement(24, "p");
                builder.AddAttribute(25, "class", "vl-dim vl-export-hint");
                builder.AddContent(26, _preview.FileCount);
                builder.AddContent(27, " label file(s) found");
                builder.AddContent(28, _preview.Names.Count > 0 ? ", classes named by data.yaml" : "");
                builder.AddMarkupContent(29, ". ");
                builder.CloseElement();

                builder.OpenElement(30, "label");
                builder.AddAttribute(31, "class", "vl-export-field");
                builder.AddMarkupContent(32, " These files are ");
                builder.OpenElement(33, "select");
                builder.AddAttribute(34, "disabled", _running);
                // The enum round-trips as text through BindConverter. SetUpdatesAttributeName
                // tells the renderer that this binder keeps value current, so after a change the
                // select keeps showing the chosen task.
                builder.AddAttribute(35, "value", BindConverter.FormatValue(_task, culture: null));
                builder.AddAttribute(36, "onchange",
                    EventCallback.Factory.CreateBinder<YoloTask>(this, value => _task = value, _task, culture: null));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(37, "option");
                builder.AddAttribute(38, "value", YoloTask.Detect);
                builder.AddMarkupContent(39, "Detect — bounding boxes");
                builder.CloseElement();
                builder.AddMarkupContent(40, " ");
                builder.OpenElement(41, "option");
                builder.AddAttribute(42, "value", YoloTask.Segment);
                builder.AddMarkupContent(43, "Segment — polygon outlines");
                builder.CloseElement();
                builder.AddMarkupContent(44, " ");
                builder.OpenElement(45, "option");
                builder.AddAttribute(46, "value", YoloTask.Pose);
                builder.AddMarkupContent(47, "Pose — keypoints");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // A preview with no class ids gets a message instead of mapping rows, and with
                // nothing to map, CanImport keeps Import disabled.
                if (_preview.ClassIds.Count == 0)
                {
                    builder.AddMarkupContent(48,
                        "<div class=\"vl-error\">No class ids found — the files may be empty or not YOLO labels.</div>");
                }
                else
                {
                    builder.OpenElement(49, "div");
                    builder.AddAttribute(50, "class", "vl-export-field");
                    builder.AddMarkupContent(51, " Map each class onto one of this project's labels ");
                    builder.OpenElement(52, "div");
                    builder.AddAttribute(53, "class", "vl-export-videos");

                    // One row per class id the preview found. The same sequence numbers are reused
                    // on every pass, so rows are diffed by position.
                    foreach (var classId in _preview.ClassIds)
                    {
                        builder.OpenElement(54, "div");
                        builder.AddAttribute(55, "class", "vl-export-row vl-class-map");

                        builder.OpenElement(56, "span");
                        builder.AddAttribute(57, "class", "vl-class-id");
                        builder.AddContent(58, classId);
                        builder.CloseElement();
                        builder.AddMarkupContent(59, " ");

                        builder.OpenElement(60, "span");
                        builder.AddAttribute(61, "class", "vl-object-name");
                        builder.AddContent(62, _preview.NameFor(classId));
                        builder.CloseElement();
                        builder.AddMarkupContent(63, " ");

                        builder.OpenElement(64, "select");
                        // A class missing from _mapping shows the skip option, whose value is 0.
                        // Choosing skip goes through SetMapping and removes the entry.
                        builder.AddAttribute(65, "value", _mapping.TryGetValue(classId, out var labelId) ? labelId : 0);
                        builder.AddAttribute(66, "onchange",
                            EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetMapping(classId, e.Value?.ToString())));
                        builder.AddAttribute(67, "disabled", _running);

                        builder.OpenElement(68, "option");
                        builder.AddAttribute(69, "value", "0");
                        builder.AddMarkupContent(70, "— skip —");
                        builder.CloseElement();

                        foreach (var label in _labels)
                        {
                            builder.OpenElement(71, "option");
                            builder.AddAttribute(72, "value", label.Id);
                            builder.AddContent(73, label.Name);
                            builder.CloseElement();
                        }

                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            if (_error is not null)
            {
                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "vl-error");
                builder.AddContent(76, _error);
                builder.CloseElement();
            }

            // Progress appears only during an import and only after the first report arrives.
            if (_running && _progress is not null)
            {
                builder.OpenElement(77, "div");
                builder.AddAttribute(78, "class", "vl-progress");
                builder.AddContent(79, _progress.Phase);
                builder.AddMarkupContent(80, " — ");
                builder.AddContent(81, _progress.Current);
                builder.AddContent(82, " / ");
                builder.AddContent(83, _progress.Total);
                builder.CloseElement();
            }

            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "vl-export-actions");
            // The buttons are left out entirely during an import, so Cancel cannot close the
            // dialog mid-run.
            if (!_running)
            {
                builder.OpenElement(86, "button");
                builder.AddAttribute(87, "class", "vl-primary");
                builder.AddAttribute(88, "disabled", !CanImport);
                builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Run));
                builder.AddContent(90, "Import");
                builder.CloseElement();
                builder.AddMarkupContent(91, " ");
                builder.OpenElement(92, "button");
                builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
                builder.AddContent(94, "Cancel");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "vl-progress");
            builder.AddMarkupContent(97, " Imported ");
            builder.AddContent(98, _result.ObjectsCreated);
            builder.AddContent(99, " object(s) from ");
            builder.AddContent(100, _result.FilesRead);
            builder.AddMarkupContent(101, " file(s). ");
            builder.CloseElement();

            if (_result.Warnings.Count > 0)
            {
                builder.OpenElement(102, "ul");
                builder.AddAttribute(103, "class", "vl-dim vl-import-warnings");
                foreach (var warning in _result.Warnings)
                {
                    builder.OpenElement(104, "li");
                    builder.AddContent(105, warning);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "vl-export-actions");
            builder.OpenElement(108, "button");
            builder.AddAttribute(109, "class", "vl-primary");
            builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            builder.AddContent(111, "Done");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once per component instance, so labels added elsewhere while the dialog is open do not
    /// appear.
    /// </summary>
    protected override async Task OnInitializedAsync()
        => _labels = await Labels.GetLabelsAsync();

    async Task PickFolder()
    {
        var folder = await FileDialogs.PickFolderAsync("Choose the folder containing YOLO .txt label files");
        // Cancelling the picker returns null and leaves the previous folder, preview and mapping
        // as they were.
        if (folder is null) return;

        _folder = folder;
        _error = null;
        // The mapping is cleared before the new preview so that class ids from the old folder
        // cannot carry over to the new one.
        _mapping.Clear();

        _preview = AnnotationImportService.Preview(folder);

        // Match classes to labels by name where the dataset described itself,
        // and by position when it did not — YOLO classes are indices into a
        // shared list, so class 0 is the project's first label.
        foreach (var classId in _preview.ClassIds)
        {
            var name = _preview.NameFor(classId);

            // Matching ignores case, so a class named Car picks a project label named car. When
            // several labels match, the first in list order wins.
            var byName = _labels.FirstOrDefault(l =>
                string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
            if (byName is not null) { _mapping[classId] = byName.Id; continue; }

            // The positional fallback runs only when the preview has no names at all. For example,
            // with no names, three labels and class ids 0, 1 and 5, classes 0 and 1 map to the
            // first and second labels, while 5 stays on skip because it is not below 3.
            if (_preview.Names.Count == 0 && classId < _labels.Count)
                _mapping[classId] = _labels[classId].Id;
        }
    }

    /// <summary>
    /// The select value arrives as text. Any value that is not a positive integer, including the
    /// skip option's 0, removes the class, so the importer gets no entry for it. For example, "7"
    /// maps the class to label 7, while "0" or an empty value unmaps it.
    /// </summary>
    void SetMapping(int classId, string? value)
    {
        if (int.TryParse(value, out var labelId) && labelId > 0) _mapping[classId] = labelId;
        else _mapping.Remove(classId);
    }

    async Task Run()
    {
        // CanImport normally keeps this from being reached without a folder.
        if (_folder is null) return;

        _error = null;
        _running = true;

        // Progress<T> calls its handler through the synchronization context captured when it is
        // created. StateHasChanged is needed because these reports arrive outside any event
        // handler that would redraw the dialog on its own.
        var progress = new Progress<ImportProgress>(p => { _progress = p; StateHasChanged(); });

        try
        {
            // _mapping is passed as the same dictionary the selects edit. The selects are disabled
            // while _running is set.
            _result = await Importer.ImportYoloAsync(
                Video.Id, _folder, _task, _mapping, progress);
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _running = false; }
    }

    /// <summary>
    /// Closes through OnClose like Cancel, but does nothing while an import is running.
    /// </summary>
    Task CloseIfIdle() => _running ? Task.CompletedTask : OnClose.InvokeAsync();
}

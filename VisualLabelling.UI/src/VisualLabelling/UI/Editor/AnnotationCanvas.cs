/*
 * Renders the current frame's boxes, polygons and keypoint skeletons as an SVG overlay in video
 * pixel coordinates, and turns pointer, double-click and key input into drawing and editing
 * gestures. Pointer down picks a gesture from the tool and a hit test and sets `_mode`. Pointer
 * move updates local ghosts (`_drawGhost`, `_editGhosts`), and rendering draws those in place of
 * stored geometry. Pointer up, double-click, Enter or a right-click write through
 * `State.Annotations`, and the gesture state is then reset. The scale from screen to video pixels
 * comes from the `canvas.js` module imported after the first render, and is refreshed on state
 * changes and on every pointer down.
 */
using System.Globalization;
using System.Net;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using VisualLabelling.Core.Models;
using VisualLabelling.Core.Services;

namespace VisualLabelling.UI.Editor;

/// <summary>
/// The annotation layer over the video. Geometry is stored in the video's pixel coordinate
/// space; the SVG uses that as its viewBox, so shapes land correctly regardless of how the
/// video element is scaled on screen. Client coordinates are mapped back by client-width ratio.
/// </summary>
public class AnnotationCanvas : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Gesture state machine. The Drawing and Placing modes build new shapes from drafts; the
    /// Dragging modes edit existing tracks through ghosts. `_activeHandle` is a box handle index in
    /// `DraggingHandle`, a vertex or keypoint index in `DraggingVertex`, and -1 in `DraggingShape`.
    /// </summary>
    private enum Mode { Idle, DrawingBox, DrawingPolygon, PlacingKeypoints, DraggingShape, DraggingHandle, DraggingVertex }

    /// <summary>
    /// Supplied by a cascading value; `OnInitialized` subscribes to its events straight away, so it
    /// must be set before then.
    /// </summary>
    [CascadingParameter] public EditorState State { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Captured during rendering and passed to the JS module for the client width and for pointer
    /// capture and release.
    /// </summary>
    private ElementReference _svgEl;
    /// <summary>
    /// Stays null until the first render's import completes, and every JS call checks it; until
    /// then `RefreshScaleAsync` does nothing and the scale stays at 1.0.
    /// </summary>
    private IJSObjectReference? _js;

    private Mode _mode = Mode.Idle;
    /// <summary>
    /// The box being drawn. While the user drags up or left, W and H are negative, so it is
    /// normalized before it is displayed or committed.
    /// </summary>
    private IGeometry? _drawGhost;
    /// <summary>
    /// Vertices clicked so far for a new polygon, each clamped to the frame.
    /// </summary>
    private readonly List<PointD> _polyDraft = new();
    /// <summary>
    /// Keypoints placed so far, in schema order; the count is the index of the next schema name to
    /// place.
    /// </summary>
    private readonly List<Keypoint> _kpDraft = new();

    /// <summary>
    /// Geometry cloned at gesture start, keyed by track id. Every move is computed from this origin
    /// plus the total delta, not step by step, and pointer up compares against it to skip tracks
    /// that did not change.
    /// </summary>
    private readonly Dictionary<int, IGeometry> _dragOrigins = new();
    /// <summary>
    /// In-progress geometry by track id; `EffectiveAnnotations` substitutes it for the stored shape
    /// until pointer up commits it or the gesture is reset.
    /// </summary>
    private readonly Dictionary<int, IGeometry> _editGhosts = new();
    /// <summary>
    /// Tracks taking part in the current edit: every selected track for a shape drag, only the
    /// clicked one for a handle or vertex drag.
    /// </summary>
    private readonly List<TrackedObject> _dragTracks = new();
    private TrackedObject? _activeTrack;
    private int _activeHandle = -1;
    /// <summary>
    /// Video coordinates of the last pointer down; drag deltas are measured from here.
    /// </summary>
    private (double X, double Y) _dragStart;
    /// <summary>
    /// Last pointer position while a polygon or keypoint tool or draft is active; it drives the
    /// rubber-band line and the next-keypoint hint.
    /// </summary>
    private (double X, double Y)? _hover;
    /// <summary>Video pixels per CSS pixel; refreshed whenever the editor state changes so that it tracks zoom.</summary>
    private double _pixelsPerCssPixel = 1.0;

    private const double ScreenHandlePx = 5.0;   // handle size measured on screen…
    private const double ScreenStrokePx = 1.6;   // …as is stroke width, so neither changes with zoom

    private int W => State.Video.Width;
    private int H => State.Video.Height;

    /// Video pixels per screen pixel at the current zoom. The SVG is stretched to the video's
    /// intrinsic size and then zoomed on top of that, so the two ratios multiply.
    private double UnitsPerScreenPx => _pixelsPerCssPixel / State.Zoom;
    /// <summary>
    /// Worked example: a 1920-pixel video shown 960 CSS pixels wide gives 2 video pixels per CSS
    /// pixel. At zoom 1 the half-size is 10 video pixels; at zoom 2 it is 5. Either way it is 5
    /// pixels on screen.
    /// </summary>
    private double HandleHalf => ScreenHandlePx * UnitsPerScreenPx;
    private double FontSize => 12 * UnitsPerScreenPx;
    private double LabelPad => 3 * UnitsPerScreenPx;

    /// <summary>
    /// Dashes of 6 screen pixels on and 4 off; used for interpolated shapes and for drafts.
    /// </summary>
    private string DashPattern => Fmt(6 * UnitsPerScreenPx) + " " + Fmt(4 * UnitsPerScreenPx);

    /// <summary>
    /// A selected stroke is 1.6 × 1.7 = 2.72 screen pixels wide; otherwise it is 1.6.
    /// </summary>
    private double StrokeWidth(bool selected) => (selected ? ScreenStrokePx * 1.7 : ScreenStrokePx) * UnitsPerScreenPx;
    private double KeypointRadius(bool selected) => (selected ? 5.5 : 4) * UnitsPerScreenPx;

    /// <summary>
    /// Drafts take the colour of the label they will be created with, or white when no label is
    /// selected.
    /// </summary>
    private string DraftColor => State.SelectedLabel?.ColorHex ?? "#ffffff";

    /// <summary>
    /// Only a whole-shape drag in the Select tool shows "grabbing"; every drawing tool uses a
    /// crosshair.
    /// </summary>
    private string CursorStyle => State.Tool switch
    {
        EditorTool.Select => _mode == Mode.DraggingShape ? "grabbing" : "default",
        _ => "crosshair"
    };

    /// <summary>
    /// Draw order sets stacking: shapes first, then the box draft, the polygon draft, keypoint
    /// drafts, the hint, and the selected box's handles on top. Sequence numbers are fixed per call
    /// site, as Blazor's diffing expects, so elements emitted in loops reuse the same numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "vl-canvas");
        // The viewBox is the video size and aspect ratio is not preserved, so the SVG stretches
        // exactly over the video and all geometry stays in video pixels.
        builder.AddAttribute(2, "viewBox", $"0 0 {W} {H}");
        builder.AddAttribute(3, "preserveAspectRatio", "none");
        builder.AddAttribute(4, "style", "cursor: " + CursorStyle);
        builder.AddAttribute(5, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerDown));
        // Default handling and propagation are stopped so that a press on the canvas reaches only
        // these handlers and not the browser defaults or the elements beneath.
        builder.AddEventPreventDefaultAttribute(6, "onpointerdown", true);
        builder.AddEventStopPropagationAttribute(7, "onpointerdown", true);
        builder.AddAttribute(8, "onpointermove", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerMove));
        builder.AddAttribute(9, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerUp));
        builder.AddAttribute(10, "onpointercancel", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerCancel));
        builder.AddAttribute(11, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDoubleClick));
        // With the context menu suppressed, a right-click reaches `OnPointerDown` as button 2 and
        // goes to `OnRightClick`.
        builder.AddEventPreventDefaultAttribute(12, "oncontextmenu", true);
        builder.AddElementReferenceCapture(13, element => _svgEl = element);

        foreach (var annotation in EffectiveAnnotations())
        {
            var track = annotation.Track;
            var color = track.Label.ColorHex;
            // `selected` covers the whole multi-selection and gives a thicker stroke and stronger
            // fill. `primary` is only the single `SelectedTrackId`, which alone gets polygon
            // vertex handles.
            var selected = State.IsSelected(track.Id);
            var primary = State.SelectedTrackId == track.Id;
            // Keyframes draw with a solid stroke; frames whose shape is not a keyframe draw
            // dashed.
            var dash = annotation.IsKeyframe ? null : DashPattern;

            switch (annotation.Geometry)
            {
                case BoxGeometry box:
                    builder.OpenElement(14, "rect");
                    builder.AddAttribute(15, "x", Fmt(box.X));
                    builder.AddAttribute(16, "y", Fmt(box.Y));
                    builder.AddAttribute(17, "width", Fmt(box.W));
                    builder.AddAttribute(18, "height", Fmt(box.H));
                    builder.AddAttribute(19, "class", "vl-shape");
                    builder.AddAttribute(20, "stroke", color);
                    builder.AddAttribute(21, "stroke-dasharray", dash);
                    builder.AddAttribute(22, "stroke-width", Fmt(StrokeWidth(selected)));
                    builder.AddAttribute(23, "fill", color);
                    builder.AddAttribute(24, "fill-opacity", selected ? 0.18 : 0.08);
                    builder.CloseElement();
                    // The label is anchored at the top-left corner, shifted right and up by
                    // `LabelPad` so it sits just above the box.
                    builder.AddContent(25, ShapeLabel(box.X + LabelPad, box.Y - LabelPad, color, track));
                    break;

                case PolygonGeometry polygon:
                    builder.OpenElement(26, "polygon");
                    builder.AddAttribute(27, "points", PolyPoints(polygon.Points));
                    builder.AddAttribute(28, "class", "vl-shape");
                    builder.AddAttribute(29, "stroke", color);
                    builder.AddAttribute(30, "stroke-dasharray", dash);
                    builder.AddAttribute(31, "stroke-width", Fmt(StrokeWidth(selected)));
                    builder.AddAttribute(32, "fill", color);
                    builder.AddAttribute(33, "fill-opacity", selected ? 0.18 : 0.08);
                    builder.CloseElement();
                    // Vertex handles are drawn only on the primary polygon, matching the vertex
                    // hit test in `HitTestAndBeginEdit`, which checks only that track.
                    if (primary)
                    {
                        foreach (var point in polygon.Points)
                        {
                            builder.OpenElement(34, "circle");
                            builder.AddAttribute(35, "cx", Fmt(point.X));
                            builder.AddAttribute(36, "cy", Fmt(point.Y));
                            builder.AddAttribute(37, "r", Fmt(HandleHalf));
                            builder.AddAttribute(38, "class", "vl-handle");
                            builder.AddAttribute(39, "fill", "#fff");
                            builder.AddAttribute(40, "stroke", color);
                            builder.AddAttribute(41, "stroke-width", Fmt(HandleHalf * 0.3));
                            builder.CloseElement();
                        }
                    }
                    // The label is anchored at the first vertex; a polygon with no points gets no
                    // label.
                    if (polygon.Points.Count > 0)
                    {
                        var firstPoint = polygon.Points[0];
                        builder.AddContent(42, ShapeLabel(firstPoint.X + LabelPad, firstPoint.Y - LabelPad, color, track));
                    }
                    break;

                case KeypointsGeometry keypoints:
                    // Edges come from the label's keypoint schema. An edge with fewer than two
                    // indices, an index past the point list, or either end not visible (V ≤ 0) is
                    // skipped.
                    foreach (var edge in EdgesOf(track))
                    {
                        if (edge.Length < 2 || edge[0] >= keypoints.Points.Count || edge[1] >= keypoints.Points.Count) continue;
                        var from = keypoints.Points[edge[0]];
                        var to = keypoints.Points[edge[1]];
                        if (from.V <= 0 || to.V <= 0) continue;
                        builder.OpenElement(43, "line");
                        builder.AddAttribute(44, "x1", Fmt(from.X));
                        builder.AddAttribute(45, "y1", Fmt(from.Y));
                        builder.AddAttribute(46, "x2", Fmt(to.X));
                        builder.AddAttribute(47, "y2", Fmt(to.Y));
                        builder.AddAttribute(48, "stroke", color);
                        builder.AddAttribute(49, "stroke-width", Fmt(StrokeWidth(false)));
                        builder.AddAttribute(50, "stroke-dasharray", dash);
                        builder.AddAttribute(51, "opacity", "0.7");
                        builder.CloseElement();
                    }
                    // Visibility V: 0 or less is not drawn, 2 is a filled dot, any other positive
                    // value is a hollow ring. The title gives a hover tooltip with the schema
                    // name.
                    for (var i = 0; i < keypoints.Points.Count; i++)
                    {
                        var keypoint = keypoints.Points[i];
                        if (keypoint.V <= 0) continue;
                        builder.OpenElement(52, "circle");
                        builder.AddAttribute(53, "cx", Fmt(keypoint.X));
                        builder.AddAttribute(54, "cy", Fmt(keypoint.Y));
                        builder.AddAttribute(55, "r", Fmt(KeypointRadius(selected)));
                        builder.AddAttribute(56, "stroke", color);
                        builder.AddAttribute(57, "stroke-width", Fmt(StrokeWidth(false)));
                        builder.AddAttribute(58, "fill", keypoint.V == 2 ? color : "none");
                        builder.OpenElement(59, "title");
                        builder.AddContent(60, KeypointName(track, i));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    // The label follows the first keypoint and is left out when that keypoint is
                    // not visible.
                    if (keypoints.Points.Count > 0 && keypoints.Points[0].V > 0)
                    {
                        var firstKeypoint = keypoints.Points[0];
                        builder.AddContent(61, ShapeLabel(firstKeypoint.X + LabelPad, firstKeypoint.Y - LabelPad, color, track));
                    }
                    break;
            }
        }

        // The draft box is normalized so it draws correctly while the pointer sits above or left
        // of the start corner.
        if (_drawGhost is BoxGeometry ghostBox)
        {
            var draftBox = ghostBox.Normalized();
            builder.OpenElement(62, "rect");
            builder.AddAttribute(63, "x", Fmt(draftBox.X));
            builder.AddAttribute(64, "y", Fmt(draftBox.Y));
            builder.AddAttribute(65, "width", Fmt(draftBox.W));
            builder.AddAttribute(66, "height", Fmt(draftBox.H));
            builder.AddAttribute(67, "stroke", DraftColor);
            builder.AddAttribute(68, "stroke-width", Fmt(StrokeWidth(true)));
            builder.AddAttribute(69, "fill", "none");
            builder.AddAttribute(70, "stroke-dasharray", DashPattern);
            builder.CloseElement();
        }

        // An open polyline is used while drafting; the shape is closed only when it is committed
        // as a polygon.
        if (_polyDraft.Count > 0)
        {
            builder.OpenElement(71, "polyline");
            builder.AddAttribute(72, "points", PolyPoints(_polyDraft));
            builder.AddAttribute(73, "fill", "none");
            builder.AddAttribute(74, "stroke", DraftColor);
            builder.AddAttribute(75, "stroke-width", Fmt(StrokeWidth(true)));
            builder.CloseElement();

            // Rubber band from the last vertex to the pointer, showing where the next click will
            // put an edge.
            if (_hover is { } hoverPoint)
            {
                var last = _polyDraft[^1];
                builder.OpenElement(76, "line");
                builder.AddAttribute(77, "x1", Fmt(last.X));
                builder.AddAttribute(78, "y1", Fmt(last.Y));
                builder.AddAttribute(79, "x2", Fmt(hoverPoint.X));
                builder.AddAttribute(80, "y2", Fmt(hoverPoint.Y));
                builder.AddAttribute(81, "stroke", DraftColor);
                builder.AddAttribute(82, "stroke-width", Fmt(StrokeWidth(false)));
                builder.AddAttribute(83, "stroke-dasharray", DashPattern);
                builder.CloseElement();
            }

            // The first vertex is drawn larger (1.4×) and white to mark the closing target that
            // `AddPolygonDraftVertex` checks within 2 × `HandleHalf`.
            for (var i = 0; i < _polyDraft.Count; i++)
            {
                var vertex = _polyDraft[i];
                builder.OpenElement(84, "circle");
                builder.AddAttribute(85, "cx", Fmt(vertex.X));
                builder.AddAttribute(86, "cy", Fmt(vertex.Y));
                builder.AddAttribute(87, "r", Fmt(i == 0 ? HandleHalf * 1.4 : HandleHalf));
                builder.AddAttribute(88, "fill", i == 0 ? "#fff" : DraftColor);
                builder.AddAttribute(89, "stroke", DraftColor);
                builder.AddAttribute(90, "stroke-width", Fmt(HandleHalf * 0.3));
                builder.CloseElement();
            }
        }

        foreach (var draftPoint in _kpDraft)
        {
            if (draftPoint.V <= 0) continue;
            builder.OpenElement(91, "circle");
            builder.AddAttribute(92, "cx", Fmt(draftPoint.X));
            builder.AddAttribute(93, "cy", Fmt(draftPoint.Y));
            builder.AddAttribute(94, "r", Fmt(KeypointRadius(true)));
            builder.AddAttribute(95, "stroke", DraftColor);
            builder.AddAttribute(96, "stroke-width", Fmt(StrokeWidth(false)));
            builder.AddAttribute(97, "fill", draftPoint.V == 2 ? DraftColor : "none");
            builder.CloseElement();
        }

        // Names the next keypoint to place. For example, with a 17-point schema and 4 placed, it
        // shows name index 4 followed by "(5/17)". It appears only in the Keypoints tool with an
        // unfinished draft and a known hover position.
        if (DraftSchema() is { } schema && _kpDraft.Count < schema.Keypoints.Count && _hover is { } hintAt)
        {
            builder.AddContent(98, ShapeHint(hintAt.X + LabelPad * 3, hintAt.Y - LabelPad * 3,
                $"{schema.Keypoints[_kpDraft.Count]} ({_kpDraft.Count + 1}/{schema.Keypoints.Count})"));
        }

        // Box handles are drawn last so they sit above every shape. They are left out while a box
        // is being drawn.
        if (SelectedBoxForHandles() is { } handlesBox)
        {
            foreach (var (hx, hy, _) in BoxHandles(handlesBox))
            {
                builder.OpenElement(99, "rect");
                builder.AddAttribute(100, "x", Fmt(hx - HandleHalf));
                builder.AddAttribute(101, "y", Fmt(hy - HandleHalf));
                builder.AddAttribute(102, "width", Fmt(HandleHalf * 2));
                builder.AddAttribute(103, "height", Fmt(HandleHalf * 2));
                builder.AddAttribute(104, "class", "vl-handle");
                builder.AddAttribute(105, "fill", "#fff");
                builder.AddAttribute(106, "stroke", "#333");
                builder.AddAttribute(107, "stroke-width", Fmt(HandleHalf * 0.18));
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Both handlers are removed again in `DisposeAsync`.
    /// </summary>
    protected override void OnInitialized()
    {
        State.Changed += OnStateChanged;
        State.KeyPressed += OnKey;
    }

    /// <summary>
    /// State events can be raised outside the renderer's context, so the work is marshalled through
    /// `InvokeAsync`. The scale is refreshed before rendering so that zoom changes resize handles
    /// and strokes.
    /// </summary>
    private void OnStateChanged() => InvokeAsync(async () =>
    {
        await RefreshScaleAsync();
        StateHasChanged();
    });

    /// <summary>
    /// The element reference and the JS module exist only after the first render, so the scale is
    /// measured then and a second render applies it.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _js = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/VisualLabelling.UI/js/canvas.js");
            await RefreshScaleAsync();
            StateHasChanged();
        }
    }

    /// <summary>
    /// Example: a 1920-pixel-wide video with a client width of 960 CSS pixels gives a ratio of 2. A
    /// width of 0 (a hidden element) keeps the previous ratio instead of dividing by zero.
    /// </summary>
    private async Task RefreshScaleAsync()
    {
        if (_js is null) return;
        var cssWidth = await _js.InvokeAsync<double>("getClientWidth", _svgEl);
        if (cssWidth > 0) _pixelsPerCssPixel = W / cssWidth;
    }

    /// All shapes on the current frame, honouring in-flight edit ghosts so the user sees their
    /// gesture with no server round trip in between.
    private IEnumerable<EffectiveAnnotation> EffectiveAnnotations()
    {
        foreach (var annotation in State.Annotations.GetEffective(State.CurrentFrame))
        {
            // `with` makes a copy, so the stored annotation is untouched until pointer up writes a
            // keyframe.
            yield return _editGhosts.TryGetValue(annotation.Track.Id, out var ghost)
                ? annotation with { Geometry = ghost }
                : annotation;
        }
    }

    /// <summary>
    /// Parses the label's schema JSON on every call; a null schema yields no edges.
    /// </summary>
    private static int[][] EdgesOf(TrackedObject track)
        => KeypointSchema.FromJson(track.Label.KeypointSchemaJson)?.Edges.ToArray() ?? Array.Empty<int[]>();

    /// <summary>
    /// Falls back to "point N" when the label has no schema or the schema has fewer names than
    /// points.
    /// </summary>
    private static string KeypointName(TrackedObject track, int index)
    {
        var schema = KeypointSchema.FromJson(track.Label.KeypointSchemaJson);
        return schema is not null && index < schema.Keypoints.Count ? schema.Keypoints[index] : $"point {index}";
    }

    /// <summary>
    /// Non-null only in the Keypoints tool with a label whose schema parses. A null result blocks
    /// keypoint placement in `OnPointerDown`.
    /// </summary>
    private KeypointSchema? DraftSchema()
        => State.Tool == EditorTool.Keypoints ? KeypointSchema.FromJson(State.SelectedLabel?.KeypointSchemaJson) : null;

    /// <summary>
    /// Handles follow the effective geometry, so they move with the ghost during a drag. Only the
    /// primary track is considered, and only when it is a box.
    /// </summary>
    private BoxGeometry? SelectedBoxForHandles()
    {
        if (_mode == Mode.DrawingBox || State.SelectedTrackId is null) return null;
        return EffectiveAnnotations().FirstOrDefault(a => a.Track.Id == State.SelectedTrackId)?.Geometry as BoxGeometry;
    }

    /// <summary>
    /// The index order must match the edge sets in `ResizeBox`. For example, index 3 is the
    /// right-middle handle, which moves only the right edge.
    /// </summary>
    private static IEnumerable<(double X, double Y, int Index)> BoxHandles(BoxGeometry box)
    {
        var midX = box.X + box.W / 2;
        var midY = box.Y + box.H / 2;
        var right = box.X + box.W;
        var bottom = box.Y + box.H;
        // 0 = top-left, going clockwise: top-mid, top-right, right-mid, bottom-right, bottom-mid, bottom-left, left-mid
        var positions = new[] { (box.X, box.Y), (midX, box.Y), (right, box.Y), (right, midY), (right, bottom), (midX, bottom), (box.X, bottom), (box.X, midY) };
        for (var i = 0; i < positions.Length; i++) yield return (positions[i].Item1, positions[i].Item2, i);
    }

    // ---------- pointer handling ----------

    private (double X, double Y) ToVideo(PointerEventArgs e)
        => (e.OffsetX * _pixelsPerCssPixel, e.OffsetY * _pixelsPerCssPixel);

    /// <summary>
    /// Gestures start here. Non-left buttons other than right are ignored, and right-clicks are
    /// handled before pointer capture and before the annotate check.
    /// </summary>
    private async Task OnPointerDown(PointerEventArgs e)
    {
        if (!State.MediaReady) return;
        // Pauses playback, so edits always apply to a still frame.
        if (State.IsPlaying) await State.TogglePlayAsync(); // editing a paused frame only

        // The scale is re-measured before the offset is converted, so the conversion matches the
        // current zoom. Later pointer moves reuse this ratio.
        await RefreshScaleAsync();
        var (x, y) = ToVideo(e);
        _dragStart = (x, y);

        if (e.Button == 2) { await OnRightClick(x, y); StateHasChanged(); return; }
        if (e.Button != 0) return;

        // Capturing the pointer keeps move and up events arriving even when the pointer leaves the
        // SVG during a drag.
        if (_js is not null) await _js.InvokeVoidAsync("capturePointer", _svgEl, e.PointerId);

        // Drawing tools require permission to annotate up front. Select still selects here, and
        // its edits are checked again at pointer up.
        if (State.Tool != EditorTool.Select && !State.EnsureCanAnnotate()) { StateHasChanged(); return; }

        // Each drawing case has a guard (a selected label or a schema); when it fails, the press
        // does nothing but re-render.
        switch (State.Tool)
        {
            case EditorTool.Box when State.SelectedLabel is not null:
                _mode = Mode.DrawingBox;
                _drawGhost = new BoxGeometry { X = x, Y = y, W = 0, H = 0 };
                break;

            case EditorTool.Polygon when State.SelectedLabel is not null:
                await AddPolygonDraftVertex(x, y);
                break;

            case EditorTool.Keypoints when DraftSchema() is not null:
                // A shift-press stores V = 0: the keypoint takes its slot in schema order but is
                // not drawn.
                await AddKeypointDraft(x, y, e.ShiftKey ? 0 : 2); // shift = marked not visible, still counted
                break;

            case EditorTool.Select:
                await HitTestAndBeginEdit(x, y, e.ShiftKey);
                break;
        }

        StateHasChanged();
    }

    /// <summary>
    /// A click within 2 × `HandleHalf` of the first vertex, once there are at least 3 vertices,
    /// closes the polygon; the closing click itself is not added as a vertex.
    /// </summary>
    private async Task AddPolygonDraftVertex(double x, double y)
    {
        _mode = Mode.DrawingPolygon;
        if (_polyDraft.Count >= 3 && Math.Abs(x - _polyDraft[0].X) <= HandleHalf * 2 && Math.Abs(y - _polyDraft[0].Y) <= HandleHalf * 2)
        {
            await CommitPolygonDraft();
            return;
        }
        _polyDraft.Add(new PointD(Math.Clamp(x, 0, W), Math.Clamp(y, 0, H)));
    }

    /// <summary>
    /// Creates the track only with at least 3 vertices and a selected label; otherwise the draft is
    /// dropped. `ToList` copies the points, so clearing the draft afterwards leaves the new track's
    /// geometry intact.
    /// </summary>
    private async Task CommitPolygonDraft()
    {
        if (_polyDraft.Count >= 3 && State.SelectedLabel is not null)
        {
            var track = await State.Annotations.CreateTrackAsync(State.SelectedLabel.Id, ShapeType.Polygon, State.CurrentFrame, new PolygonGeometry { Points = _polyDraft.ToList() });
            State.SelectTrack(track.Id);
        }
        _polyDraft.Clear();
        _mode = Mode.Idle;
    }

    /// <summary>
    /// Commits automatically once the count reaches the schema's size. For example, a 5-point
    /// schema creates the track on the fifth click.
    /// </summary>
    private async Task AddKeypointDraft(double x, double y, int visibility)
    {
        var schema = DraftSchema();
        if (schema is null) return;
        _mode = Mode.PlacingKeypoints;
        _kpDraft.Add(new Keypoint(Math.Clamp(x, 0, W), Math.Clamp(y, 0, H), visibility));

        if (_kpDraft.Count >= schema.Keypoints.Count && State.SelectedLabel is not null)
        {
            var track = await State.Annotations.CreateTrackAsync(State.SelectedLabel.Id, ShapeType.Keypoints, State.CurrentFrame, new KeypointsGeometry { Points = _kpDraft.ToList() });
            State.SelectTrack(track.Id);
            _kpDraft.Clear();
            _mode = Mode.Idle;
        }
    }

    /// <summary>
    /// Tolerance is 1.6 × `HandleHalf`. A shift-press skips the handle and vertex tests and only
    /// toggles shapes in the selection.
    /// </summary>
    private Task HitTestAndBeginEdit(double x, double y, bool additive)
    {
        // handles of the selected box take precedence: their hit area extends past the shape
        var tolerance = HandleHalf * ScreenStrokePx;
        if (!additive && State.SelectedTrackId is int selectedId)
        {
            var selected = EffectiveAnnotations().FirstOrDefault(a => a.Track.Id == selectedId);
            switch (selected?.Geometry)
            {
                case BoxGeometry box:
                    foreach (var (hx, hy, index) in BoxHandles(box))
                        if (Math.Abs(x - hx) <= tolerance && Math.Abs(y - hy) <= tolerance)
                            return BeginEdit(Mode.DraggingHandle, selected, handleIndex: index);
                    break;
                case PolygonGeometry polygon:
                    for (var i = 0; i < polygon.Points.Count; i++)
                        if (Math.Abs(x - polygon.Points[i].X) <= tolerance && Math.Abs(y - polygon.Points[i].Y) <= tolerance)
                            return BeginEdit(Mode.DraggingVertex, selected, handleIndex: i);
                    break;
                case KeypointsGeometry keypoints:
                    for (var i = 0; i < keypoints.Points.Count; i++)
                        if (keypoints.Points[i].V > 0 && Math.Abs(x - keypoints.Points[i].X) <= tolerance && Math.Abs(y - keypoints.Points[i].Y) <= tolerance)
                            return BeginEdit(Mode.DraggingVertex, selected, handleIndex: i);
                    break;
            }
        }

        // topmost shape first (shapes added later are drawn on top, so walk the list in reverse)
        foreach (var annotation in EffectiveAnnotations().Reverse())
        {
            if (!HitShape(annotation.Geometry, x, y)) continue;
            // A shift-click toggles the shape in or out of the selection and starts no drag.
            if (additive) { State.ToggleTrackInSelection(annotation.Track.Id); return Task.CompletedTask; }
            // Pressing a shape that is already selected only makes it primary, so the rest of the
            // multi-selection stays selected and is dragged with it.
            if (State.IsSelected(annotation.Track.Id)) State.MakePrimary(annotation.Track.Id);
            else State.SelectTrack(annotation.Track.Id);
            return BeginEdit(Mode.DraggingShape, annotation, handleIndex: -1);
        }

        // Pressing empty canvas clears the selection unless shift is held.
        if (!additive) State.SelectTrack(null);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Origin and ghost are separate clones: the origin stays fixed for computing deltas and for
    /// the unchanged-check, while the ghost is replaced on each move. A shape drag takes every
    /// selected track present on the current frame.
    /// </summary>
    private Task BeginEdit(Mode mode, EffectiveAnnotation annotation, int handleIndex)
    {
        _mode = mode;
        _activeHandle = handleIndex;
        _activeTrack = annotation.Track;
        _dragOrigins.Clear();
        _editGhosts.Clear();
        _dragTracks.Clear();
        var dragged = mode == Mode.DraggingShape
            ? EffectiveAnnotations().Where(a => State.IsSelected(a.Track.Id)).ToList()
            : new List<EffectiveAnnotation> { annotation };
        foreach (var item in dragged)
        {
            _dragTracks.Add(item.Track);
            _dragOrigins[item.Track.Id] = item.Geometry.Clone();
            _editGhosts[item.Track.Id] = item.Geometry.Clone();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Works only in the Select tool on an annotatable frame with a primary track. It either
    /// deletes a polygon vertex or toggles a keypoint's visibility, with a tolerance of 1.8 ×
    /// `HandleHalf`.
    /// </summary>
    private async Task OnRightClick(double x, double y)
    {
        if (!State.CanAnnotateCurrentFrame || State.Tool != EditorTool.Select) return;
        if (State.SelectedTrackId is not int selectedId) return;
        var selected = EffectiveAnnotations().FirstOrDefault(a => a.Track.Id == selectedId);

        // delete a vertex: right-click on a vertex of the selected polygon
        if (selected?.Geometry is PolygonGeometry polygon && polygon.Points.Count > 3)
        {
            var tolerance = HandleHalf * 1.8;
            for (var i = 0; i < polygon.Points.Count; i++)
            {
                if (Math.Abs(x - polygon.Points[i].X) <= tolerance && Math.Abs(y - polygon.Points[i].Y) <= tolerance)
                {
                    // The index is copied into a local so the lambda captures a fixed value rather
                    // than the shared loop variable.
                    var index = i;
                    await State.Annotations.ReplaceAllKeyframesAsync(
                        selected.Track,
                        g =>
                        {
                            var points = ((PolygonGeometry)g).Points.ToList();
                            if (index < points.Count) points.RemoveAt(index);
                            return new PolygonGeometry { Points = points };
                        });
                    return;
                }
            }
        }

        // toggle keypoint visibility
        if (selected?.Geometry is KeypointsGeometry keypoints)
        {
            var tolerance = HandleHalf * 1.8;
            for (var i = 0; i < keypoints.Points.Count; i++)
            {
                if (keypoints.Points[i].V > 0 && Math.Abs(x - keypoints.Points[i].X) <= tolerance && Math.Abs(y - keypoints.Points[i].Y) <= tolerance)
                {
                    var clone = (KeypointsGeometry)keypoints.Clone();
                    clone.Points[i] = clone.Points[i] with { V = clone.Points[i].V == 2 ? 1 : 2 };
                    await State.Annotations.UpsertKeyframeAsync(selected.Track, State.CurrentFrame, clone);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Box hits include the edges and assume non-negative W and H. A keypoint hit is within twice
    /// the selected radius, which is 11 screen pixels, of any visible point.
    /// </summary>
    private bool HitShape(IGeometry geometry, double x, double y) => geometry switch
    {
        BoxGeometry box => x >= box.X && x <= box.X + box.W && y >= box.Y && y <= box.Y + box.H,
        PolygonGeometry polygon => PointInPolygon(polygon.Points, x, y),
        KeypointsGeometry keypoints => keypoints.Points.Any(p => p.V > 0 && Math.Abs(p.X - x) <= KeypointRadius(true) * 2 && Math.Abs(p.Y - y) <= KeypointRadius(true) * 2),
        _ => false
    };

    /// <summary>
    /// Even-odd ray casting: each edge crossed by a horizontal ray to the right of the point flips
    /// `inside`. Horizontal edges fail the strict Y comparison, so the division never sees a zero
    /// denominator. An empty list returns false.
    /// </summary>
    private static bool PointInPolygon(List<PointD> points, double x, double y)
    {
        var inside = false;
        for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
        {
            if (points[i].Y > y != points[j].Y > y
                && x < (points[j].X - points[i].X) * (y - points[i].Y) / (points[j].Y - points[i].Y) + points[i].X)
                inside = !inside;
        }
        return inside;
    }

    // ---------- pointer move / up ----------

    private void OnPointerMove(PointerEventArgs e)
    {
        // Pointer moves do not refresh the scale; the ratio measured at pointer down is used.
        var (x, y) = ToVideo(e);
        var moved = false;

        // Hover is tracked whenever a polygon or keypoint tool is active, even between clicks, so
        // the rubber band and hint follow the pointer.
        if (_mode is Mode.DrawingPolygon or Mode.PlacingKeypoints || State.Tool is EditorTool.Polygon or EditorTool.Keypoints)
        {
            _hover = (x, y);
            moved = true;
        }

        // Deltas are totals since pointer down, applied to the stored origins, so repeated moves
        // never accumulate rounding.
        var dx = x - _dragStart.X;
        var dy = y - _dragStart.Y;

        switch (_mode)
        {
            // The start corner stays fixed and the opposite corner follows the pointer; W and H go
            // negative when the pointer moves above or left of the start.
            case Mode.DrawingBox when _drawGhost is BoxGeometry box:
                box.W = x - box.X;
                box.H = y - box.Y;
                moved = true;
                break;

            // Every dragged track moves by the same delta from its own origin.
            case Mode.DraggingShape when _dragTracks.Count > 0:
                foreach (var track in _dragTracks)
                    _editGhosts[track.Id] = MoveGeometry(_dragOrigins[track.Id], dx, dy);
                moved = true;
                break;

            case Mode.DraggingHandle when PrimaryDragOrigin() is BoxGeometry originBox:
                _editGhosts[_activeTrack!.Id] = ResizeBox(originBox, _activeHandle, dx, dy);
                moved = true;
                break;

            // Vertex drags use the absolute pointer position, not the delta, so the vertex sits
            // under the pointer.
            case Mode.DraggingVertex when PrimaryDragOrigin() is { } originGeometry:
                _editGhosts[_activeTrack!.Id] = MoveVertex(originGeometry, _activeHandle, x, y);
                moved = true;
                break;
        }

        // Re-renders only when a hover or ghost actually changed.
        if (moved) StateHasChanged();
    }

    private IGeometry? PrimaryDragOrigin()
        => _activeTrack is not null && _dragOrigins.TryGetValue(_activeTrack.Id, out var geometry) ? geometry : null;

    /// <summary>
    /// Copies the point list and keeps the keypoint's visibility. An index past the list returns
    /// the origin unchanged.
    /// </summary>
    private IGeometry MoveVertex(IGeometry origin, int index, double x, double y)
    {
        x = Math.Clamp(x, 0, W); y = Math.Clamp(y, 0, H);
        switch (origin)
        {
            case PolygonGeometry polygon when index < polygon.Points.Count:
                var points = new List<PointD>(polygon.Points) { [index] = new(x, y) };
                return new PolygonGeometry { Points = points };
            case KeypointsGeometry keypoints when index < keypoints.Points.Count:
                var all = new List<Keypoint>(keypoints.Points);
                all[index] = all[index] with { X = x, Y = y };
                return new KeypointsGeometry { Points = all };
            default:
                return origin;
        }
    }

    /// <summary>
    /// Polygons and keypoints move unclamped; boxes keep at least 2 pixels inside the frame. For
    /// example, in a 1920-wide frame a 100-wide box has X limited to -98 through 1918.
    /// </summary>
    private IGeometry MoveGeometry(IGeometry origin, double dx, double dy)
    {
        switch (origin)
        {
            // the SVG viewBox does the clipping, so a resting shape may overlap the frame edge;
            // the saved geometry is only clamped at commit
            case BoxGeometry b:
                var moved = (BoxGeometry)b.Clone();
                moved.X = Math.Clamp(b.X + dx, -b.W + 2, W - 2);
                moved.Y = Math.Clamp(b.Y + dy, -b.H + 2, H - 2);
                return moved;
            case PolygonGeometry p:
                return new PolygonGeometry { Points = p.Points.Select(pt => new PointD(pt.X + dx, pt.Y + dy)).ToList() };
            case KeypointsGeometry k:
                return new KeypointsGeometry { Points = k.Points.Select(pt => pt with { X = pt.X + dx, Y = pt.Y + dy }).ToList() };
            default:
                return origin;
        }
    }

    /// <summary>
    /// Handles 1 and 5 change only height, 3 and 7 only width, and corners change both; an index
    /// outside 0–7 returns the origin's size. Example: handle 0 with dx = 10 and dy = 5 on (100,
    /// 100, 50, 40) gives (110, 105, 40, 35). Dragging past the opposite edge gives a negative
    /// size, which is normalized at commit.
    /// </summary>
    private static IGeometry ResizeBox(BoxGeometry origin, int handle, double dx, double dy)
    {
        var x = origin.X; var y = origin.Y; var w = origin.W; var h = origin.H;
        var affectsLeft = handle is 0 or 6 or 7;
        var affectsRight = handle is 2 or 3 or 4;
        var affectsTop = handle is 0 or 1 or 2;
        var affectsBottom = handle is 4 or 5 or 6;
        if (affectsLeft) { x += dx; w -= dx; }
        if (affectsRight) { w += dx; }
        if (affectsTop) { y += dy; h -= dy; }
        if (affectsBottom) { h += dy; }
        return new BoxGeometry { X = x, Y = y, W = w, H = h };
    }

    private async Task OnPointerUp(PointerEventArgs e)
    {
        // Releases the capture taken at pointer down before any awaited write.
        if (_js is not null) await _js.InvokeVoidAsync("releasePointer", _svgEl, e.PointerId);

        switch (_mode)
        {
            case Mode.DrawingBox when _drawGhost is BoxGeometry ghost && State.SelectedLabel is not null:
                var box = ghost.Normalized();
                // A box under 3 video pixels in either direction is treated as a click and
                // discarded. After a successful create the Box tool is set again.
                if (box.W >= 3 && box.H >= 3)
                {
                    var track = await State.Annotations.CreateTrackAsync(State.SelectedLabel.Id, ShapeType.Box, State.CurrentFrame, ClampBox(box));
                    State.SelectTrack(track.Id);
                    State.SetTool(EditorTool.Box);
                }
                _drawGhost = null;
                _mode = Mode.Idle;
                break;

            case Mode.DraggingShape or Mode.DraggingHandle or Mode.DraggingVertex when _dragTracks.Count > 0:
                // Permission is checked again at release; when it is refused, every ghost is
                // dropped and nothing is written.
                if (!State.EnsureCanAnnotate()) { ResetEditGesture(); break; }
                foreach (var track in _dragTracks)
                {
                    if (!_editGhosts.TryGetValue(track.Id, out var ghost)) continue;
                    // A click that never moved leaves the ghost as it was and writes no keyframe.
                    if (GeometryJson.Serialize(ghost) == GeometryJson.Serialize(_dragOrigins[track.Id])) continue;
                    // Boxes are normalized and clamped into the frame before saving; polygons and
                    // keypoints are saved as they are.
                    IGeometry geometry = ghost is BoxGeometry movedBox ? ClampBox(movedBox.Normalized()) : ghost;
                    await State.Annotations.UpsertKeyframeAsync(track, State.CurrentFrame, geometry);
                }
                ResetEditGesture();
                break;
        }
        StateHasChanged();
    }

    /// <summary>
    /// Cancels only box drawing and edit drags. Polygon and keypoint drafts survive a cancel.
    /// </summary>
    private void OnPointerCancel(PointerEventArgs e)
    {
        if (_mode is Mode.DrawingBox or Mode.DraggingShape or Mode.DraggingHandle or Mode.DraggingVertex)
        {
            _drawGhost = null;
            ResetEditGesture();
        }
        StateHasChanged();
    }

    /// <summary>
    /// The two presses of a double-click have already gone through `OnPointerDown`, so in Polygon
    /// mode each added a vertex before this runs.
    /// </summary>
    private async Task OnDoubleClick(MouseEventArgs e)
    {
        if (_mode == Mode.DrawingPolygon && _polyDraft.Count >= 3)
        {
            // Both presses of the double-click placed a vertex on the same spot; the second goes.
            if (_polyDraft.Count > 3 && _polyDraft[^1] == _polyDraft[^2]) _polyDraft.RemoveAt(_polyDraft.Count - 1);
            await CommitPolygonDraft(); StateHasChanged(); return;
        }

        // double-click on a polygon edge inserts a vertex there
        if (State.Tool == EditorTool.Select && State.SelectedTrackId is int selectedId
            && EffectiveAnnotations().FirstOrDefault(a => a.Track.Id == selectedId) is { Geometry: PolygonGeometry polygon } annotation)
        {
            var x = e.OffsetX * _pixelsPerCssPixel;
            var y = e.OffsetY * _pixelsPerCssPixel;
            var edge = NearestEdge(polygon.Points, x, y, HandleHalf * 2.5);
            if (edge >= 0)
            {
                await State.Annotations.ReplaceAllKeyframesAsync(
                    annotation.Track,
                    g =>
                    {
                        var points = ((PolygonGeometry)g).Points.ToList();
                        var next = (edge + 1) % points.Count;
                        points.Insert(edge + 1, new PointD((points[edge].X + points[next].X) / 2, (points[edge].Y + points[next].Y) / 2));
                        return new PolygonGeometry { Points = points };
                    });
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// The closing edge from the last point to the first is included. Only a strictly smaller
    /// distance wins, so ties keep the earlier edge. Returns -1 when no edge is within the
    /// tolerance.
    /// </summary>
    private static int NearestEdge(List<PointD> points, double x, double y, double tolerance)
    {
        var best = -1;
        var bestDistance = tolerance;
        for (var i = 0; i < points.Count; i++)
        {
            var distance = DistanceToSegment(x, y, points[i], points[(i + 1) % points.Count]);
            if (distance < bestDistance) { bestDistance = distance; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Projects the point onto the segment with t clamped to [0, 1]. Example: a = (0, 0), b = (10,
    /// 0) and the point (5, 3) give t = 0.5 and a distance of 3. A zero-length segment returns the
    /// distance to a.
    /// </summary>
    private static double DistanceToSegment(double x, double y, PointD a, PointD b)
    {
        var lengthSquared = (b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y);
        if (lengthSquared < 1e-9) return Math.Sqrt((x - a.X) * (x - a.X) + (y - a.Y) * (y - a.Y));
        var t = Math.Clamp(((x - a.X) * (b.X - a.X) + (y - a.Y) * (b.Y - a.Y)) / lengthSquared, 0, 1);
        var px = a.X + t * (b.X - a.X); var py = a.Y + t * (b.Y - a.Y);
        return Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
    }

    /// <summary>
    /// Key events arrive from `State`, so renders go through `InvokeAsync`. A first Escape abandons
    /// any draft or gesture; a second clears the selection and returns to the Select tool.
    /// </summary>
    private void OnKey(string key)
    {
        switch (key)
        {
            case "Escape":
                if (_polyDraft.Count > 0 || _kpDraft.Count > 0 || _mode != Mode.Idle)
                {
                    _polyDraft.Clear(); _kpDraft.Clear(); _drawGhost = null;
                    ResetEditGesture();
                }
                else
                {
                    State.SelectTrack(null);
                    State.SetTool(EditorTool.Select);
                }
                InvokeAsync(StateHasChanged);
                break;
            case "Enter":
                if (_mode == Mode.DrawingPolygon && _polyDraft.Count >= 3) InvokeAsync(async () => { await CommitPolygonDraft(); StateHasChanged(); });
                break;
        }
    }

    private BoxGeometry ClampBox(BoxGeometry box)
    {
        // The origin is clamped to [0, size − 1], and the width and height to [1, remaining
        // space]. Example: in a 1920-wide frame, X = 1900 with W = 50 becomes W = 20. Since x ≤ W
        // − 1, the upper bound W − x is never below 1.
        var x = Math.Clamp(box.X, 0, Math.Max(0, W - 1));
        var y = Math.Clamp(box.Y, 0, Math.Max(0, H - 1));
        return new BoxGeometry { X = x, Y = y, W = Math.Clamp(box.W, 1, W - x), H = Math.Clamp(box.H, 1, H - y) };
    }

    /// <summary>
    /// Clears only edit-gesture state; polygon and keypoint drafts and the box ghost are left to
    /// their callers.
    /// </summary>
    private void ResetEditGesture()
    {
        _mode = Mode.Idle;
        _editGhosts.Clear();
        _dragOrigins.Clear();
        _dragTracks.Clear();
        _activeTrack = null;
        _activeHandle = -1;
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator in SVG attributes whatever the user's
    /// locale. At most two decimals are written: 3.14159 becomes "3.14" and 5.0 becomes "5".
    /// </summary>
    private static string Fmt(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private string PolyPoints(List<PointD> points)
        => string.Join(" ", points.Select(p => Fmt(p.X) + "," + Fmt(p.Y)));

    private MarkupString ShapeLabel(double x, double y, string color, TrackedObject track)
        => ShapeHint(x, y, $"{track.Label.Name} #{track.TrackNumber}", color);

    /// <summary>
    /// Builds a raw SVG text element as markup; the content is HTML-encoded because it includes
    /// label names.
    /// </summary>
    private MarkupString ShapeHint(double x, double y, string content, string? color = null)
        => (MarkupString)($"<text x=\"{Fmt(x)}\" y=\"{Fmt(y)}\" class=\"vl-shape-label\" fill=\"{color ?? "#fff"}\" " +
                          $"font-size=\"{Fmt(FontSize)}\">{WebUtility.HtmlEncode(content)}</text>");

    /// <summary>
    /// Unsubscribes before the awaited module disposal. The JS disposal error raised when the
    /// browser connection has already closed is swallowed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        State.Changed -= OnStateChanged;
        State.KeyPressed -= OnKey;
        try
        {
            if (_js is not null) await _js.DisposeAsync();
        }
        catch (JSDisconnectedException) { /* circuit already gone */ }
    }
}

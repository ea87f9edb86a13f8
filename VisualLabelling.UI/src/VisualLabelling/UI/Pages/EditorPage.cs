/*
 * Hosts the annotation editor for one video at /editor/{VideoId}. When parameters are set, it
 * loads the video, its labels and an annotation session into a new EditorState, then cascades that
 * state to the toolbar, canvas, panels and timeline it renders. The page listens to the state's
 * Changed and UpgradeRequested events so it can re-render or show an upgrade dialog, and it turns
 * wheel input and middle-button drags on the stage into zoom and pan. After the first render it
 * imports two JavaScript modules: one forwards global key presses to OnGlobalKeyJs, and the other
 * measures the stage so the video can be fitted to it.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Licensing;
using VisualLabelling.Core.Models;
using VisualLabelling.Core.Services;
using VisualLabelling.UI.Components;
using VisualLabelling.UI.Editor;

namespace VisualLabelling.UI.Pages;

[Route("/editor/{VideoId:int}")]
public class EditorPage : ComponentBase, IAsyncDisposable
{
	[Inject] private NavigationManager Nav { get; set; } = default!;
	[Inject] private IMediaUrlProvider MediaUrls { get; set; } = default!;
	[Inject] private IAnnotationService Annotations { get; set; } = default!;
	[Inject] private ILabelService Labels { get; set; } = default!;
	[Inject] private IVideoService Videos { get; set; } = default!;
	[Inject] private IProjectManager Projects { get; set; } = default!;
	[Inject] private ILicenseService License { get; set; } = default!;
	[Inject] private IJSRuntime JS { get; set; } = default!;
	[Parameter] public int VideoId { get; set; }

	/// <summary>
	/// Null until OnParametersSetAsync finishes loading a video; while it is null and a project is
	/// open, the page shows Loading.
	/// </summary>
	private EditorState? _state;

	/// <summary>
	/// Pan drag state, set by a middle-button press on the stage and cleared on pointer up;
	/// _panStart is the pointer's client position at the press and _panOrigin is the pan offset at
	/// that moment.
	/// </summary>
	private bool _panning;
	private (double X, double Y) _panStart;
	private (double X, double Y) _panOrigin;

	/// <summary>
	/// JS module references plus the .NET handle given to globalKeys.js; they are created on the
	/// first render and released in DisposeAsync.
	/// </summary>
	private IJSObjectReference? _keysModule;
	private IJSObjectReference? _canvasModule;
	private DotNetObjectReference<EditorPage>? _selfRef;

	/// <summary>
	/// Captured during render and passed to fitScale, so they only hold elements once the editor
	/// markup has rendered.
	/// </summary>
	private ElementReference _stageEl;
	private ElementReference _wrapperEl;
	/// <summary>
	/// True once the current state has been fitted to the stage; OnParametersSetAsync resets it for
	/// each newly loaded video.
	/// </summary>
	private bool _fitted;

	/// <summary>
	/// Upgrade dialog state, filled from EditorState.UpgradeRequested and cleared by the dialog's
	/// OnClose callback.
	/// </summary>
	private bool _upgradeShown;
	private ProFeature? _upgradeFeature;
	private string? _upgradeReason;

	private void OnUpgradeRequested(ProFeature feature, string reason)
	{
		_upgradeFeature = feature;
		_upgradeReason = reason;
		_upgradeShown = true;
		// InvokeAsync runs the re-render on the component's dispatcher, so the event may be raised
		// from any context; the returned task is not awaited.
		_ = InvokeAsync(StateHasChanged);
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<PageTitle>(0);
		builder.AddAttribute(1, "ChildContent", (RenderFragment)delegate(RenderTreeBuilder builder2) {
			builder2.AddMarkupContent(2, "Editor — AnnotateIX");
		});
		builder.CloseComponent();
		// Three outcomes: no open project, state still loading, or the full editor. Because the
		// first two return early, the upgrade dialog below can only appear together with the
		// editor.
		if (Projects.Current == null)
		{
			builder.AddMarkupContent(3, "<p>No project open. <a href=\"/\">Back to start</a></p>");
			return;
		}
		else if (_state == null)
		{
			builder.AddMarkupContent(4, "<p class=\"vl-dim\">Loading…</p>");
			return;
		}
		else
		{
			builder.OpenComponent<CascadingValue<EditorState>>(5);
			builder.AddComponentParameter(6, "Value", _state);
			// IsFixed hands descendants this EditorState without subscribing them to cascade
			// updates; the page's own re-renders come from OnEditorChanged instead.
			builder.AddComponentParameter(7, "IsFixed", true);
			builder.AddComponentParameter(8, "ChildContent", (RenderFragment)delegate(RenderTreeBuilder builder2)
			{

				builder2.OpenElement(9, "div");
				builder2.AddAttribute(10, "class", "vl-editor");
				builder2.OpenElement(11, "header");
				builder2.AddAttribute(12, "class", "vl-editor-header");
				builder2.OpenElement(13, "button");
				builder2.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
				{
					Nav.NavigateTo("project");
				}));
				builder2.AddMarkupContent(15, "← Back");
				builder2.CloseElement();
				builder2.AddMarkupContent(16, "\r\n                ");
				builder2.OpenComponent<BrandLogo>(17);
				builder2.AddComponentParameter(18, "Size", 24);
				builder2.AddComponentParameter(19, "ShowWordmark", value: false);
				builder2.CloseComponent();
				builder2.AddMarkupContent(20, "\r\n                ");
				builder2.OpenElement(21, "span");
				builder2.AddAttribute(22, "class", "vl-video-name");
				builder2.AddContent(23, _state.Video.DisplayName);
				builder2.CloseElement();
				builder2.AddMarkupContent(24, "\r\n                ");
				builder2.OpenElement(25, "span");
				builder2.AddAttribute(26, "class", "vl-dim");
				builder2.AddContent(27, _state.Video.Width);
				builder2.AddMarkupContent(28, "×");
				builder2.AddContent(29, _state.Video.Height);
				builder2.AddMarkupContent(30, " · ");
				// Shows up to three decimals with trailing zeros dropped, so 29.97 shows as 29.97
				// and 30.0 shows as 30.
				builder2.AddContent(31, _state.Video.Fps.ToString("0.###"));
				builder2.AddMarkupContent(32, " fps\r\n");
				if (_state.Video.IsProxied)
				{
					builder2.AddMarkupContent(33, "<span class=\"vl-badge\">proxy</span>");
				}
				builder2.CloseElement();
				builder2.CloseElement();
				// With no labels, the drawing notice replaces any ToolRefusal message; otherwise a
				// refusal text from the state, when present, is shown with a button to the project
				// page.
				if (_state.Labels.Count == 0)
				{
					builder2.OpenElement(34, "div");
					builder2.AddAttribute(35, "class", "vl-notice vl-notice-bar");
					builder2.AddMarkupContent(36, "<strong>No labels yet, so drawing is switched off.</strong>\r\n                    ");
					builder2.AddMarkupContent(37, "<span>Every box, polygon and set of points has to belong to a label.</span>\r\n                    ");
					builder2.OpenElement(38, "button");
					builder2.AddAttribute(39, "class", "vl-primary");
					builder2.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
					{
						Nav.NavigateTo("project");
					}));
					builder2.AddContent(41, "Add a label");
					builder2.CloseElement();
					builder2.CloseElement();
				}
				else
				{
					string? toolRefusal = _state.ToolRefusal;
					if (toolRefusal != null)
					{
						builder2.OpenElement(42, "div");
						builder2.AddAttribute(43, "class", "vl-notice vl-notice-bar");
						builder2.OpenElement(44, "span");
						builder2.AddContent(45, toolRefusal);
						builder2.CloseElement();
						builder2.AddMarkupContent(46, "\r\n                    ");
						builder2.OpenElement(47, "button");
						builder2.AddAttribute(48, "class", "vl-primary");
						builder2.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
						{
							Nav.NavigateTo("project");
						}));
						builder2.AddContent(50, "Open project page");
						builder2.CloseElement();
						builder2.CloseElement();
					}
				}
				builder2.OpenElement(51, "div");
				builder2.AddAttribute(52, "class", "vl-editor-body");
				builder2.OpenElement(53, "aside");
				builder2.AddAttribute(54, "class", "vl-editor-left");
				builder2.OpenComponent<ToolBar>(55);
				builder2.CloseComponent();
				builder2.CloseElement();
				builder2.AddMarkupContent(56, "\r\n\r\n                ");
				builder2.OpenElement(57, "div");
				builder2.AddAttribute(58, "class", "vl-editor-stage");
				// These handlers are EventCallbacks bound to this page, so each one is followed by
				// a re-render that applies the updated zoom and pan in the wrapper's transform.
				builder2.AddAttribute(59, "onwheel", EventCallback.Factory.Create<WheelEventArgs>(this, OnWheel));
				builder2.AddAttribute(60, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnStagePointerDown));
				builder2.AddAttribute(61, "onpointermove", EventCallback.Factory.Create<PointerEventArgs>(this, OnStagePointerMove));
				builder2.AddAttribute(62, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, OnStagePointerUp));
				builder2.AddElementReferenceCapture(63, delegate(ElementReference value)
				{
					_stageEl = value;
				});
				builder2.OpenElement(64, "div");
				builder2.AddAttribute(65, "class", "vl-video-wrapper");
				// Translate comes before scale, and both use the invariant culture so the CSS
				// always has a dot as the decimal separator; pan (12.5, -3) with zoom 0.75 gives
				// translate(12.5px, -3px) scale(0.75).
				builder2.AddAttribute(66, "style", "transform: translate(" + Px(_state.PanX) + ", " + Px(_state.PanY) + ") scale(" + _state.Zoom.ToString("0.####", CultureInfo.InvariantCulture) + "); transform-origin: center center;");
				builder2.AddElementReferenceCapture(67, delegate(ElementReference value)
				{
					_wrapperEl = value;
				});
				builder2.OpenComponent<VideoPlayer>(68);
				builder2.AddComponentParameter(69, "Src", MediaUrls.GetMediaUrl(_state.Video.MediaRelativePath));
				builder2.CloseComponent();
				builder2.AddMarkupContent(70, "\r\n                        ");
				builder2.OpenComponent<AnnotationCanvas>(71);
				builder2.CloseComponent();
				builder2.CloseElement();
				builder2.CloseElement();
				builder2.AddMarkupContent(72, "\r\n\r\n                ");
				builder2.OpenElement(73, "aside");
				builder2.AddAttribute(74, "class", "vl-editor-right");
				builder2.OpenComponent<ObjectListPanel>(75);
				builder2.CloseComponent();
				builder2.CloseElement();
				builder2.CloseElement();
				builder2.AddMarkupContent(76, "\r\n\r\n            ");
				builder2.OpenElement(77, "footer");
				builder2.AddAttribute(78, "class", "vl-editor-footer");
				builder2.OpenComponent<Timeline>(79);
				builder2.CloseComponent();
				builder2.AddMarkupContent(80, "\r\n                ");
				builder2.OpenComponent<PlaybackControls>(81);
				builder2.CloseComponent();
				builder2.CloseElement();
				builder2.CloseElement();
			});
			builder.CloseComponent();
		}
		if (_upgradeShown)
		{
			builder.OpenComponent<UpgradeDialog>(82);
			builder.AddComponentParameter(83, "Feature", _upgradeFeature);
			builder.AddComponentParameter(84, "Reason", _upgradeReason);
			builder.AddComponentParameter(85, "OnClose", EventCallback.Factory.Create(this, () =>
			{
				_upgradeShown = false;
			}));
			builder.CloseComponent();
		}
	}

	/// <summary>
	/// The first render imports both modules and calls init with a .NET reference, so globalKeys.js
	/// can call OnGlobalKeyJs. Later renders hook FitHandler into the state and fit once per loaded
	/// video, and only after the state reports MediaReady.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (firstRender)
		{
			_keysModule = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/VisualLabelling.UI/js/globalKeys.js");
			_selfRef = DotNetObjectReference.Create(this);
			await _keysModule.InvokeVoidAsync("init", _selfRef);
			_canvasModule = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/VisualLabelling.UI/js/canvas.js");
		}
		if (_state != null)
		{
			if (_state.FitHandler == null)
			{
				// Gives the state a way to run FitToStageAsync; it is assigned only when none is
				// set yet.
				_state.FitHandler = FitToStageAsync;
			}
			if (!_fitted && _state.MediaReady)
			{
				// _fitted is set before the await, so a render that happens during the JS call
				// cannot start a second fit.
				_fitted = true;
				await FitToStageAsync();
			}
		}
	}

	/// <summary>
	/// Asks canvas.js for a scale from the stage and wrapper elements, passing 32 as the third
	/// argument, and applies it with the pan reset to zero. A result of zero or less, or a missing
	/// module or state, leaves zoom and pan unchanged.
	/// </summary>
	private async Task FitToStageAsync()
	{
		if (_canvasModule != null && _state != null)
		{
			double scale = await _canvasModule.InvokeAsync<double>("fitScale", _stageEl, _wrapperEl, 32);
			if (scale > 0.0)
			{
				_state.SetZoomPan(scale, 0.0, 0.0);
			}
		}
	}

	/// <summary>
	/// Called from globalKeys.js through _selfRef. Ctrl combinations for undo, redo, copy, paste,
	/// duplicate and select all return early; every other key, including unlisted Ctrl
	/// combinations, reaches the plain-key switch, so Ctrl+V pastes while V alone picks the
	/// keypoint tool.
	/// </summary>
	[JSInvokable]
	public async Task OnGlobalKeyJs(string key, bool shift, bool ctrl)
	{
		if (_state == null)
		{
			return;
		}
		if (ctrl)
		{
			switch (key)
			{
				case "Z":
				case "z":
				{
					// Ctrl+Shift+Z redoes, the same as Ctrl+Y.
					if (shift)
					{
						await _state.RedoAsync();
					}
					else
					{
						await _state.UndoAsync();
					}
					return;
				}
				case "Y":
				case "y":
				{
					await _state.RedoAsync();
					return;
				}
				case "C":
				case "c":
				{
					_state.CopySelection();
					return;
				}
				case "V":
				case "v":
				{
					await _state.PasteAsync();
					return;
				}
				case "D":
				case "d":
				{
					await _state.DuplicateSelectionAsync();
					return;
				}
				case "A":
				case "a":
				{
					_state.SelectAll();
					return;
				}
			}
		}
		switch (key)
		{
			case " ":
			{
				await _state.TogglePlayAsync();
				break;
			}
			case "ArrowLeft":
			{
				// Shift steps ten frames instead of one.
				await _state.StepAsync(shift ? -10 : -1);
				break;
			}
			case "ArrowRight":
			{
				await _state.StepAsync(shift ? 10 : 1);
				break;
			}
			case "K":
			case "k":
			{
				await PinKeyframe();
				break;
			}
			case "Backspace":
			case "Delete":
			{
				await DeleteKeyframeAtCurrentFrame();
				break;
			}
			case "Escape":
			case "Enter":
			{
				// Escape and Enter are passed on to the state rather than handled here.
				_state.NotifyKey(key);
				break;
			}
			case ",":
			case "<":
			{
				await JumpToKeyframe(-1);
				break;
			}
			case ".":
			case ">":
			{
				await JumpToKeyframe(1);
				break;
			}
			case "S":
			case "s":
			{
				_state.SetTool(EditorTool.Select);
				break;
			}
			case "B":
			case "b":
			{
				_state.SetTool(EditorTool.Box);
				break;
			}
			case "P":
			case "p":
			{
				_state.SetTool(EditorTool.Polygon);
				break;
			}
			case "V":
			case "v":
			{
				_state.SetTool(EditorTool.Keypoints);
				break;
			}
			default:
			{
				// Keys '1' to '9' select labels 0 to 8; for example '3' minus '1' gives index 2.
				// '0' and any longer key name are ignored.
				if (key.Length == 1)
				{
					char c = key[0];
					if (c >= '1' && c <= '9')
					{
						SelectLabelByIndex(c - '1');
					}
				}

				break;
			}
		}
	}

	/// <summary>
	/// Turns the interpolated annotation of the selected track at the current frame into a real
	/// keyframe with the same geometry. It does nothing when no track is selected, when annotating
	/// is refused, when the frame has no effective annotation, or when that frame is already a
	/// keyframe.
	/// </summary>
	private async Task PinKeyframe()
	{
		if (_state?.SelectedTrackId is not int trackId)
		{
			return;
		}
		TrackedObject? track = _state.Annotations.FindTrack(trackId);
		// The track check comes first, so EnsureCanAnnotate is consulted only for a track that
		// exists.
		if (track == null || !_state.EnsureCanAnnotate())
		{
			return;
		}
		EffectiveAnnotation? eff = InterpolationEngine.GetEffective(track, _state.CurrentFrame);
		if (eff != null && !eff.IsKeyframe)
		{
			await _state.Annotations.UpsertKeyframeAsync(track, _state.CurrentFrame, eff.Geometry);
		}
	}

	/// <summary>
	/// Covers every selected track, deleting only where a keyframe sits exactly on the current
	/// frame; tracks without one there are skipped.
	/// </summary>
	private async Task DeleteKeyframeAtCurrentFrame()
	{
		if (_state == null || !_state.EnsureCanAnnotate())
		{
			return;
		}
		foreach (TrackedObject track in _state.SelectedTracks())
		{
			if (track.Keyframes.Any(k => k.FrameIndex == _state.CurrentFrame))
			{
				await _state.Annotations.DeleteKeyframeAsync(track, _state.CurrentFrame);
			}
		}
	}

	/// <summary>
	/// Seeks to a neighbouring keyframe of the selected track. For a direction below zero it takes
	/// the last keyframe, in list order, before the current frame; otherwise it takes the first one
	/// after it. With keyframes 10, 20, 30 and current frame 25, back goes to 20 and forward to 30;
	/// at frame 30, forward finds nothing and no seek happens.
	/// </summary>
	private async Task JumpToKeyframe(int direction)
	{
		if (_state?.SelectedTrackId is not int trackId)
		{
			return;
		}
		TrackedObject? track = _state.Annotations.FindTrack(trackId);
		if (track == null)
		{
			return;
		}
		KeyframeAnnotation? target = direction < 0 ? track.Keyframes.Where(k => k.FrameIndex < _state.CurrentFrame).LastOrDefault() : track.Keyframes.FirstOrDefault(k => k.FrameIndex > _state.CurrentFrame);
		if (target != null)
		{
			await _state.SeekToFrameAsync(target.FrameIndex);
		}
	}

	/// <summary>
	/// Out-of-range indices are ignored, so pressing 9 with three labels changes nothing.
	/// </summary>
	private void SelectLabelByIndex(int index)
	{
		if (_state != null && index >= 0 && index < _state.Labels.Count)
		{
			_state.SetSelectedLabel(_state.Labels[index]);
		}
	}

	/// <summary>
	/// Reloads only when the route's VideoId differs from the loaded video, so re-renders with the
	/// same parameter keep the existing state. The old state is detached first but stays displayed
	/// until the new one is fully loaded. An unknown id sends the user back to the project page.
	/// </summary>
	protected override async Task OnParametersSetAsync()
	{
		if (Projects.Current == null)
		{
			return;
		}
		if (_state?.Video.Id == VideoId)
		{
			return;
		}
		Detach();
		Video? video = await Videos.GetVideoAsync(VideoId);
		if (video == null)
		{
			Nav.NavigateTo("project");
			return;
		}
		EditorState state = new EditorState(video)
		{
			Limits = License.Limits
		};
		// Labels and annotations are loaded before the state is published, and the first label, if
		// any, is preselected.
		state.Labels = await Labels.GetLabelsAsync();
		state.Annotations = new AnnotationSession(Annotations, video.Id);
		await state.Annotations.LoadAsync();
		// Subscribed after LoadAsync, so nothing raised during the initial load reaches the state
		// through this handler.
		state.Annotations.Changed += state.NotifyAnnotationsChanged;
		if (state.Labels.Count > 0)
		{
			state.SetSelectedLabel(state.Labels[0]);
		}
		// The page's handlers are attached only after _state is assigned; Detach removes these two
		// and the session subscription above.
		_state = state;
		_state.Changed += OnEditorChanged;
		_state.UpgradeRequested += OnUpgradeRequested;
		_fitted = false;
	}

	private void OnEditorChanged()
	{
		_ = InvokeAsync(StateHasChanged);
	}

	private void OnWheel(WheelEventArgs e)
	{
		if (_state != null)
		{
			// The zoom factor is exponential in the wheel delta, for example DeltaY 100 gives
			// about 0.861 (zoom out) and DeltaY -100 gives about 1.162, while the pan offset is
			// kept.
			double factor = Math.Pow(1.0015, -e.DeltaY);
			_state.SetZoomPan(_state.Zoom * factor, _state.PanX, _state.PanY);
		}
	}

	private void OnStagePointerDown(PointerEventArgs e)
	{
		// Button 1 is the middle button in pointer events, so only a middle-button press starts a
		// pan.
		if (e.Button == 1 && _state != null)
		{
			_panning = true;
			_panStart = (e.ClientX, e.ClientY);
			_panOrigin = (_state.PanX, _state.PanY);
		}
	}

	private void OnStagePointerMove(PointerEventArgs e)
	{
		if (_panning && _state != null)
		{
			// New pan is the origin plus the pointer's travel, for example a press at (100, 50)
			// with pan (10, 0) and a move to (130, 40) gives pan (40, -10).
			_state.SetZoomPan(_state.Zoom, _panOrigin.X + (e.ClientX - _panStart.X), _panOrigin.Y + (e.ClientY - _panStart.Y));
		}
	}

	private void OnStagePointerUp(PointerEventArgs e)
	{
		// Ends the drag on release of any button.
		_panning = false;
	}

	/// <summary>
	/// Formats to at most two decimals with the invariant culture, so 3 becomes 3px and 0.126
	/// becomes 0.13px.
	/// </summary>
	private static string Px(double value)
	{
		return value.ToString("0.##", CultureInfo.InvariantCulture) + "px";
	}

	/// <summary>
	/// Unhooks the page and session handlers from the current state but leaves _state set, so it
	/// stays displayed until it is replaced.
	/// </summary>
	private void Detach()
	{
		if (_state != null)
		{
			_state.Changed -= OnEditorChanged;
			_state.UpgradeRequested -= OnUpgradeRequested;
			_state.Annotations.Changed -= _state.NotifyAnnotationsChanged;
		}
	}

	/// <summary>
	/// Unhooks the state, releases the .NET handle, and lets globalKeys.js run its dispose before
	/// both modules are freed. JSDisconnectedException is swallowed because the JS side may already
	/// be gone when the page is torn down.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		Detach();
		_selfRef?.Dispose();
		try
		{
			if (_keysModule != null)
			{
				await _keysModule.InvokeVoidAsync("dispose");
				await _keysModule.DisposeAsync();
			}
			if (_canvasModule != null)
			{
				await _canvasModule.DisposeAsync();
			}
		}
		catch (JSDisconnectedException)
		{
		}
	}
}

/*
 * Renders the start page through a hand-built render tree: a brand header, the current license
 * tier with the free limits, buttons to create or open a project, and the list of recently used
 * projects. On initialization it subscribes to license changes and then either redirects to the
 * project that is already open or loads the recent list, and Dispose removes the subscription.
 * Creating and opening both go through the project manager and then navigate to the project page.
 * A TierLimitException opens the upgrade dialog, and any other exception becomes a dismissable
 * error line. The free-tier slot check keeps the new-project form closed once the recent list has
 * reached the project limit.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VisualLabelling.Core.Abstractions;
using VisualLabelling.Core.Licensing;
using VisualLabelling.Core.Services;
using VisualLabelling.UI.Components;

namespace VisualLabelling.UI.Pages;

[Route("/")]
public class ProjectListPage : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ILicenseService License { get; set; } = default!;
    [Inject] private IFileDialogService Dialogs { get; set; } = default!;
    [Inject] private RecentProjectsService Recents { get; set; } = default!;
    [Inject] private IProjectManager Projects { get; set; } = default!;

    /// <summary>
    /// Snapshot of the recent-projects service, reloaded after every removal; its count drives
    /// SlotIsFull, so it must be refreshed whenever entries change.
    /// </summary>
    private List<RecentProject> _recents = new();
    /// <summary>
    /// Switches the actions area between the New and Open buttons and the inline name form.
    /// </summary>
    private bool _showNewForm;
    private string? _error;
    private string _newName = "";

    /// <summary>
    /// The dialog renders when either a feature is set or _upgradeShown is true, so the "What is in
    /// Pro?" button can open it with no feature at all.
    /// </summary>
    private ProFeature? _upgradeFeature;
    private string? _upgradeReason;
    private bool _upgradeShown;

    /// <summary>How much of a video a free project can annotate.</summary>
    private static int FreeSeconds => (int)TierLimits.Free.MaxAnnotatableSeconds;

    /// <summary>
    /// True when a free project already exists and another one cannot be
    /// opened until the first is removed.
    /// </summary>
    private bool SlotIsFull => !License.IsPro && _recents.Count >= License.Limits.MaxProjects;

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can diff frames; the numbers
    /// 72 to 89 repeat for every recent item, and new elements need their own unique, increasing
    /// numbers rather than computed ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "AnnotateIX")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "vl-home");

        // Hero
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "vl-home-hero");
        builder.OpenComponent<BrandLogo>(8);
        builder.AddComponentParameter(9, "Size", 48);
        builder.CloseComponent();
        builder.AddMarkupContent(10, " ");
        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "vl-home-tagline");
        builder.AddContent(13, "Annotate video for object detection, segmentation and pose — export YOLO training data.");
        builder.CloseElement();
        builder.CloseElement();

        // Tier
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "vl-home-tier");
        builder.OpenElement(16, "a");
        // On the free tier the null concatenates as an empty string, leaving only the base class.
        builder.AddAttribute(17, "class", "vl-tier-chip " + (License.IsPro ? "vl-tier-chip-pro" : null));
        builder.AddAttribute(18, "href", "license");
        builder.AddContent(19, License.IsPro ? "PRO" : "FREE");
        builder.CloseElement();
        if (!License.IsPro)
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "vl-dim");
            // The free limits are read from TierLimits.Free rather than License.Limits; this block
            // only renders when the license is not Pro.
            builder.AddContent(22, TierLimits.Free.MaxProjects);
            builder.AddContent(23, " project · ");
            builder.AddContent(24, TierLimits.Free.MaxLabels);
            builder.AddContent(25, " label · first ");
            builder.AddContent(26, FreeSeconds);
            builder.AddContent(27, " seconds of each video");
            builder.CloseElement();
            builder.AddMarkupContent(28, " ");
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "class", "vl-link-btn");
            builder.AddAttribute(31, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowUpgrade(null, null)));
            builder.AddContent(32, "What is in Pro?");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Error
        if (_error != null)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "vl-error");
            builder.AddAttribute(35, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { _error = null; }));
            builder.AddContent(36, _error);
            builder.CloseElement();
        }

        // Actions
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "vl-home-actions");
        if (!_showNewForm)
        {
            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "class", "vl-primary");
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartNewProject));
            builder.AddContent(42, "New Project");
            builder.CloseElement();
            builder.AddMarkupContent(43, " ");
            builder.OpenElement(44, "button");
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenExisting));
            builder.AddContent(46, "Open Project…");
            builder.CloseElement();
            // New Project stays clickable while the badge shows; StartNewProject then opens the
            // upgrade dialog instead of the form.
            if (SlotIsFull)
            {
                builder.OpenComponent<ProBadge>(47);
                builder.AddComponentParameter(48, "Title", "The free tier keeps one project at a time");
                builder.CloseComponent();
            }
        }
        else
        {
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "vl-new-form");

            builder.OpenElement(51, "input");
            builder.AddAttribute(52, "placeholder", "Project name");
            // Manual two-way binding: the binder writes _newName on every keystroke, so the create
            // button's disabled state updates while typing.
            builder.AddAttribute(53, "value", BindConverter.FormatValue(_newName));
            builder.AddAttribute(54, "oninput",
                EventCallback.Factory.CreateBinder(this, value => _newName = value, _newName));
            // Marks "value" as updated by the browser so the renderer does not overwrite what the
            // user is typing.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(55, " ");

            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "class", "vl-primary");
            // Whitespace-only names keep the button disabled, and CreateNew trims the name before
            // use.
            builder.AddAttribute(58, "disabled", string.IsNullOrWhiteSpace(_newName));
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNew));
            builder.AddContent(60, "Choose folder & create");
            builder.CloseElement();
            builder.AddMarkupContent(61, " ");

            builder.OpenElement(62, "button");
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _showNewForm = false;
                _error = null;
            }));
            builder.AddContent(64, "Cancel");
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        // Recent projects
        builder.OpenElement(65, "h2");
        builder.AddContent(66, "Recent projects");
        builder.CloseElement();
        if (_recents.Count == 0)
        {
            builder.OpenElement(67, "p");
            builder.AddAttribute(68, "class", "vl-dim");
            builder.AddContent(69, "No recent projects.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(70, "ul");
            builder.AddAttribute(71, "class", "vl-recent-list");
            foreach (var recent in _recents)
            {
                builder.OpenElement(72, "li");
                builder.AddAttribute(73, "class", "vl-recent-item");

                builder.OpenElement(74, "button");
                builder.AddAttribute(75, "class", "vl-recent");
                builder.AddAttribute(76, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenRecent(recent)));
                builder.OpenElement(77, "span");
                builder.AddAttribute(78, "class", "vl-recent-name");
                builder.AddContent(79, recent.Name);
                builder.CloseElement();
                builder.AddMarkupContent(80, " ");
                builder.OpenElement(81, "span");
                builder.AddAttribute(82, "class", "vl-dim");
                builder.AddContent(83, recent.DbPath);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(84, " ");

                builder.OpenElement(85, "button");
                builder.AddAttribute(86, "class", "vl-danger-btn vl-recent-remove");
                builder.AddAttribute(87, "title", "Remove from AnnotateIX (the files on disk are left alone)");
                builder.AddAttribute(88, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveRecent(recent)));
                builder.AddContent(89, "✕");
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            if (SlotIsFull)
            {
                builder.OpenElement(90, "p");
                builder.AddAttribute(91, "class", "vl-dim vl-slot-note");
                builder.AddContent(92, "The free tier keeps ");
                builder.AddContent(93, TierLimits.Free.MaxProjects);
                builder.AddContent(94, " project at a time. Remove it above to start another, or ");
                builder.OpenElement(95, "a");
                builder.AddAttribute(96, "href", "license");
                builder.AddContent(97, "upgrade to Pro");
                builder.CloseElement();
                builder.AddContent(98, " for unlimited projects.");
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // Upgrade dialog
        if (_upgradeFeature.HasValue || _upgradeShown)
        {
            // Mounted only while open; OnClose routes to CloseUpgrade, which clears all three
            // upgrade fields.
            builder.OpenComponent<UpgradeDialog>(99);
            builder.AddComponentParameter(100, "Feature", _upgradeFeature);
            builder.AddComponentParameter(101, "Reason", _upgradeReason);
            builder.AddComponentParameter(102, "OnClose", EventCallback.Factory.Create(this, CloseUpgrade));
            builder.CloseComponent();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the redirect check, so Dispose's unsubscribe always has a matching
        // subscription even when the page leaves at once.
        License.Changed += OnLicenseChanged;

        // When a project is already open, the page sends the user straight to it, in place of this
        // page in the history so that Back does not come here again. It skips loading recents
        // because the page is being left.
        if (Projects.Current is not null)
        {
            Nav.NavigateTo("project", replace: true);
            return;
        }

        // Reached only when no project is open.
        _recents = await Recents.GetAsync();
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher whichever thread raises
    /// Changed; the returned task is discarded.
    /// </summary>
    private void OnLicenseChanged() => InvokeAsync(StateHasChanged);

    private void StartNewProject()
    {
        _error = null;
        // Example: if MaxProjects were 1 and one recent entry exists, 1 >= 1 makes the slot full
        // and the dialog shows "The free tier keeps 1 project at a time."
        if (SlotIsFull)
        {
            ShowUpgrade(
                ProFeature.MultipleProjects,
                $"The free tier keeps {License.Limits.MaxProjects} project at a time.");
            return;
        }
        _showNewForm = true;
    }

    private async Task CreateNew()
    {
        _error = null;

        // A cancelled picker returns null; the form stays open with no error.
        var parent = await Dialogs.PickFolderAsync("Choose the folder the project will be created in");
        if (parent is null)
            return;

        // TierLimitException is caught before the general Exception clause, which would otherwise
        // take it and show a plain error instead of the upgrade dialog.
        try
        {
            await Projects.CreateAsync(parent, _newName.Trim());
            // Navigates only after creation succeeds, and unlike the initial redirect it keeps
            // this page in the history.
            Nav.NavigateTo("project", replace: false);
        }
        catch (TierLimitException tier)
        {
            ShowUpgrade(tier.Feature, tier.Message);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    private async Task OpenExisting()
    {
        _error = null;

        // The filter lists description|pattern pairs; the first pair matches only files named
        // exactly project.db.
        var dbPath = await Dialogs.PickOpenFileAsync(
            "Open an AnnotateIX project",
            "AnnotateIX project (project.db)|project.db|" +
            "SQLite database (*.db)|*.db");

        if (dbPath is null)
            return;

        // A null result means the picker was cancelled, so nothing opens.
        await OpenPath(dbPath);
    }

    private async Task OpenRecent(RecentProject recent)
    {
        // A missing file drops the entry from the recent list and reloads it, which can also free
        // the free-tier slot.
        if (!File.Exists(recent.DbPath))
        {
            _error = "Project file no longer exists: " + recent.DbPath;
            await Recents.RemoveAsync(recent.DbPath);
            _recents = await Recents.GetAsync();
            return;
        }
        await OpenPath(recent.DbPath);
    }

    private async Task RemoveRecent(RecentProject recent)
    {
        // Only forgets the entry in the recent list; the project files are left on disk. Reloading
        // from the service keeps _recents matching what it stores.
        await Recents.RemoveAsync(recent.DbPath);
        _recents = await Recents.GetAsync();
    }

    /// <summary>
    /// Shared by OpenExisting and OpenRecent, with the same error handling as CreateNew.
    /// </summary>
    private async Task OpenPath(string dbPath)
    {
        try
        {
            await Projects.OpenAsync(dbPath);
            Nav.NavigateTo("project", replace: false);
        }
        catch (TierLimitException tier)
        {
            ShowUpgrade(tier.Feature, tier.Message);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    private void ShowUpgrade(ProFeature? feature, string? reason)
    {
        // The "What is in Pro?" button passes nulls here, so the dialog opens without a specific
        // feature or reason.
        _upgradeFeature = feature;
        _upgradeReason = reason;
        _upgradeShown = true;
    }

    private void CloseUpgrade()
    {
        // All three fields are reset because the render condition also checks
        // _upgradeFeature.HasValue; clearing only the flag would leave the dialog open.
        _upgradeShown = false;
        _upgradeFeature = null;
        _upgradeReason = null;
    }

    public void Dispose()
    {
        // Without this the license service would keep a reference to the disposed page and keep
        // asking it to re-render.
        License.Changed -= OnLicenseChanged;
    }
}

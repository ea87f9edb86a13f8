/*
 * Covers the shell around the pages: the EULA gate in AppRoot, the legal documents, routing of
 * unknown paths and the licence page's activation and deactivation. State that the components
 * read, such as t.Eula.IsAccepted or the licence tier and key, is set before rendering. Host
 * shutdown requests are counted on t.Host.Shutdowns.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using VisualLabelling.Tests.Support;
using VisualLabelling.UI;
using VisualLabelling.UI.Pages;

namespace VisualLabelling.Tests.UI;

public class ShellTests
{
    [Fact]
    public async Task Eula_gate_shows_both_documents_accept_records_it_and_decline_shuts_down()
    {
        await using var t = new UiTest();
        // With the EULA unaccepted, AppRoot shows the gate overlay over the app.
        t.Eula.IsAccepted = false;
        var app = t.Ui.Render<AppRoot>();

        Assert.Contains("<h1>End User Licence Agreement</h1>", app.Find(".vl-eula-body").InnerHtml);
        // The second tab shows the privacy policy; accept stays disabled until the checkbox is
        // ticked.
        app.FindAll(".vl-eula-tabs button")[1].Click();
        Assert.Contains("<h1>Privacy Policy</h1>", app.Find(".vl-eula-body").InnerHtml);
        Assert.True(app.Find(".vl-upgrade-actions button.vl-primary").HasAttribute("disabled"));

        // Declining asks the host to shut down once, but the overlay stays rendered, so the test
        // can still accept afterwards.
        app.Find(".vl-upgrade-actions button:not(.vl-primary)").Click();
        Assert.Equal(1, t.Host.Shutdowns);

        app.Find(".vl-eula-accept input").Change(true);
        app.Find(".vl-upgrade-actions button.vl-primary").Click();
        Assert.True(t.Eula.IsAccepted);
        Assert.Empty(app.FindAll(".vl-eula-overlay"));
        // The home content appears only after the gate closes, so the test waits for it.
        app.WaitForAssertion(() => Assert.Contains("Recent projects", app.Markup));
    }

    [Fact]
    public async Task Legal_pages_render_the_documents_and_unknown_routes_show_not_found()
    {
        await using var t = new UiTest();
        // The Document parameter picks which legal text the page renders.
        var privacy = t.Ui.Render<LegalPage>(p => p.Add(l => l.Document, "privacy"));
        var html = privacy.Find("article.vl-legal").InnerHtml;
        Assert.Contains("<h1>Privacy Policy</h1>", html);
        Assert.Contains("<li><strong>Activation</strong> sends the licence key, a hashed machine id", html);

        var eula = t.Ui.Render<LegalPage>(p => p.Add(l => l.Document, "eula"));
        Assert.Contains("<li>one label per project,</li>", eula.Find("article.vl-legal").InnerHtml);

        // Navigating to an unknown relative route before rendering AppRoot makes the router show
        // its not-found content.
        t.Ui.Services.GetRequiredService<NavigationManager>().NavigateTo("nowhere");
        var app = t.Ui.Render<AppRoot>();
        Assert.Equal("Page not found.", app.Find(".vl-notfound").TextContent);
    }

    [Fact]
    public async Task Licence_page_reports_a_refused_activation_and_refuses_an_empty_key()
    {
        await using var t = new UiTest();
        var page = t.Ui.Render<LicensePage>();
        var activate = () => page.Find(".vl-activate-row button.vl-primary");

        // A key of only spaces keeps the activate button disabled.
        page.Find(".vl-activate-row input").Input("   ");
        Assert.True(activate().HasAttribute("disabled"));

        page.Find(".vl-activate-row input").Input("ABCD-1234-EFGH");
        // The test environment refuses activation; the page shows an error, keeps the typed key
        // and stays on FREE.
        await activate().ClickAsync(new());
        Assert.Equal("Activation failed.", page.Find(".vl-error").TextContent);
        Assert.Equal("ABCD-1234-EFGH", page.Find(".vl-activate-row input").GetAttribute("value"));
        Assert.Equal("FREE", page.Find(".vl-tier-chip").TextContent);
    }

    [Fact]
    public async Task Licence_page_shows_a_pro_licence_masked_and_deactivates_it()
    {
        await using var t = new UiTest();
        (t.Env.License.Tier, t.Env.License.LicenseKey) = (VisualLabelling.Core.Licensing.LicenseTier.Pro, "ABCD-EFGH-IJKL-MNOP");
        // Tier and key are set before rendering because the page reads them when it renders.
        var page = t.Ui.Render<LicensePage>();

        // The key is shown as its first and last four characters joined by an ellipsis:
        // ABCD-EFGH-IJKL-MNOP becomes ABCD…MNOP.
        Assert.Equal(["ABCD…MNOP", "Pro", "Never (perpetual)", "not yet"], page.FindAll(".vl-detail-list dd").Take(4).Select(d => d.TextContent));
        Assert.EndsWith(" · 0123456789ab…", page.FindAll(".vl-detail-list dd")[4].TextContent);

        // Deactivating drops the page back to FREE and brings back the activation input.
        await page.Find("button.vl-danger-btn").ClickAsync(new());
        Assert.Equal("This device has been deactivated.", page.Find(".vl-progress").TextContent);
        Assert.Equal("FREE", page.Find(".vl-tier-chip").TextContent);
        Assert.NotEmpty(page.FindAll(".vl-activate-row input"));
    }
}

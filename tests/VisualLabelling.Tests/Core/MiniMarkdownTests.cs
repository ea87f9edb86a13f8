/*
 * Converts a short Markdown string to HTML and compares the whole result with the expected output
 * in one assertion.
 */
using VisualLabelling.Core.Text;

namespace VisualLabelling.Tests.Core;

public class MiniMarkdownTests
{
    [Fact]
    public void Headings_paragraphs_lists_and_inline_marks_become_html_with_the_text_escaped()
    {
        var html = MiniMarkdown.ToHtml(
            "## Terms & <b>rules</b>\r\n\r\nA **bold** and *italic* line\nthat goes on, see [the site](https://example.org/a_b_c) or snake_case_name.\n" +
            "- one\n- _two_\n1. first\n\nEnd.");

        // Raw HTML and & are escaped, CRLF and LF both end lines, a single newline joins lines
        // with a space, underscores inside words and URLs stay literal, and a numbered item after
        // bullets opens a new list.
        Assert.Equal(
            "<h2>Terms &amp; &lt;b&gt;rules&lt;/b&gt;</h2>\n" +
            "<p>A <strong>bold</strong> and <em>italic</em> line that goes on, see <a href=\"https://example.org/a_b_c\">the site</a> or snake_case_name.</p>\n" +
            "<ul>\n<li>one</li>\n<li><em>two</em></li>\n</ul>\n" +
            "<ol>\n<li>first</li>\n</ol>\n" +
            "<p>End.</p>\n",
            html);
    }
}

using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace VisualLabelling.Core.Text;

/// <summary>
/// The small part of Markdown the legal documents use, turned into HTML: headings, paragraphs,
/// bulleted and numbered lists, bold, italic and links. All text is HTML-escaped first.
/// </summary>
public static partial class MiniMarkdown
{
    public static string ToHtml(string markdown)
    {
        var html = new StringBuilder();
        var paragraph = new List<string>();
        string? list = null;

        void Flush()
        {
            if (paragraph.Count > 0) html.Append("<p>").Append(Inline(string.Join(" ", paragraph))).Append("</p>\n");
            paragraph.Clear();
            if (list is not null) html.Append("</").Append(list).Append(">\n");
            list = null;
        }

        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) { Flush(); continue; }

            var heading = HeadingPattern().Match(line);
            var item = ItemPattern().Match(line);
            if (heading.Success)
            {
                Flush();
                int level = heading.Groups[1].Length;
                html.Append($"<h{level}>").Append(Inline(heading.Groups[2].Value)).Append($"</h{level}>\n");
            }
            else if (item.Success)
            {
                var kind = char.IsDigit(item.Groups[1].Value[0]) ? "ol" : "ul";
                if (paragraph.Count > 0 || list != kind) Flush();
                if (list is null) html.Append('<').Append(list = kind).Append(">\n");
                html.Append("<li>").Append(Inline(item.Groups[2].Value)).Append("</li>\n");
            }
            else
            {
                if (list is not null) Flush();
                paragraph.Add(line);
            }
        }
        Flush();
        return html.ToString();
    }

    private static string Inline(string text)
    {
        var escaped = WebUtility.HtmlEncode(text);
        escaped = LinkPattern().Replace(escaped, "<a href=\"$2\">$1</a>");
        escaped = BoldPattern().Replace(escaped, "<strong>$1</strong>");
        return ItalicPattern().Replace(escaped, "<em>$2</em>");
    }

    [GeneratedRegex(@"^(#{1,6})\s+(.*)$")] private static partial Regex HeadingPattern();
    [GeneratedRegex(@"^([-*+]|\d+\.)\s+(.*)$")] private static partial Regex ItemPattern();
    [GeneratedRegex(@"\[([^\]]+)\]\(([^)\s]+)\)")] private static partial Regex LinkPattern();
    [GeneratedRegex(@"\*\*(.+?)\*\*")] private static partial Regex BoldPattern();
    // Not inside a word, so snake_case names and link addresses keep their underscores.
    [GeneratedRegex(@"(?<![\w/])(\*|_)(?!\s)(.+?)(?<!\s)\1(?!\w)")] private static partial Regex ItalicPattern();
}

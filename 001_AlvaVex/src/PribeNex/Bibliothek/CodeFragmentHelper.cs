/*
 * Builds one self-contained HTML page from a list of code fragments and writes it to a file.
 * GenerateHtmlFile first collects the distinct categories and tags to fill two dropdowns. It then
 * writes one block per fragment, and ConvertDescription turns in-page markdown links in each
 * description into anchors that call the page's scrollToFragment script. The embedded script
 * filters those blocks in the browser by free text, category and tag, reading values back out of
 * the written markup. The element order and structure written here must therefore stay in step
 * with the selectors in the script.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace PribeNex.Bibliothek
{
    public static class CodeFragmentHelper
    {
        /// <summary>
        /// Tags and Description must be non-null on every fragment, because Split, ToLower and
        /// Regex.Matches are called on them. Fragments are written in list order.
        /// </summary>
        public static void GenerateHtmlFile(List<CodeFragment> codeFragments, string outputFile)
        {
            var htmlBuilder = new StringBuilder();

            // Erstelle eine Liste aller verfügbaren Tags
            var allTags = codeFragments.SelectMany(fragment => fragment.Tags.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)).Distinct();

            // Erstelle eine Liste aller verfügbaren Kategorien
            var allCategories = codeFragments.Select(fragment => fragment.Category).Where(category => !string.IsNullOrEmpty(category)).Distinct().OrderBy(category => category);

            // HTML-Header
            htmlBuilder.AppendLine("<!DOCTYPE html>");
            htmlBuilder.AppendLine("<html lang=\"en\">");
            htmlBuilder.AppendLine("<head>");
            htmlBuilder.AppendLine("    <title>AlvaVex</title>");
            htmlBuilder.AppendLine("    <style>");
            htmlBuilder.AppendLine("        body {");
            htmlBuilder.AppendLine("            font-family: Arial, sans-serif;");
            htmlBuilder.AppendLine("        }");
            htmlBuilder.AppendLine("        .code-fragment {");
            htmlBuilder.AppendLine("            border: 1px solid #ddd;");
            htmlBuilder.AppendLine("            padding: 15px;");
            htmlBuilder.AppendLine("            margin-bottom: 20px;");
            htmlBuilder.AppendLine("        }");
            htmlBuilder.AppendLine("        .meta {");
            htmlBuilder.AppendLine("            font-size: 0.9em;");
            htmlBuilder.AppendLine("            color: #666;");
            htmlBuilder.AppendLine("        }");
            htmlBuilder.AppendLine("        pre {");
            htmlBuilder.AppendLine("            background-color: #f5f5f5;");
            htmlBuilder.AppendLine("            padding: 10px;");
            htmlBuilder.AppendLine("            overflow-x: auto;");
            htmlBuilder.AppendLine("        }");
            htmlBuilder.AppendLine("        .header {");
            htmlBuilder.AppendLine("            text-align: center;");
            htmlBuilder.AppendLine("            margin-bottom: 20px;");
            htmlBuilder.AppendLine("        }");
            htmlBuilder.AppendLine("        .filter {");
            htmlBuilder.AppendLine("            display: flex;");
            htmlBuilder.AppendLine("            justify-content: center;");
            htmlBuilder.AppendLine("            gap: 20px;");
            htmlBuilder.AppendLine("            margin-bottom: 20px;");
            htmlBuilder.AppendLine("        }");
            htmlBuilder.AppendLine("        #searchInput {");
            htmlBuilder.AppendLine("            margin-right: 20px;");
            htmlBuilder.AppendLine("        }");
            htmlBuilder.AppendLine("    </style>");
            htmlBuilder.AppendLine("</head>");
            htmlBuilder.AppendLine("<body>");
            htmlBuilder.AppendLine("    <div style=\"max-width: 1000px; margin: auto;\">");
            htmlBuilder.AppendLine("        <div class=\"header\">");
            htmlBuilder.AppendLine("            <h1>AlvaVex</h1>");
            // The stamp is the local time when the page is generated, not any fragment's date.
            htmlBuilder.AppendLine($"            <p>Erstellt von Jonas am {DateTime.Now:dd.MM.yyyy HH:mm}</p>");
            htmlBuilder.AppendLine("        </div>");
            htmlBuilder.AppendLine("        <div class=\"filter\">");
            htmlBuilder.AppendLine("            <input type=\"text\" id=\"searchInput\" placeholder=\"Suche...\">");
            htmlBuilder.AppendLine("            <label for=\"categoryFilter\">Alle Kategorien</label>");
            htmlBuilder.AppendLine("            <select id=\"categoryFilter\">");
            // The empty value is falsy in filterFragments, so choosing this option turns the
            // category test off.
            htmlBuilder.AppendLine("                <option value=\"\">⭕ Alle Kategorien</option>");
            foreach (var category in allCategories)
            {
                htmlBuilder.AppendLine($"                <option value=\"{WebUtility.HtmlEncode(category)}\">{WebUtility.HtmlEncode(category)}</option>");
            }
            htmlBuilder.AppendLine("            </select>");
            htmlBuilder.AppendLine("            <label for=\"tagFilter\">Tags:</label>");
            htmlBuilder.AppendLine("            <select id=\"tagFilter\">");
            // As with categories, the empty value disables the tag test in filterFragments; it
            // does not select fragments that lack tags.
            htmlBuilder.AppendLine("                <option value=\"\">-- Ohne Tag --</option>");
            foreach (var tag in allTags)
            {
                // Option values keep their original case; the script lowercases both the selected
                // value and data-tags before comparing.
                htmlBuilder.AppendLine($"                <option value=\"{WebUtility.HtmlEncode(tag)}\">{WebUtility.HtmlEncode(tag)}</option>");
            }
            htmlBuilder.AppendLine("            </select>");
            htmlBuilder.AppendLine("        </div>");

            // HTML-Inhalt
            foreach (var fragment in codeFragments)
            {
                // Konvertiere Markdown-Links in HTML-Links, um Navigation zwischen Fragment-Beschreibungen zu ermöglichen
                string convertedDescription = ConvertDescription(fragment.Description);

                // The ID becomes the element id that scrollToFragment looks up, so a description
                // link only scrolls when its target equals a fragment's ID exactly. Tags are
                // lowercased here to line up with the lowercased filter value.
                htmlBuilder.AppendLine($"<div class=\"code-fragment\" id=\"{WebUtility.HtmlEncode(fragment.ID)}\" data-tags=\"{WebUtility.HtmlEncode(fragment.Tags.ToLower())}\">");
                htmlBuilder.AppendLine($"            <h2>{WebUtility.HtmlEncode(fragment.Title)}</h2>");
                // Not encoded again, because ConvertDescription has already encoded the text and
                // only emits its own anchor markup raw.
                htmlBuilder.AppendLine($"            <p>{convertedDescription}</p>");
                // filterFragments reads these paragraphs by position (nth-child 1 for category, 3
                // for creator) and takes the first link as the file path. Reordering or inserting
                // lines here changes what the filters read.
                htmlBuilder.AppendLine("            <div class=\"meta\">");
                htmlBuilder.AppendLine($"                <p>Kategorie: {WebUtility.HtmlEncode(fragment.Category)}</p>");
                htmlBuilder.AppendLine($"                <p>Tags: {WebUtility.HtmlEncode(fragment.Tags)}</p>");
                htmlBuilder.AppendLine($"                <p>Erstellt von: {WebUtility.HtmlEncode(fragment.CreatorName)}</p>");
                // Only the date part is shown. The script never reads this line, so the date is
                // not searchable.
                htmlBuilder.AppendLine($"                <p>Erstellt am: {fragment.CreateDate:dd.MM.yyyy}</p>");
                htmlBuilder.AppendLine($"                <p>Quelle: <a href=\"{WebUtility.HtmlEncode(fragment.FilePath)}\">{WebUtility.HtmlEncode(fragment.FilePath)}</a></p>");
                htmlBuilder.AppendLine("            </div>");
                // Encoding keeps the code as visible text, and pre preserves its whitespace and
                // line breaks.
                htmlBuilder.AppendLine($"            <pre>{WebUtility.HtmlEncode(fragment.Code)}</pre>");
                htmlBuilder.AppendLine("        </div>");
            }

            htmlBuilder.AppendLine("        </div>");
            htmlBuilder.AppendLine("    </div>");

            // JavaScript für die Navigation und Filtern
            htmlBuilder.AppendLine("    <script>");
            // Target of the links built by ConvertDescription; an id with no matching element is
            // silently ignored.
            htmlBuilder.AppendLine("        function scrollToFragment(id) {");
            htmlBuilder.AppendLine("            var element = document.getElementById(id);");
            htmlBuilder.AppendLine("            if (element) {");
            htmlBuilder.AppendLine("                element.scrollIntoView({ behavior: 'smooth', block: 'start' });");
            htmlBuilder.AppendLine("            }");
            htmlBuilder.AppendLine("        }");
            htmlBuilder.AppendLine("");
            htmlBuilder.AppendLine("        function filterFragments() {");
            // All three inputs and all fragment texts are lowercased, so every comparison is
            // case-insensitive.
            htmlBuilder.AppendLine("            var searchInput = document.getElementById('searchInput').value.toLowerCase();");
            htmlBuilder.AppendLine("            var categoryFilter = document.getElementById('categoryFilter').value.toLowerCase();");
            htmlBuilder.AppendLine("            var tagFilter = document.getElementById('tagFilter').value.toLowerCase();");
            htmlBuilder.AppendLine("            var codeFragments = document.querySelectorAll('.code-fragment');");
            htmlBuilder.AppendLine("");
            htmlBuilder.AppendLine("            codeFragments.forEach(function(fragment) {");
            htmlBuilder.AppendLine("                var tags = fragment.getAttribute('data-tags').toLowerCase();");
            htmlBuilder.AppendLine("                var title = fragment.querySelector('h2').innerText.toLowerCase();");
            // The first p inside a fragment is the description paragraph because it comes before
            // the meta paragraphs. The :not(.meta) part does not exclude those paragraphs, since
            // the .meta class sits on their div.
            htmlBuilder.AppendLine("                var description = fragment.querySelector('p:not(.meta)').innerText.toLowerCase();");
            // innerText keeps the visible labels, so these hold "kategorie: x" and "erstellt von:
            // y". Searching for a label word therefore matches every fragment.
            htmlBuilder.AppendLine("                var category = fragment.querySelector('.meta p:nth-child(1)').innerText.toLowerCase();");
            htmlBuilder.AppendLine("                var creatorName = fragment.querySelector('.meta p:nth-child(3)').innerText.toLowerCase();");
            htmlBuilder.AppendLine("                var filePath = fragment.querySelector('.meta a').innerText.toLowerCase();");
            htmlBuilder.AppendLine("                var code = fragment.querySelector('pre').innerText.toLowerCase();");
            htmlBuilder.AppendLine("                var isVisible = true;");
            htmlBuilder.AppendLine("");
            // A fragment passes the text search if the term occurs in any one of the six fields;
            // an empty term skips the test.
            htmlBuilder.AppendLine("                if (searchInput &&");
            htmlBuilder.AppendLine("                    !title.includes(searchInput) &&");
            htmlBuilder.AppendLine("                    !description.includes(searchInput) &&");
            htmlBuilder.AppendLine("                    !category.includes(searchInput) &&");
            htmlBuilder.AppendLine("                    !creatorName.includes(searchInput) &&");
            htmlBuilder.AppendLine("                    !filePath.includes(searchInput) &&");
            htmlBuilder.AppendLine("                    !code.includes(searchInput)) {");
            htmlBuilder.AppendLine("                    isVisible = false;");
            htmlBuilder.AppendLine("                }");
            htmlBuilder.AppendLine("");
            // Category text here still carries the "Kategorie: " label, so the whole line is
            // compared and a short category does not match longer names containing it.
            htmlBuilder.AppendLine("                if (categoryFilter && category !== 'kategorie: ' + categoryFilter) {");
            htmlBuilder.AppendLine("                    isVisible = false;");
            htmlBuilder.AppendLine("                }");
            htmlBuilder.AppendLine("");
            // Tags are compared one by one from the comma list, so a tag like "net" does not
            // match a fragment tagged "dotnet".
            htmlBuilder.AppendLine("                if (tagFilter && tags.split(',').indexOf(tagFilter) < 0) {");
            htmlBuilder.AppendLine("                    isVisible = false;");
            htmlBuilder.AppendLine("                }");
            htmlBuilder.AppendLine("");
            // Each test can only clear isVisible, so the three filters combine with AND. Example:
            // search "sort", category "Linq" and no tag shows only Linq fragments whose text
            // contains "sort".
            htmlBuilder.AppendLine("                if (isVisible) {");
            htmlBuilder.AppendLine("                    fragment.style.display = 'block';");
            htmlBuilder.AppendLine("                } else {");
            htmlBuilder.AppendLine("                    fragment.style.display = 'none';");
            htmlBuilder.AppendLine("                }");
            htmlBuilder.AppendLine("            });");
            htmlBuilder.AppendLine("        }");
            htmlBuilder.AppendLine("");
            // The input event reruns the filter on every keystroke, and the dropdowns rerun it on
            // change. Nothing is filtered at load, so all fragments start visible.
            htmlBuilder.AppendLine("        document.getElementById('searchInput').addEventListener('input', filterFragments);");
            htmlBuilder.AppendLine("        document.getElementById('categoryFilter').addEventListener('change', filterFragments);");
            htmlBuilder.AppendLine("        document.getElementById('tagFilter').addEventListener('change', filterFragments);");
            htmlBuilder.AppendLine("    </script>");

            htmlBuilder.AppendLine("</body>");
            // The finished buffer is written in a single call, which creates outputFile or
            // replaces its contents.
            htmlBuilder.AppendLine("</html>");

            // Schreibe den HTML-Inhalt in die Datei
            File.WriteAllText(outputFile, htmlBuilder.ToString());
        }

        /// <summary>
        /// Turns in-page markdown links into anchors and HTML-encodes all other text. A null
        /// description throws from Regex.Matches.
        /// </summary>
        private static string ConvertDescription(string description)
        {
            var result = new StringBuilder();
            int last = 0;
            foreach (Match match in Regex.Matches(description, @"\[(.*?)\]\(#(.*?)\)"))
            {
                result.Append(WebUtility.HtmlEncode(description.Substring(last, match.Index - last)));
                // Escapes the id for a single-quoted JavaScript string. Backslashes must be
                // doubled first, because doing it afterwards would also double the backslash added
                // before each quote. Example: a'b becomes a\'b.
                string id = match.Groups[2].Value.Replace("\\", "\\\\").Replace("'", "\\'");
                // HtmlEncode is applied after the JavaScript escaping because the browser decodes
                // the attribute before running it. The &#39; written for a quote turns back into a
                // quote that is still preceded by its backslash.
                result.Append($"<a href=\"javascript:void(0)\" onclick=\"scrollToFragment('{WebUtility.HtmlEncode(id)}')\">{WebUtility.HtmlEncode(match.Groups[1].Value)}</a>");
                // Moves past the link so the next stretch of plain text starts after its closing
                // parenthesis.
                last = match.Index + match.Length;
            }
            // Appends the text after the last link; with no links this is the whole description,
            // encoded.
            result.Append(WebUtility.HtmlEncode(description.Substring(last)));
            return result.ToString();
        }

    }
}

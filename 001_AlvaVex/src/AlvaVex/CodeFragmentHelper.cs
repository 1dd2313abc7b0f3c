/*
 * Builds one HTML page from a list of code fragments and writes it to a file, so the fragments can
 * be browsed in a browser with search, a category filter and syntax colouring. GenerateHtmlFile
 * puts the page together in order: head and stylesheet, a category dropdown, one card per fragment
 * sorted by title, then an embedded script that filters the cards. For each card it calls
 * DetectLanguage on the raw code to choose a highlight.js grammar, and ConvertMarkdownLinksToHtml
 * on the already escaped description to turn numeric links into anchors that jump to other cards.
 * The class keeps no state, so calls are independent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PribeNex.Bibliothek;
using System.Text.RegularExpressions;

namespace AlvaVex
{
    /// <summary>
    /// Every member is static and works only on its arguments, so concurrent calls share nothing
    /// except the file system when two calls target the same output path.
    /// </summary>
    public static class CodeFragmentHelper
    {

        #region Code-Fragmente in eine HTML-Datei ausgeben
        /// <summary>
        /// Generiert HTML-Datei aus CodeFragmenten
        /// </summary>
        /// <param name="fragments">Liste der CodeFragmente</param>
        /// <param name="outputPath">Pfad wo HTML-Datei gespeichert werden soll</param>
        public static void GenerateHtmlFile(List<CodeFragment> fragments, string outputPath)
        {
            // A null or empty list returns before anything is written, so an existing file at
            // outputPath is left untouched rather than replaced by an empty page.
            if (fragments == null || fragments.Count == 0)
                return;

            // The whole page is built in memory and written once at the end with
            // File.WriteAllText, which replaces any existing file at outputPath; I/O errors are
            // not caught here and reach the caller.
            var html = new System.Text.StringBuilder();

            html.AppendLine("<!DOCTYPE html>");
            html.AppendLine("<html lang=\"de\">");
            html.AppendLine("<head>");
            html.AppendLine("    <meta charset=\"UTF-8\">");
            html.AppendLine("    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
            html.AppendLine("    <title>AlvaVex</title>");
            html.AppendLine();
            html.AppendLine("    <!-- Highlight.js CSS für Syntax Highlighting -->");
            // The theme stylesheet and, further down, the highlight.js script are fetched from the
            // network when the page is opened, so without a connection the page still shows
            // escaped code but with no colouring.
            html.AppendLine("    <link rel=\"stylesheet\" href=\"https://cdnjs.cloudflare.com/ajax/libs/highlight.js/11.8.0/styles/atom-one-dark.min.css\">");
            html.AppendLine();
            // The class names defined here are shared with the markup and the script below: the
            // script reads .code-fragment, .fragment-header h2, .description and code, so renaming
            // a class means changing all three places.
            html.AppendLine("    <style>");
            html.AppendLine("        * {");
            html.AppendLine("            margin: 0;");
            html.AppendLine("            padding: 0;");
            html.AppendLine("            box-sizing: border-box;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        body {");
            html.AppendLine("            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', 'Helvetica Neue', sans-serif, 'Apple Color Emoji', 'Segoe UI Emoji', 'Segoe UI Symbol';");
            html.AppendLine("            background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);");
            html.AppendLine("            min-height: 100vh;");
            html.AppendLine("            padding: 20px;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .container {");
            html.AppendLine("            max-width: 1200px;");
            html.AppendLine("            margin: 0 auto;");
            html.AppendLine("            background: white;");
            html.AppendLine("            border-radius: 12px;");
            html.AppendLine("            box-shadow: 0 10px 40px rgba(0, 0, 0, 0.3);");
            html.AppendLine("            overflow: hidden;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .header {");
            html.AppendLine("            background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);");
            html.AppendLine("            color: white;");
            html.AppendLine("            padding: 40px 20px;");
            html.AppendLine("            text-align: center;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .header h1 {");
            html.AppendLine("            font-size: 2.5em;");
            html.AppendLine("            margin-bottom: 10px;");
            html.AppendLine("            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', 'Helvetica Neue', sans-serif, 'Apple Color Emoji', 'Segoe UI Emoji', 'Segoe UI Symbol';");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .header p {");
            html.AppendLine("            font-size: 1.1em;");
            html.AppendLine("            opacity: 0.9;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .controls {");
            html.AppendLine("            display: flex;");
            html.AppendLine("            justify-content: center;");
            html.AppendLine("            gap: 15px;");
            html.AppendLine("            flex-wrap: wrap;");
            html.AppendLine("            padding: 20px;");
            html.AppendLine("            background: #f5f5f5;");
            html.AppendLine("            border-bottom: 1px solid #ddd;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .controls input, .controls select {");
            html.AppendLine("            padding: 10px 15px;");
            html.AppendLine("            border: 1px solid #ddd;");
            html.AppendLine("            border-radius: 6px;");
            html.AppendLine("            font-size: 1em;");
            html.AppendLine("            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', 'Helvetica Neue', sans-serif, 'Apple Color Emoji', 'Segoe UI Emoji', 'Segoe UI Symbol';");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .controls input {");
            html.AppendLine("            flex: 1;");
            html.AppendLine("            min-width: 200px;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .content {");
            html.AppendLine("            padding: 30px;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .code-fragment {");
            html.AppendLine("            margin-bottom: 40px;");
            html.AppendLine("            border: 1px solid #e0e0e0;");
            html.AppendLine("            border-radius: 8px;");
            html.AppendLine("            overflow: hidden;");
            html.AppendLine("            box-shadow: 0 2px 10px rgba(0, 0, 0, 0.1);");
            html.AppendLine("            transition: transform 0.3s, box-shadow 0.3s;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .code-fragment:hover {");
            html.AppendLine("            transform: translateY(-5px);");
            html.AppendLine("            box-shadow: 0 5px 20px rgba(0, 0, 0, 0.15);");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .fragment-header {");
            html.AppendLine("            background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);");
            html.AppendLine("            color: white;");
            html.AppendLine("            padding: 15px 20px;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .fragment-header h2 {");
            html.AppendLine("            margin: 0;");
            html.AppendLine("            font-size: 1.5em;");
            html.AppendLine("            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', 'Helvetica Neue', sans-serif, 'Apple Color Emoji', 'Segoe UI Emoji', 'Segoe UI Symbol';");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .fragment-body {");
            html.AppendLine("            padding: 20px;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .description {");
            html.AppendLine("            margin-bottom: 20px;");
            html.AppendLine("            padding: 15px;");
            html.AppendLine("            background: #f9f9f9;");
            html.AppendLine("            border-left: 4px solid #667eea;");
            html.AppendLine("            border-radius: 4px;");
            html.AppendLine("            line-height: 1.6;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .code-block {");
            html.AppendLine("            background: #2d2d2d;");
            html.AppendLine("            border-radius: 6px;");
            html.AppendLine("            overflow-x: auto;");
            html.AppendLine("            margin-bottom: 15px;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .code-block pre {");
            html.AppendLine("            margin: 0;");
            html.AppendLine("            padding: 15px;");
            html.AppendLine("            color: #e8e8e8;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .code-block code {");
            html.AppendLine("            font-family: 'Courier New', Courier, monospace;");
            html.AppendLine("            font-size: 0.95em;");
            html.AppendLine("            line-height: 1.5;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .meta {");
            html.AppendLine("            display: grid;");
            html.AppendLine("            grid-template-columns: repeat(auto-fit, minmax(200px, 1fr));");
            html.AppendLine("            gap: 15px;");
            html.AppendLine("            margin-top: 15px;");
            html.AppendLine("            padding-top: 15px;");
            html.AppendLine("            border-top: 1px solid #eee;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .meta-item {");
            html.AppendLine("            font-size: 0.9em;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .meta-label {");
            html.AppendLine("            font-weight: bold;");
            html.AppendLine("            color: #667eea;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .meta-value {");
            html.AppendLine("            color: #555;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .tags {");
            html.AppendLine("            display: flex;");
            html.AppendLine("            flex-wrap: wrap;");
            html.AppendLine("            gap: 8px;");
            html.AppendLine("            margin-top: 10px;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .tag {");
            html.AppendLine("            display: inline-block;");
            html.AppendLine("            background: #e0e7ff;");
            html.AppendLine("            color: #667eea;");
            html.AppendLine("            padding: 5px 12px;");
            html.AppendLine("            border-radius: 20px;");
            html.AppendLine("            font-size: 0.85em;");
            html.AppendLine("            font-weight: 500;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        .no-results {");
            html.AppendLine("            text-align: center;");
            html.AppendLine("            padding: 40px;");
            html.AppendLine("            color: #999;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("        /* Highlight.js angepasste Farben */");
            // These rules override the loaded theme with !important so the highlighted block keeps
            // the same dark background as .code-block around it.
            html.AppendLine("        .hljs {");
            html.AppendLine("            background: #2d2d2d !important;");
            html.AppendLine("            color: #e8e8e8 !important;");
            html.AppendLine("        }");
            html.AppendLine();
            html.AppendLine("    </style>");
            html.AppendLine("</head>");
            html.AppendLine("<body>");
            html.AppendLine();
            html.AppendLine("    <div class=\"container\">");
            html.AppendLine();
            html.AppendLine("        <!-- Header -->");
            html.AppendLine("        <div class=\"header\">");
            html.AppendLine("            <h1>&#x1F4BB; AlvaVex</h1>");
            // DateTime.Now gives the generating machine's local time, fixed into the file at
            // creation and not updated when the page is reopened.
            html.AppendLine("            <p>Generiert am " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "</p>");
            html.AppendLine("        </div>");
            html.AppendLine();
            html.AppendLine("        <!-- Suchfilter -->");
            html.AppendLine("        <div class=\"controls\">");
            // The ids searchInput and categoryFilter are looked up by the script; changing either
            // id breaks filtering without an error at generation time.
            html.AppendLine("            <input type=\"text\" id=\"searchInput\" placeholder=\"&#x1F50D; Suche in Bezeichnung, Beschreibung und Code\">");
            html.AppendLine("            <select id=\"categoryFilter\">");
            // The empty value stands for all categories: the script treats an empty selection as
            // matching every card, including cards whose category is empty.
            html.AppendLine("                <option value=\"\">&#x1F3F7;&#xFE0F; Alle Kategorien</option>");

            // Distinct and OrderBy use ordinal string comparison, so "Web" and "web" become two
            // options; the script lowercases both sides, so either option shows the cards of both
            // spellings.
            foreach (var cat in fragments
                .Select(f => f.Category)
                .Distinct()
                .OrderBy(c => c))
            {
                // Null and empty categories get no option of their own; such cards appear only
                // under the all-categories entry.
                if (!string.IsNullOrEmpty(cat))
                {
                    // Escape replaces the characters < > & " and ' with entities, and the browser
                    // decodes them back in the value attribute, so the option value equals the raw
                    // category just as data-category does on each card.
                    string escapedCat = System.Security.SecurityElement.Escape(cat);
                    html.AppendLine($"                <option value=\"{escapedCat}\">{escapedCat}</option>");
                }
            }

            html.AppendLine("            </select>");
            html.AppendLine("        </div>");
            html.AppendLine();
            html.AppendLine("        <!-- Fragmente -->");
            html.AppendLine("        <div class=\"content\" id=\"fragmentsContainer\">");

            // OrderBy is stable, so fragments with equal titles keep their order from the input
            // list.
            foreach (var fragment in fragments.OrderBy(f => f.Title))
            {
                // Sprache anhand Codeinhalt erkennen
                string detectedLanguage = DetectLanguage(fragment.Code);
                // DetectLanguage runs on the raw code before this escape, because its checks for
                // "<html" or "/>" would not match once < became an entity. The description is
                // likewise escaped before link conversion: Escape leaves [ ] ( ) # and digits
                // alone so the link pattern still matches, while the anchor tags it inserts stay
                // live markup.
                string escapedCode = System.Security.SecurityElement.Escape(fragment.Code);

                // HTML-Escape der Description
                string escapedDescription = System.Security.SecurityElement.Escape(fragment.Description);

                // Markdown-Links in HTML konvertieren: [text](#ID) → <a href="#ID">text</a>
                string descriptionWithLinks = ConvertMarkdownLinksToHtml(escapedDescription);

                // HTML für dieses Fragment
                html.AppendLine($"            <div class=\"code-fragment\" id=\"{fragment.ID}\" data-category=\"{System.Security.SecurityElement.Escape(fragment.Category)}\">");
                // The card's id attribute is fragment.ID, which is the target the converted
                // description links jump to via "#ID"; data-category carries the escaped category
                // for the script's comparison.
                html.AppendLine("                <div class=\"fragment-header\">");
                html.AppendLine($"                    <h2>{System.Security.SecurityElement.Escape(fragment.Title)}</h2>");
                html.AppendLine("                </div>");
                html.AppendLine("                <div class=\"fragment-body\">");

                // When the description is empty no description block is written; the script
                // handles the missing element by falling back to an empty string.
                if (!string.IsNullOrEmpty(descriptionWithLinks))
                {
                    html.AppendLine("                    <div class=\"description\">");
                    // This string is inserted without further escaping because it already contains
                    // the anchor tags produced by ConvertMarkdownLinksToHtml.
                    html.AppendLine($"                        {descriptionWithLinks}");
                    html.AppendLine("                    </div>");
                }

                html.AppendLine("                    <div class=\"code-block\">");
                // The language-… class tells highlight.js which grammar to use; pre keeps the
                // code's line breaks and indentation, and the escaped text shows characters such
                // as < literally.
                html.AppendLine($"                        <pre><code class=\"language-{detectedLanguage}\">{escapedCode}</code></pre>");
                html.AppendLine("                    </div>");
                html.AppendLine("                    <div class=\"meta\">");
                html.AppendLine($"                        <div class=\"meta-item\"><span class=\"meta-label\">Kategorie:</span> <span class=\"meta-value\">{System.Security.SecurityElement.Escape(fragment.Category)}</span></div>");
                html.AppendLine($"                        <div class=\"meta-item\"><span class=\"meta-label\">Angelegt von:</span> <span class=\"meta-value\">{System.Security.SecurityElement.Escape(fragment.CreatorName)}</span></div>");
                // Only the date part of CreateDate is shown, in day.month.year form, without the
                // time.
                html.AppendLine($"                        <div class=\"meta-item\"><span class=\"meta-label\">Erstellt:</span> <span class=\"meta-value\">{fragment.CreateDate:dd.MM.yyyy}</span></div>");

                // The file row is written only when a path exists, so cards can have three or four
                // meta items.
                if (!string.IsNullOrEmpty(fragment.FilePath))
                    html.AppendLine($"                        <div class=\"meta-item\"><span class=\"meta-label\">Datei:</span> <span class=\"meta-value\">{System.Security.SecurityElement.Escape(fragment.FilePath)}</span></div>");

                if (!string.IsNullOrEmpty(fragment.Tags))
                {
                    // The grid-column value 1 / -1 stretches the tag row across every column of
                    // the .meta grid so the tags start on their own full-width line.
                    html.AppendLine("                        <div style=\"grid-column: 1 / -1;\">");
                    html.AppendLine("                            <span class=\"meta-label\">Tags:</span>");
                    html.AppendLine("                            <div class=\"tags\">");
                    // RemoveEmptyEntries drops empty parts, for example "a;;b" yields two tags.
                    // Entries of only spaces survive the split and become empty tags after Trim.
                    foreach (var tag in fragment.Tags.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        html.AppendLine($"                                <span class=\"tag\">{System.Security.SecurityElement.Escape(tag.Trim())}</span>");
                    }
                    html.AppendLine("                            </div>");
                    html.AppendLine("                        </div>");
                }

                html.AppendLine("                    </div>");
                html.AppendLine("                </div>");
                html.AppendLine("            </div>");
            }

            // The message starts hidden and is placed inside the content container after all
            // cards; only filterFragments switches it on, when no card is left visible.
            html.AppendLine("            <div class=\"no-results\" id=\"keinTreffer\" style=\"display: none;\">Kein Fragment passt zu deiner Suche. Ändere den Suchtext oder stell die Kategorie auf Alle Kategorien.</div>");
            html.AppendLine("        </div>");
            html.AppendLine();
            html.AppendLine("    </div>");
            html.AppendLine();
            html.AppendLine("    <!-- Highlight.js Script (CDN) -->");
            // The scripts sit at the end of the body so every card and control already exists when
            // the script below runs its lookups.
            html.AppendLine("    <script src=\"https://cdnjs.cloudflare.com/ajax/libs/highlight.js/11.8.0/highlight.min.js\"></script>");
            html.AppendLine();
            html.AppendLine("    <!-- Initalisiere Highlight.js -->");
            html.AppendLine("    <script>");
            // highlightAll colours each pre code block by wrapping tokens in spans; textContent
            // still returns the plain code, so searching in code works after highlighting.
            html.AppendLine("        hljs.highlightAll();");
            html.AppendLine();
            html.AppendLine("        // Suchfunktion");
            html.AppendLine("        const searchInput = document.getElementById('searchInput');");
            html.AppendLine("        const categoryFilter = document.getElementById('categoryFilter');");
            // The card list is read once at load; cards are never added later, so the static list
            // stays complete.
            html.AppendLine("        const fragments = document.querySelectorAll('.code-fragment');");
            html.AppendLine();
            html.AppendLine("        const keinTreffer = document.getElementById('keinTreffer');");
            html.AppendLine();
            html.AppendLine("        function filterFragments() {");
            // Matching is a case-insensitive substring test; an empty search text matches every
            // card, for example "" plus the all-categories entry shows everything.
            html.AppendLine("            const searchTerm = searchInput.value.toLowerCase();");
            html.AppendLine("            const selectedCategory = categoryFilter.value.toLowerCase();");
            html.AppendLine("            let sichtbar = 0;");
            html.AppendLine();
            html.AppendLine("            fragments.forEach(fragment => {");
            html.AppendLine("                const title = fragment.querySelector('.fragment-header h2').textContent.toLowerCase();");
            // The optional chaining covers cards without a description block, which the generator
            // omits for empty descriptions.
            html.AppendLine("                const description = fragment.querySelector('.description')?.textContent.toLowerCase() || '';");
            html.AppendLine("                const code = fragment.querySelector('code').textContent.toLowerCase();");
            // getAttribute returns the decoded category, and it is compared for exact equality
            // with the lowercased dropdown value, e.g. "Web" and "web" both become "web" and
            // match.
            html.AppendLine("                const category = fragment.getAttribute('data-category').toLowerCase();");
            html.AppendLine();
            // The search text may hit the title, description or code; the category must match
            // exactly, and a card is shown only when both tests pass.
            html.AppendLine("                const matchesSearch = !searchTerm || title.includes(searchTerm) || description.includes(searchTerm) || code.includes(searchTerm);");
            html.AppendLine("                const matchesCategory = !selectedCategory || category === selectedCategory;");
            html.AppendLine();
            html.AppendLine("                const passt = matchesSearch && matchesCategory;");
            html.AppendLine("                if (passt) { sichtbar++; }");
            // Cards are shown or hidden by inline display; at load no card carries display none,
            // so all are visible before the first filter run.
            html.AppendLine("                fragment.style.display = passt ? 'block' : 'none';");
            html.AppendLine("            });");
            html.AppendLine();
            // The counter is summed during the loop above, so the message appears only when all
            // cards are hidden by the current search and category.
            html.AppendLine("            keinTreffer.style.display = sichtbar === 0 ? 'block' : 'none';");
            html.AppendLine("        }");
            html.AppendLine();
            // The input event fires on every keystroke, so filtering is live; the dropdown uses
            // change because it fires once per selection.
            html.AppendLine("        searchInput.addEventListener('input', filterFragments);");
            html.AppendLine("        categoryFilter.addEventListener('change', filterFragments);");
            html.AppendLine("    </script>");
            html.AppendLine();
            html.AppendLine("</body>");
            html.AppendLine("</html>");

            // HTML-Datei schreiben
            File.WriteAllText(outputPath, html.ToString(), System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Erkennt Sprache anhand Codeinhalt
        /// </summary>
        private static string DetectLanguage(string code)
        {
            // Null or empty code falls back to the same C# grammar as the default at the end.
            if (string.IsNullOrEmpty(code))
                return "csharp";

            // Lowercasing makes every check case-insensitive, and Trim matters for the StartsWith
            // tests further down: "  {\"a\":1}" still starts with "{" after trimming.
            code = code.ToLower().Trim();

            // C#
            if (code.Contains("using ") || code.Contains("namespace ") || code.Contains("public class "))
                return "csharp";

            // SQL
            if (code.Contains("select ") || code.Contains("insert into") || code.Contains("update ") ||
                code.Contains("delete from") || code.Contains("create procedure"))
                return "sql";

            // JavaScript
            if (code.Contains("function ") || code.Contains("const ") || code.Contains("var ") || code.Contains("javascript"))
                return "javascript";

            // HTML
            if (code.Contains("<html") || code.Contains("<body") || code.Contains("<!doctype"))
                return "html";

            // JSON
            if (code.StartsWith("{") || code.StartsWith("["))
                return "json";

            // Python
            if (code.Contains("def ") || code.Contains("import ") || code.Contains("class "))
                return "python";

            // XML
            if (code.StartsWith("<?xml") || (code.Contains("<") && code.Contains("/>")))
                return "xml";

            // Code that matches none of the patterns, for example a bare C# method body, is given
            // the C# grammar.
            return "csharp"; // Default
        }

        /// <summary>
        /// konvertiert Markdown-Links [text](#ID) zu HTML <a href="#ID">text</a>
        /// </summary>
        private static string ConvertMarkdownLinksToHtml(string text)
        {
            // Null or empty input is returned unchanged, so the caller's empty check still sees it
            // as empty.
            if (string.IsNullOrEmpty(text))
                return text;

            System.Text.RegularExpressions.Regex markdownLinkPattern = new System.Text.RegularExpressions.Regex(@"\[([^\]]+)\]\(#(\d+)\)");
            // The replacement turns "siehe [Login](#12)" into "siehe " plus an anchor to "#12"
            // showing "Login"; the style is inline because the page stylesheet has no rule for
            // links inside descriptions.
            return markdownLinkPattern.Replace(text, @"<a href=""#$2"" style=""color: #667eea; text-decoration: none; font-weight: 500; border-bottom: 1px dotted #667eea; cursor: pointer;"">$1</a>");
        }
        #endregion
    }
}

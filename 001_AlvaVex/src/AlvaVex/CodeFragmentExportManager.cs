using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using PribeNex;
using PribeNex.Bibliothek;

namespace AlvaVex
{
    /// <summary>
    /// Manages HTML export and browser opening for CodeFragments data.
    /// Provides utilities for generating HTML files and opening them in the default browser.
    /// </summary>
    public class CodeFragmentExportManager
    {
        private readonly string _htmlOutputPath;
        private readonly string _pdfOutputPath;


        /// <summary>
        /// Initializes a new instance of the CodeFragmentExportManager class.
        /// </summary>
        /// <param name="baseOutputPath">Base path for output files (defaults to the configured output folder)</param>
        public CodeFragmentExportManager(string baseOutputPath = null)
        {
            // A null or blank path falls back to the configured output folder. That getter already
            // tries to create the folder.
            if (string.IsNullOrWhiteSpace(baseOutputPath))
            {
                baseOutputPath = AppSettings.AusgabeOrdner;
            }

            _htmlOutputPath = Path.Combine(baseOutputPath, "codeFragments.html");
            _pdfOutputPath = Path.Combine(baseOutputPath, "codeFragments.pdf");

            // Ensure output directory exists
            Directory.CreateDirectory(baseOutputPath);
        }

        /// <summary>
        /// Generates an HTML file from the provided fragments and opens it in the default browser.
        /// </summary>
        /// <param name="fragments">List of CodeFragments to export</param>
        /// <returns>True if successful, false if an error occurred</returns>
        public bool GenerateAndOpenHtml(List<CodeFragment> fragments)
        {
            try
            {
                // An empty or null list writes no file and leaves any earlier export untouched.
                if (fragments == null || fragments.Count == 0)
                {
                    Meldung.Zeige(
                        "Es gibt keine Fragmente zum Exportieren.",
                        "Info",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information
                    );
                    return false;
                }

                // Generate HTML
                CodeFragmentHelper.GenerateHtmlFile(fragments, _htmlOutputPath);

                // Open in default browser
                var psi = new ProcessStartInfo
                {
                    FileName = _htmlOutputPath,
                    UseShellExecute = true
                };
                Process.Start(psi);

                return true;
            }
            catch (Exception ex)
            {
                Meldung.Zeige(
                    $"Fehler beim Generieren der HTML-Datei: {ex.Message}",
                    "Fehler",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error
                );
                return false;
            }
        }

        /// <summary>
        /// Generates an HTML file without opening it in a browser.
        /// </summary>
        /// <param name="fragments">List of CodeFragments to export</param>
        /// <returns>True if successful, false if an error occurred</returns>
        public bool GenerateHtmlSilent(List<CodeFragment> fragments)
        {
            try
            {
                // Unlike GenerateAndOpenHtml, an empty list returns false here without any
                // message.
                if (fragments == null || fragments.Count == 0)
                {
                    return false;
                }

                CodeFragmentHelper.GenerateHtmlFile(fragments, _htmlOutputPath);
                return true;
            }
            catch (Exception ex)
            {
                Meldung.Zeige(
                    $"Fehler beim Generieren der HTML-Datei: {ex.Message}",
                    "Fehler",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error
                );
                return false;
            }
        }

        /// <summary>
        /// Opens the previously generated HTML file in the default browser.
        /// </summary>
        /// <returns>True if successful, false if file doesn't exist or error occurred</returns>
        public bool OpenHtmlInBrowser()
        {
            try
            {
                // Opening only succeeds after an earlier generation has written the file to this
                // same path.
                if (!File.Exists(_htmlOutputPath))
                {
                    Meldung.Zeige(
                        "HTML-Datei wurde noch nicht generiert. Bitte erzeuge zuerst die HTML-Datei.",
                        "Info",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information
                    );
                    return false;
                }

                var psi = new ProcessStartInfo
                {
                    FileName = _htmlOutputPath,
                    UseShellExecute = true
                };
                Process.Start(psi);

                return true;
            }
            catch (Exception ex)
            {
                Meldung.Zeige(
                    $"Fehler beim Öffnen der HTML-Datei: {ex.Message}",
                    "Fehler",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error
                );
                return false;
            }
        }

        /// <summary>
        /// Gets the path where the HTML file is or would be generated.
        /// </summary>
        /// <returns>Full path to the HTML output file</returns>
        public string GetHtmlPath() => _htmlOutputPath;

        /// <summary>
        /// Gets the path for PDF generation.
        /// </summary>
        /// <returns>Full path to the PDF output file</returns>
        public string GetPdfPath() => _pdfOutputPath;

        /// <summary>
        /// Checks if the HTML file already exists.
        /// </summary>
        public bool HtmlFileExists() => File.Exists(_htmlOutputPath);

        /// <summary>
        /// Deletes the HTML file if it exists.
        /// </summary>
        public bool DeleteHtmlFile()
        {
            try
            {
                // Deleting a file that does not exist still counts as success.
                if (File.Exists(_htmlOutputPath))
                {
                    File.Delete(_htmlOutputPath);
                }
                return true;
            }
            catch (Exception ex)
            {
                Meldung.Zeige(
                    $"Fehler beim Löschen der HTML-Datei: {ex.Message}",
                    "Fehler",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error
                );
                return false;
            }
        }
    }
}

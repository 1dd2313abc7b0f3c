/*
 * Builds the form in its constructor: designer setup runs first, then the helper setup calls, and
 * finally the fragment list and the database, export and category objects are created.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using AlvaVex;
using System.Data.SqlClient;
using PribeNex;
using Microsoft.Win32;

namespace PribeNex.Bibliothek
{
    public partial class CodeFragmentsBrowserForm
    {
        public CodeFragmentsBrowserForm()
        {
            InitializeComponent();
            PribeNex.Programmsymbol.Setzen(this);
            ZeigeProgrammsymbol();
            BaueTeiler();
            BaueLinkleiste();
            PribeNex.LesehilfeFenster.Anmelden(this);
            // Window position is read and saved through the "FensterHauptfenster" setting via
            // these two delegates.
            PribeNex.FensterLage.Merken(this,
                () => AppSettings.LeseWert("FensterHauptfenster"),
                w => AppSettings.SchreibeWert("FensterHauptfenster", w));
            Load += (s, e) =>
            {
                int breite = AppSettings.Listenbreite;
                // A stored width of zero or less keeps the designer width; otherwise
                // LesehilfeFenster.Mass converts it first.
                if (breite > 0)
                {
                    _panelLeftContainer.Width = PribeNex.LesehilfeFenster.Mass(this, breite);
                }
            };
            _codeFragments = new List<CodeFragment>();
            // The category manager below uses the same _connectionString.
            _sqlDatenbank = new SqlDatenbank(_connectionString);
            _exportManager = new CodeFragmentExportManager(null);
            _categoryManager = new CategoryManager(_connectionString);
            BaueVersionshinweis();
        }
    }
}

/*
 * Holds the portable-licence settings for one program: product, product page, program name and an
 * optional log callback.
 */
using System;
using System.Net.Http;
using System.Windows.Forms;

namespace PribeNex
{
    public sealed class Portabeloptionen
    {
        public string Produkt;
        public string Produktseite = "https://lizenzdienst.example/";
        public string Programmname;
        public Action<string> Protokoll;
    }
}

/*
 * Holds one code fragment's text and metadata. The HTML generator reads every property, treats
 * Tags as a comma-separated list and uses ID as an in-page anchor.
 */
using System;

namespace PribeNex.Bibliothek
{
    public class CodeFragment
    {
        public string ID { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Code { get; set; }
        public DateTime CreateDate { get; set; }
        public string Category { get; set; }
        public string CreatorName { get; set; }
        public string Tags { get; set; }
        public string FilePath { get; set; }
    }
}

using System;
namespace PribeNex.Bibliothek {
    /// <summary>
    /// Represents a category entity
    /// </summary>
    public class Category
    {
        // Category ID (primary key)
        public int Id { get; set; }

        // Kategorie-Name
        public string Name { get; set; }

        // Kategorie-Beschreibung
        public string Description { get; set; }

        // Erstellungsdatum
        public System.DateTime CreatedDate { get; set; }

        // Aktivstatus
        public bool IsActive { get; set; }

        /// <summary>
        /// The list box shows items through ToString, so this decides the text of each entry.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}

/*
 * Wraps the Categories table behind a small set of calls, turning query rows into Category objects
 * and edits into parameterised UPDATE or INSERT statements on one shared SqlDatenbank helper.
 * Categories are never removed: deletion clears IsActive, and creating a name that matches an
 * inactive row turns that row back on instead of adding a second one. All lookups return only
 * active rows. Apart from GetAllActiveCategories, which lets errors through, every method catches
 * exceptions and answers with false, null or an error message.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using PribeNex;

namespace PribeNex.Bibliothek
{
    /// <summary>
    /// Manages the lifecycle of categories stored in the database.
    /// </summary>
    public class CategoryManager
    {
        // SQL-Hilfsklasse für Datenbankzugriffe
        private readonly SqlDatenbank _sqlDatabase;

        /// <summary>
        /// Konstruktor: nimmt den Connection-String entgegen und initialisiert den Datenbankhelfer.
        /// </summary>
        public CategoryManager(string connectionString)
        {
            // Each call below goes through this one helper, built once from the connection string.
            _sqlDatabase = new SqlDatenbank(connectionString);
        }

        /// <summary>
        /// Holt alle aktiven Kategorien aus der Datenbank.
        /// </summary>
        public List<Category> GetAllActiveCategories()
        {
            try
            {
                // The sort by Name is the order in which the form's list shows the categories.
                return _sqlDatabase.ExecuteQuery(
                    "SELECT Id, Name, Description, CreatedDate, IsActive FROM Categories WHERE IsActive = 1 ORDER BY Name ASC")
                    .Select(
                        row =>
                        new Category
                        {
                            Id = (int)row["Id"],
                            Name = row["Name"].ToString(),
                            Description = row["Description"]?.ToString() ?? "",
                            CreatedDate = (DateTime)row["CreatedDate"],
                            IsActive = (bool)row["IsActive"]
                        })
                    .ToList();
            }
            catch (Exception)
            {
                // A database error goes on to the caller, which reports it, so it is never taken
                // for an empty table.
                throw;
            }
        }

        /// <summary>
        /// Erstellt eine neue Kategorie in der Datenbank.
        /// </summary>
        public bool CreateCategory(string name, string description = "")
        {
            // Discards the error text, so a caller of this overload only learns success or
            // failure.
            return TryCreateCategory(name, description, out _);
        }

        /// <summary>
        /// Trims input, refuses a blank name, refuses a name already active, revives a matching
        /// inactive row, and otherwise inserts a new row. It returns false with a German message
        /// for the first two cases and with the exception text on any database error.
        /// </summary>
        public bool TryCreateCategory(string name, string description, out string errorMessage)
        {
            errorMessage = string.Empty;

            try
            {
                // Null becomes empty before trimming, so "  Lyrik " and "Lyrik" count as the same
                // name in the lookups below.
                var normalizedName = (name ?? string.Empty).Trim();
                var normalizedDescription = (description ?? string.Empty).Trim();

                // A name of only spaces is trimmed to "" and stops here before any query runs.
                if (string.IsNullOrWhiteSpace(normalizedName))
                {
                    errorMessage = "Kategorie-Name ist erforderlich.";
                    return false;
                }

                // The active check runs before the inactive one, so when both an active and an
                // inactive row share the name, the call is refused rather than reviving the old
                // row.
                var existingActive = _sqlDatabase
                    .ExecuteQuery("SELECT TOP 1 Id FROM Categories WHERE Name = @Name AND IsActive = 1", new SqlParameter("@Name", normalizedName))
                    .FirstOrDefault();

                if (existingActive != null)
                {
                    errorMessage = "Eine aktive Kategorie mit diesem Namen existiert bereits.";
                    return false;
                }

                // A hidden row with the same name is reused, so it keeps its Id and anything
                // linked to that Id shows up again.
                var existingInactive = _sqlDatabase
                    .ExecuteQuery("SELECT TOP 1 Id FROM Categories WHERE Name = @Name AND IsActive = 0", new SqlParameter("@Name", normalizedName))
                    .FirstOrDefault();

                if (existingInactive != null)
                {
                    var categoryId = (int)existingInactive["Id"];
                    // The revived row takes the new description; true only if the UPDATE reports
                    // at least one changed row.
                    return _sqlDatabase.Ausfuehren(
                        "UPDATE Categories SET IsActive = 1, Description = @Description WHERE Id = @Id",
                        p =>
                        {
                            p.AddWithValue("@Description", normalizedDescription);
                            p.AddWithValue("@Id", categoryId);
                        }) > 0;
                }

                // CreatedDate and Id are not set here and are left to the table.
                var values = new Dictionary<string, object>
                {
                    { "Name", normalizedName },
                    { "Description", normalizedDescription },
                    { "IsActive", true }
                };

                _sqlDatabase.Insert("Categories", values);
                return true;
            }
            catch (Exception ex)
            {
                // The exception text reaches the form, which shows it after its own prefix.
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Aktualisiert den Namen und die Beschreibung einer bestehenden Kategorie.
        /// </summary>
        public bool UpdateCategory(int id, string name, string description)
        {
            try
            {
                // The WHERE clause filters on Id only, so an inactive row can be renamed too; no
                // duplicate or blank-name check happens here, the form checks for a blank name
                // before calling.
                return _sqlDatabase.Ausfuehren(
                    "UPDATE Categories SET Name = @Name, Description = @Description WHERE Id = @Id",
                    p =>
                    {
                        p.AddWithValue("@Name", (name ?? string.Empty).Trim());
                        p.AddWithValue("@Description", (description ?? string.Empty).Trim());
                        p.AddWithValue("@Id", id);
                    }) > 0;
            }
            catch (Exception)
            {
                // Database errors and an Id that matches no row both give false, so the caller
                // cannot tell them apart.
                return false;
            }
        }

        /// <summary>
        /// Löscht eine Kategorie (Soft-Delete: IsActive = 0).
        /// </summary>
        public bool DeleteCategory(int id)
        {
            try
            {
                // Soft-Delete wird per gebundenem Parameter ausgeführt
                return _sqlDatabase.Ausfuehren(
                    "UPDATE Categories SET IsActive = 0 WHERE Id = @Id",
                    p => p.AddWithValue("@Id", id)) > 0;
            }
            catch (Exception)
            {
                // As with UpdateCategory, failure and no matching Id both return false.
                return false;
            }
        }

        /// <summary>
        /// Sucht eine Kategorie anhand ihres Namens (nur aktive).
        /// </summary>
        public Category GetCategoryByName(string name)
        {
            try
            {
                // The name is matched as given, without trimming, unlike TryCreateCategory.
                var row = _sqlDatabase
                    .ExecuteQuery("SELECT Id, Name, Description, CreatedDate, IsActive FROM Categories WHERE Name = @Name AND IsActive = 1",
                                  new SqlParameter("@Name", name ?? string.Empty))
                    .FirstOrDefault();

                if (row != null)
                {
                    return new Category
                    {
                        Id = (int)row["Id"],
                        Name = row["Name"].ToString(),
                        Description = row["Description"]?.ToString() ?? "",
                        CreatedDate = (DateTime)row["CreatedDate"],
                        IsActive = (bool)row["IsActive"]
                    };
                }
                // Null stands for both "no active category with this name" and, below, a failed
                // query.
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sucht eine aktive Kategorie anhand ihrer ID.
        /// </summary>
        public Category GetCategoryById(int id)
        {
            try
            {
                // An inactive Id gives null, the same as an Id that does not exist.
                var row = _sqlDatabase
                    .ExecuteQuery("SELECT Id, Name, Description, CreatedDate, IsActive FROM Categories WHERE Id = @Id AND IsActive = 1",
                                  new SqlParameter("@Id", id))
                    .FirstOrDefault();

                if (row != null)
                {
                    return new Category
                    {
                        Id = (int)row["Id"],
                        Name = row["Name"].ToString(),
                        Description = row["Description"]?.ToString() ?? "",
                        CreatedDate = (DateTime)row["CreatedDate"],
                        IsActive = (bool)row["IsActive"]
                    };
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

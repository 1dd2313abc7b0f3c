/*
 * Manages the vault records that VaultStore holds and the id of the selected vault. Reads go
 * straight to GetVaults. Add, update and delete change the list returned by GetVaults in place,
 * adjust CurrentVaultId when needed and then call _vaultStore.Save(). Every method except
 * ValidateProject returns false instead of throwing when something fails, and ValidateProject only
 * checks that the required text fields are filled in.
 */
using Microsoft.Extensions.Logging;
using DalraVio.Models;

namespace DalraVio.Services;

/// <summary>
/// Service for managing projects
/// </summary>
public class ProjectService
{
    private readonly VaultStore _vaultStore;
    private readonly ILogger<ProjectService> _logger;

    public ProjectService(VaultStore vaultStore, ILogger<ProjectService> logger)
    {
        _vaultStore = vaultStore;
        _logger = logger;
    }

    /// <summary>
    /// Gets all available vaults
    /// </summary>
    public List<ProjectInfo> GetAllProjects()
    {
        return _vaultStore.GetVaults();
    }

    /// <summary>
    /// Gets the currently selected vault
    /// </summary>
    public ProjectInfo? GetCurrentProject()
    {
        var projects = _vaultStore.GetVaults();
        if (projects.Count == 0)
            return null;

        // Get current project ID from vault store
        var currentId = _vaultStore.CurrentVaultId;
        // Falls back to the first vault when CurrentVaultId is empty or matches no vault. For
        // vaults A and B with an id that matches neither, A is returned. The result is null only
        // when the list is empty.
        if (!string.IsNullOrEmpty(currentId))
        {
            var project = projects.FirstOrDefault(p => p.Id == currentId);
            if (project != null)
                return project;
        }

        return projects[0];
    }

    /// <summary>
    /// Switches to a different vault
    /// </summary>
    public bool SwitchProject(string projectId)
    {
        try
        {
            var project = _vaultStore.GetVaults().FirstOrDefault(p => p.Id == projectId);
            if (project == null)
            {
                _logger.LogError("Vault with ID {ProjectId} not found", projectId);
                return false;
            }

            // CurrentVaultId is set only after the lookup succeeds, so an unknown id leaves the
            // current selection unchanged.
            _vaultStore.CurrentVaultId = projectId;
            _logger.LogInformation("Switched to vault: {ProjectName}", project.Name);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to switch vault");
            return false;
        }
    }

    /// <summary>
    /// Adds a new vault to the vault store
    /// </summary>
    public bool AddProject(ProjectInfo project)
    {
        try
        {
            // The duplicate check compares names with ==, which is exact and case-sensitive, so
            // "Main" and "main" can both exist. An Id the caller already set is kept as given.
            var projects = _vaultStore.GetVaults();
            
            // Check for duplicate names
            if (projects.Any(p => p.Name == project.Name))
            {
                _logger.LogWarning("Vault with name {ProjectName} already exists", project.Name);
                return false;
            }

            // Assign ID if not set
            if (string.IsNullOrEmpty(project.Id))
                project.Id = Guid.NewGuid().ToString();

            // Set timestamps
            project.CreatedAt = DateTime.UtcNow.ToString("O");
            // Both CreatedAt and LastModified get the current UTC time in round-trip "O" format,
            // overwriting any values on the incoming object.
            project.LastModified = DateTime.UtcNow.ToString("O");

            // After the add, a count of 1 means the list was empty, so the new vault becomes the
            // current one. Otherwise the selection stays as it was.
            projects.Add(project);
            
            // Set as current if first vault
            if (projects.Count == 1)
                _vaultStore.CurrentVaultId = project.Id;

            _vaultStore.Save();

            _logger.LogInformation("Added new vault: {ProjectName}", project.Name);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add vault");
            return false;
        }
    }

    /// <summary>
    /// Updates an existing vault
    /// </summary>
    public bool UpdateProject(ProjectInfo project)
    {
        try
        {
            var projects = _vaultStore.GetVaults();
            // Vaults are matched by Id only. The incoming object replaces the stored one
            // completely at the same index, so list order is kept and fields such as CreatedAt
            // come from the caller's object.
            var existingProject = projects.FirstOrDefault(p => p.Id == project.Id);
            
            if (existingProject == null)
            {
                _logger.LogError("Vault with ID {ProjectId} not found", project.Id);
                return false;
            }

            // Update last modified timestamp
            project.LastModified = DateTime.UtcNow.ToString("O");

            var index = projects.IndexOf(existingProject);
            projects[index] = project;

            _vaultStore.Save();

            _logger.LogInformation("Updated vault: {ProjectName}", project.Name);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update vault");
            return false;
        }
    }

    /// <summary>
    /// Deletes a vault from the vault store
    /// </summary>
    public bool DeleteProject(string projectId)
    {
        try
        {
            var projects = _vaultStore.GetVaults();
            var project = projects.FirstOrDefault(p => p.Id == projectId);
            
            if (project == null)
            {
                _logger.LogError("Vault with ID {ProjectId} not found", projectId);
                return false;
            }

            // If the removed vault was the current one, the selection moves to the new first
            // vault, or to null when none remain. With A, B and C and B current, deleting B
            // selects A.
            projects.Remove(project);

            // Clear current if deleted, optionally set to first remaining
            if (_vaultStore.CurrentVaultId == projectId)
            {
                _vaultStore.CurrentVaultId = projects.Count > 0 ? projects[0].Id : null;
            }

            _vaultStore.Save();

            _logger.LogInformation("Deleted vault: {ProjectName}", project.Name);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete vault");
            return false;
        }
    }

    /// <summary>
    /// Validates if a vault is valid
    /// </summary>
    public bool ValidateProject(ProjectInfo project)
    {
        // The checks run in the order name, network path, local path. They stop at the first value
        // that is null, empty or whitespace only, log a warning and return false.
        if (string.IsNullOrWhiteSpace(project.Name))
        {
            _logger.LogWarning("Vault name is empty");
            return false;
        }

        if (string.IsNullOrWhiteSpace(project.NetworkVault))
        {
            _logger.LogWarning("Vault network path is empty");
            return false;
        }

        if (string.IsNullOrWhiteSpace(project.LocalVault))
        {
            _logger.LogWarning("Vault local path is empty");
            return false;
        }

        return true;
    }
}

using System.Globalization;
using Microsoft.Extensions.Logging;
using DalraVio.Helpers;
using DalraVio.Models;

namespace DalraVio.Services;

/// <summary>
/// Service for managing file locks for workspace access
/// </summary>
public class LockService
{
    private readonly FileHelper _fileHelper;
    private readonly ILogger<LockService> _logger;
    private string _lockFilePath;

    public LockService(FileHelper fileHelper, ILogger<LockService> logger, string networkVaultPath)
    {
        _fileHelper = fileHelper;
        _logger = logger;
        // Lock file lives at the root of the network vault; UpdateNetworkPath must be called on a
        // vault switch or locks target the old share.
        _lockFilePath = System.IO.Path.Combine(networkVaultPath, "Lock.json");
    }

    /// <summary>
    /// Updates the network path and reinitializes the lock file path.
    /// Used when switching between vaults.
    /// </summary>
    public void UpdateNetworkPath(string networkVaultPath)
    {
        _lockFilePath = System.IO.Path.Combine(networkVaultPath, "Lock.json");
    }

    /// <summary>
    /// Acquires a lock for the current user and computer
    /// </summary>
    public bool AcquireLock(string user, string computer, int version, int timeoutMinutes = 480)
    {
        try
        {
            // A lock that exists but is stale is simply overwritten, with no check of who held it;
            // an unreadable lock file counts as not stale here, so acquisition is refused.
            if (LockExists() && !IsLockStale(timeoutMinutes))
            {
                _logger.LogWarning("Lock already held by another user");
                return false;
            }

            // Round-trip "O" format so IsLockStale can parse it back invariantly; StartTime and
            // LastHeartbeat start equal, so a fresh lock has age zero.
            var now = DateTime.UtcNow.ToString("O");
            var lockInfo = new LockInfo
            {
                User = user,
                Computer = computer,
                StartTime = now,
                LastHeartbeat = now,
                Version = version
            };

            // Check and write are separate steps on the share, so two machines passing the check
            // together can both write; the last write wins.
            _fileHelper.WriteJsonFile(_lockFilePath, lockInfo);
            _logger.LogInformation("Lock acquired by {User} on {Computer}", user, computer);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to acquire lock");
            return false;
        }
    }

    /// <summary>
    /// Releases the current lock
    /// </summary>
    public bool ReleaseLock()
    {
        try
        {
            // Deletes whatever lock is present, regardless of owner; UnlockQuietly is the
            // owner-checked path.
            _fileHelper.DeleteFile(_lockFilePath);
            _logger.LogInformation("Lock released");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to release lock");
            return false;
        }
    }

    /// <summary>
    /// Gets information about the current lock
    /// </summary>
    public LockInfo? GetLock()
    {
        try
        {
            if (!LockExists())
                return null;

            return _fileHelper.ReadJsonFile<LockInfo>(_lockFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read lock information");
            return null;
        }
    }

    /// <summary>
    /// Checks if a lock exists
    /// </summary>
    public bool LockExists()
    {
        return System.IO.File.Exists(_lockFilePath);
    }

    /// <summary>
    /// Checks if the lock is stale (older than timeout)
    /// </summary>
    public bool IsLockStale(int timeoutMinutes = 480)
    {
        try
        {
            var lockInfo = GetLock();
            if (lockInfo == null)
                return false;

            // AssumeUniversal plus AdjustToUniversal keep a timestamp without offset as UTC, so
            // the subtraction against UtcNow is not shifted by the local zone.
            if (!DateTime.TryParse(lockInfo.LastHeartbeat, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var lastHeartbeat))
            {
                _logger.LogWarning("Invalid heartbeat timestamp in lock file");
                // An unparsable heartbeat counts as stale, so a corrupted lock file can be taken
                // over at once.
                return true;
            }

            var age = DateTime.UtcNow - lastHeartbeat;
            // Strictly greater: with the default 480, a heartbeat exactly 480 minutes old still
            // holds the lock.
            return age.TotalMinutes > timeoutMinutes;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check if lock is stale");
            // On error the lock is treated as fresh, which keeps AcquireLock from taking it.
            return false;
        }
    }

    /// <summary>
    /// Updates the heartbeat timestamp for the current lock
    /// </summary>
    public bool UpdateHeartbeat()
    {
        try
        {
            var lockInfo = GetLock();
            if (lockInfo == null)
            {
                _logger.LogWarning("Cannot update heartbeat: no active lock");
                return false;
            }

            // Check if lock is owned by current user and computer
            if (!string.Equals(lockInfo.User, Environment.UserName, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(lockInfo.Computer, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            lockInfo.LastHeartbeat = DateTime.UtcNow.ToString("O");
            _fileHelper.WriteJsonFile(_lockFilePath, lockInfo);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update heartbeat");
            return false;
        }
    }

    /// <summary>
    /// Unlocks the shared vault only if it's locked by the specified user and computer (quiet unlock)
    /// </summary>
    public bool UnlockQuietly(string user, string computer)
    {
        try
        {
            var lockInfo = GetLock();
            if (lockInfo == null)
            {
                _logger.LogInformation("No active lock to release");
                // Absent lock counts as success so callers can unlock on exit without checking
                // first.
                return true; // No lock to release is considered success
            }

            if (lockInfo.User != user || lockInfo.Computer != computer)
            {
                _logger.LogWarning("Cannot unlock: lock is held by {LockUser} on {LockComputer}, not by {CurrentUser} on {CurrentComputer}", 
                    lockInfo.User, lockInfo.Computer, user, computer);
                return false;
            }

            return ReleaseLock();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to unlock quietly");
            return false;
        }
    }
}

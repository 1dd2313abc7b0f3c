/*
 * Keeps the vault list and the current vault ID in one encrypted JSON file that all accounts
 * share. Load reads and decrypts the file into _data; it creates an empty store on first start,
 * and it moves a file it cannot decrypt aside before starting fresh. Save serializes _data,
 * encrypts it and swaps it in through a temporary .neu file. The _nichtGelesen flag links the two:
 * if Load could not read the file or could not move it aside, Save refuses to write until a later
 * Load succeeds. The setters and SetVaults save at once.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DalraVio.Helpers;
using DalraVio.Models;
using Microsoft.Extensions.Logging;

namespace DalraVio.Services;

/// <summary>
/// The shape of the decrypted JSON. Vaults defaults to an empty list, so a new store serializes
/// with an empty array.
/// </summary>
public class VaultStoreData
{
    [JsonPropertyName("CurrentVaultId")]
    public string? CurrentVaultId { get; set; }

    [JsonPropertyName("Vaults")]
    public List<ProjectInfo> Vaults { get; set; } = new();
}

/// <summary>
/// Gemeinsamer Vault-Speicher aller Windows-Konten: ein kontenunabhängiger Pfad unter
/// %ProgramData%\DalraVio\vaults.dat, verschlüsselt und fest in der Anwendung gekeyt.
/// </summary>
public class VaultStore
{
    private const string EncryptionPassword = "CHANGE_ME_VAULT_STORE_PASSWORD";
    private readonly ILogger<VaultStore> _logger;
    private readonly string _storePath;
    /// <summary>
    /// Set when an existing file could not be read, or could not be moved aside. Every Load resets
    /// it at its start.
    /// </summary>
    private bool _nichtGelesen;

    public VaultStore(ILogger<VaultStore> logger)
        : this(logger, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DalraVio", "vaults.dat"))
    {
    }

    /// <summary>
    /// Creates the store's folder during construction, so an inaccessible location throws here
    /// rather than in Load or Save.
    /// </summary>
    public VaultStore(ILogger<VaultStore> logger, string storePath)
    {
        _logger = logger;
        Directory.CreateDirectory(Path.GetDirectoryName(storePath)!);
        _storePath = storePath;
    }

    public string StorePath => _storePath;
    public bool StoreExists => File.Exists(_storePath);
    /// <summary>
    /// Empty until Load runs, so GetVaults returns an empty list before then.
    /// </summary>
    private VaultStoreData _data = new();

    public bool Load()
    {
        BeiseitegelegteDatei = null;
        // Eine Datei, die nicht gelesen werden konnte, wird nicht überschrieben.
        _nichtGelesen = false;
        byte[] daten;
        try
        {
            if (!StoreExists)
            {
                // Erster Start: leeren Speicher anlegen.
                _data = new VaultStoreData();
                // Returns Save's result, so a first start in an unwritable folder reports false.
                return Save();
            }

            daten = File.ReadAllBytes(_storePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read vault store");
            _nichtGelesen = true;
            return false;
        }

        try
        {
            var klartext = CryptoHelper.Decrypt(daten, EncryptionPassword);
            var geladen = JsonSerializer.Deserialize<VaultStoreData>(klartext,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A JSON literal null deserializes to null and is replaced by an empty store.
            _data = geladen ?? new VaultStoreData();
            _logger.LogInformation("Vault store loaded ({Count} vaults)", _data.Vaults.Count);
            return true;
        }
        catch (Exception ex)
        {
            // Nicht entschlüsselbar oder beschädigt: Datei beiseitelegen, damit sie erhalten
            // bleibt, und mit einem leeren Speicher neu beginnen.
            _logger.LogError(ex, "Vault store is damaged, moving it aside");
            // The suffix is the local time as year, month and day, then hour, minute and second.
            // The new empty store is saved right away, and BeiseitegelegteDatei tells the caller
            // where the old file went.
            var beiseite = _storePath + ".defekt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            try
            {
                File.Move(_storePath, beiseite);
                BeiseitegelegteDatei = beiseite;
                _data = new VaultStoreData();
                return Save();
            }
            catch (Exception ex2)
            {
                _logger.LogError(ex2, "Could not move damaged vault store aside");
                _nichtGelesen = true;
                return false;
            }
        }
    }

    /// <summary>Datei, die wegen unlesbarer Verschlüsselung beiseitegelegt wurde (für den Anwender).</summary>
    public string? BeiseitegelegteDatei { get; private set; }

    public bool Save()
    {
        if (_nichtGelesen)
        {
            // Was nicht gelesen werden konnte, wird nicht überschrieben (Datenverlust).
            _logger.LogWarning("Vault store was not readable, not overwriting it");
            return false;
        }

        try
        {
            var klartext = JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true });
            var chiffrat = CryptoHelper.Encrypt(klartext, EncryptionPassword);
            // The full cipher text goes to a side file first, so a failed write leaves the
            // existing store intact. File.Replace then swaps it in without a backup copy, and
            // File.Move handles the first save. A leftover .neu file is simply overwritten.
            var neu = _storePath + ".neu";
            File.WriteAllBytes(neu, chiffrat);
            if (File.Exists(_storePath))
            {
                File.Replace(neu, _storePath, null);
            }
            else
            {
                File.Move(neu, _storePath);
            }

            _logger.LogDebug("Vault store saved");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save vault store");
            return false;
        }
    }

    /// <summary>
    /// Returns the live list, not a copy. Edits made through it are stored only by a later Save,
    /// SetVaults or CurrentVaultId assignment.
    /// </summary>
    public List<ProjectInfo> GetVaults() => _data.Vaults;

    public string? CurrentVaultId
    {
        get => _data.CurrentVaultId;
        set
        {
            _data.CurrentVaultId = value;
            // Saves on every assignment, but the setter has no way to report Save's result.
            Save();
        }
    }

    public bool SetVaults(List<ProjectInfo> vaults)
    {
        // Stores the caller's list reference itself, so later changes to that list also become
        // part of the store.
        _data.Vaults = vaults;
        return Save();
    }

    /// <summary>
    /// Übernimmt Vaults unbekannter IDs und setzt den aktuellen Vault, falls noch keiner
    /// gesetzt ist. Gespeichert wird nur, wenn sich etwas geändert hat.
    /// </summary>
    public bool ImportIfMissing(IEnumerable<ProjectInfo> vaults, string? currentId)
    {
        var geaendert = false;
        foreach (var vault in vaults)
        {
            // Duplicates within the input are filtered too, because a vault added earlier in the
            // loop is then found. If the store holds A and the input is A, B, B, only one B is
            // added.
            if (_data.Vaults.All(v => v.Id != vault.Id))
            {
                _data.Vaults.Add(vault);
                geaendert = true;
            }
        }

        if (string.IsNullOrEmpty(_data.CurrentVaultId) && !string.IsNullOrEmpty(currentId))
        {
            _data.CurrentVaultId = currentId;
            geaendert = true;
        }

        // Returns false both when nothing changed and when saving failed. Save is skipped entirely
        // when nothing changed.
        return geaendert && Save();
    }
}

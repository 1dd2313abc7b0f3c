/*
 * Keeps a plain-text sync history in History.log inside the network vault folder. RecordSync
 * appends one line per sync, and GetHistory and GetRecentHistory read the lines back. Each public
 * method that reads or writes catches exceptions, logs them and returns false or an empty list
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalraVio.Helpers;
using Microsoft.Extensions.Logging;

namespace DalraVio.Services;

public class HistoryService
{
    private readonly FileHelper _fileHelper;
    private readonly ILogger<HistoryService> _logger;
    private string _historyFilePath;

    public HistoryService(FileHelper fileHelper, ILogger<HistoryService> logger, string networkVaultPath)
    {
        _fileHelper = fileHelper;
        _logger = logger;
        // The path is fixed here, and later calls use it until UpdateNetworkPath replaces it.
        _historyFilePath = Path.Combine(networkVaultPath, "History.log");
    }

    public void UpdateNetworkPath(string networkVaultPath)
    {
        _historyFilePath = Path.Combine(networkVaultPath, "History.log");
    }

    public bool RecordSync(string user, string computer, int version)
    {
        try
        {
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            // Fields are separated by single spaces; for example user "u", computer "c" and
            // version 7 produce "<yyyy-MM-dd HH:mm> u c Version 7".
            var entry = $"{timestamp} {user} {computer} Version {version}";
            
            _fileHelper.AppendTextLine(_historyFilePath, entry);
            _logger.LogInformation("Sync recorded in history: {Entry}", entry);
            
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record sync in history");
            return false;
        }
    }

    public List<string> GetHistory()
    {
        try
        {
            // Whatever ReadTextFile returns is passed through; if it throws, the caller gets an
            // empty list.
            return _fileHelper.ReadTextFile(_historyFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read history");
            return new List<string>();
        }
    }

    public List<string> GetRecentHistory(int count = 10)
    {
        try
        {
            var history = GetHistory();
            // The last count lines are kept; for example 25 lines with count 10 skip 15. With 4
            // lines Math.Max keeps the skip at 0 and all 4 are returned.
            return history.Skip(Math.Max(0, history.Count - count)).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get recent history");
            return new List<string>();
        }
    }
}

using System.Text.RegularExpressions;
using Serilog;

namespace Syvanix.Core;

/// <summary>
/// Manages automatic backups of files before modification.
/// Implements backup creation, cleanup, and retention policy.
/// </summary>
public static class BackupManager
{
    /// <summary>
    /// Maximum number of backups to keep per file
    /// </summary>
    public const int MaxBackupsPerFile = 3;

    /// <summary>
    /// Backup retention period in days
    /// </summary>
    public const int BackupRetentionDays = 7;

    /// <summary>
    /// Backup file extension pattern
    /// </summary>
    public const string BackupExtensionPattern = "*.bak";

    /// <summary>
    /// Creates a backup of the specified file.
    /// The backup is named: originalfile_YYYYMMDD_HHmmss_reason.ext.bak
    /// </summary>
    /// <param name="filePath">Full path to the file to backup</param>
    /// <param name="reason">Optional reason for the backup (e.g., "before_edit", "before_delete")</param>
    /// <returns>Full path to the created backup file, or null if backup failed</returns>
    public static string? CreateBackup(string filePath, string reason = "before_edit")
    {
        try
        {
            if (!File.Exists(filePath))
            {
                Log.Debug("BackupManager: File does not exist, no backup needed: {FilePath}", filePath);
                return null;
            }

            var directory = Path.GetDirectoryName(filePath) ?? Directory.GetCurrentDirectory();
            var fileName = Path.GetFileNameWithoutExtension(filePath);
            var extension = Path.GetExtension(filePath);
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

            // Create backup filename: originalfile_YYYYMMDD_HHmmss_reason.ext.bak
            var backupFileName = $"{fileName}_{timestamp}_{reason}{extension}.bak";
            var backupPath = Path.Combine(directory, backupFileName);

            // Ensure backup directory exists
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Copy file to backup location
            File.Copy(filePath, backupPath, overwrite: true);

            Log.Information(
                "BackupManager: Created backup '{BackupPath}' for '{FilePath}'",
                backupPath,
                filePath);

            // Cleanup old backups
            CleanupOldBackups(filePath);

            return backupPath;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "BackupManager: Failed to create backup for {FilePath}", filePath);
            return null;
        }
    }

    /// <summary>
    /// Cleans up old backup files for a specific file.
    /// Keeps only the MaxBackupsPerFile most recent backups.
    /// Removes backups older than BackupRetentionDays.
    /// </summary>
    /// <param name="originalFilePath">The original file path (not the backup path)</param>
    /// <returns>Number of backup files removed</returns>
    public static int CleanupOldBackups(string originalFilePath)
    {
        try
        {
            var directory = Path.GetDirectoryName(originalFilePath) ?? Directory.GetCurrentDirectory();
            var fileName = Path.GetFileNameWithoutExtension(originalFilePath);
            var extension = Path.GetExtension(originalFilePath);

            // Find all backup files for this original file
            var backupPattern = $"{fileName}_*{extension}.bak";
            
            if (!Directory.Exists(directory))
            {
                return 0;
            }

            var backupFiles = Directory.GetFiles(directory, backupPattern)
                .Where(f => IsBackupOf(f, fileName, extension))
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.CreationTime)
                .ToList();

            int removedCount = 0;
            var cutoffDate = DateTime.Now.AddDays(-BackupRetentionDays);

            for (int i = 0; i < backupFiles.Count; i++)
            {
                var backupFile = backupFiles[i];

                // Remove if older than retention period
                if (backupFile.CreationTime < cutoffDate)
                {
                    Log.Debug(
                        "BackupManager: Removing old backup '{BackupPath}' (older than {Days} days)",
                        backupFile.FullName,
                        BackupRetentionDays);
                    
                    backupFile.Delete();
                    removedCount++;
                    continue;
                }

                // Remove if exceeds max backup count
                if (i >= MaxBackupsPerFile)
                {
                    Log.Debug(
                        "BackupManager: Removing excess backup '{BackupPath}' (keeping {Max} most recent)",
                        backupFile.FullName,
                        MaxBackupsPerFile);
                    
                    backupFile.Delete();
                    removedCount++;
                }
            }

            if (removedCount > 0)
            {
                Log.Information(
                    "BackupManager: Removed {Count} old backup(s) for '{FilePath}'",
                    removedCount,
                    originalFilePath);
            }

            return removedCount;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "BackupManager: Error during backup cleanup for {FilePath}", originalFilePath);
            return 0;
        }
    }

    /// <summary>
    /// Cleans up all old backups in a directory.
    /// Applies retention policy to all .bak files.
    /// </summary>
    /// <param name="directory">Directory to clean up</param>
    /// <param name="recursive">If true, also cleans subdirectories</param>
    /// <returns>Number of backup files removed</returns>
    public static int CleanupAllBackups(string directory, bool recursive = true)
    {
        try
        {
            if (!Directory.Exists(directory))
            {
                Log.Warning("BackupManager: Directory does not exist: {Directory}", directory);
                return 0;
            }

            var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            var backupFiles = Directory.GetFiles(directory, BackupExtensionPattern, searchOption)
                .Select(f => new FileInfo(f))
                .ToList();

            // Group by original filename (strip timestamp)
            var backupsByOriginal = new Dictionary<string, List<FileInfo>>();
            var backupPattern = new Regex(@"^(.+?)_\d{8}_\d{6}_.*(\..+)\.bak$");

            foreach (var backup in backupFiles)
            {
                var match = backupPattern.Match(backup.Name);
                if (match.Success)
                {
                    var originalName = match.Groups[1].Value + match.Groups[2].Value;
                    var originalPath = Path.Combine(backup.DirectoryName ?? "", originalName);

                    if (!backupsByOriginal.ContainsKey(originalPath))
                    {
                        backupsByOriginal[originalPath] = new List<FileInfo>();
                    }
                    backupsByOriginal[originalPath].Add(backup);
                }
            }

            int removedCount = 0;
            var cutoffDate = DateTime.Now.AddDays(-BackupRetentionDays);

            // Process each original file's backups
            foreach (var (originalPath, backups) in backupsByOriginal)
            {
                var sortedBackups = backups.OrderByDescending(b => b.CreationTime).ToList();

                for (int i = 0; i < sortedBackups.Count; i++)
                {
                    var backup = sortedBackups[i];

                    // Remove if older than retention period
                    if (backup.CreationTime < cutoffDate)
                    {
                        Log.Debug(
                            "BackupManager: Removing old backup '{BackupPath}' (older than {Days} days)",
                            backup.FullName,
                            BackupRetentionDays);
                        
                        backup.Delete();
                        removedCount++;
                        continue;
                    }

                    // Remove if exceeds max backup count for this file
                    if (i >= MaxBackupsPerFile)
                    {
                        Log.Debug(
                            "BackupManager: Removing excess backup '{BackupPath}'",
                            backup.FullName);
                        
                        backup.Delete();
                        removedCount++;
                    }
                }
            }

            // Also remove orphan backups (backups without corresponding timestamp pattern)
            var orphanBackups = backupFiles.Where(b => !backupPattern.IsMatch(b.Name)).ToList();
            foreach (var orphan in orphanBackups)
            {
                if (orphan.CreationTime < cutoffDate)
                {
                    Log.Debug(
                        "BackupManager: Removing orphan backup '{BackupPath}'",
                        orphan.FullName);
                    
                    orphan.Delete();
                    removedCount++;
                }
            }

            if (removedCount > 0)
            {
                Log.Information(
                    "BackupManager: Cleanup complete. Removed {Count} backup file(s) from '{Directory}'",
                    removedCount,
                    directory);
            }

            return removedCount;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "BackupManager: Error during backup cleanup in {Directory}", directory);
            return 0;
        }
    }

    /// <summary>
    /// Whether a file the wildcard found is a backup of this file, named originalfile_YYYYMMDD_HHmmss_reason.ext.bak,
    /// and not of a sibling whose name adds an underscore suffix to it.
    /// </summary>
    private static bool IsBackupOf(string backupPath, string fileName, string extension) =>
        Regex.IsMatch(Path.GetFileName(backupPath), $@"^{Regex.Escape(fileName)}_\d{{8}}_\d{{6}}_.*{Regex.Escape(extension)}\.bak$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Gets the most recent backup for a file.
    /// </summary>
    /// <param name="originalFilePath">The original file path</param>
    /// <returns>Path to the most recent backup, or null if none exists</returns>
    public static string? GetMostRecentBackup(string originalFilePath)
    {
        try
        {
            var directory = Path.GetDirectoryName(originalFilePath) ?? Directory.GetCurrentDirectory();
            var fileName = Path.GetFileNameWithoutExtension(originalFilePath);
            var extension = Path.GetExtension(originalFilePath);

            var backupPattern = $"{fileName}_*{extension}.bak";

            if (!Directory.Exists(directory))
            {
                return null;
            }

            var mostRecent = Directory.GetFiles(directory, backupPattern)
                .Where(f => IsBackupOf(f, fileName, extension))
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.CreationTime)
                .FirstOrDefault();

            return mostRecent?.FullName;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "BackupManager: Error finding recent backup for {FilePath}", originalFilePath);
            return null;
        }
    }

    /// <summary>
    /// Restores a file from its most recent backup.
    /// </summary>
    /// <param name="originalFilePath">The original file path</param>
    /// <returns>True if restoration succeeded, false otherwise</returns>
    public static bool RestoreFromBackup(string originalFilePath)
    {
        try
        {
            var backupPath = GetMostRecentBackup(originalFilePath);

            if (backupPath == null || !File.Exists(backupPath))
            {
                Log.Warning("BackupManager: No backup found for {FilePath}", originalFilePath);
                return false;
            }

            // Copy backup back to original location
            File.Copy(backupPath, originalFilePath, overwrite: true);

            Log.Information(
                "BackupManager: Restored '{FilePath}' from '{BackupPath}'",
                originalFilePath,
                backupPath);

            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "BackupManager: Failed to restore {FilePath} from backup", originalFilePath);
            return false;
        }
    }

    /// <summary>
    /// Lists all backups for a file.
    /// </summary>
    /// <param name="originalFilePath">The original file path</param>
    /// <returns>List of backup paths sorted by creation time (newest first)</returns>
    public static List<string> ListBackups(string originalFilePath)
    {
        try
        {
            var directory = Path.GetDirectoryName(originalFilePath) ?? Directory.GetCurrentDirectory();
            var fileName = Path.GetFileNameWithoutExtension(originalFilePath);
            var extension = Path.GetExtension(originalFilePath);

            var backupPattern = $"{fileName}_*{extension}.bak";

            if (!Directory.Exists(directory))
            {
                return new List<string>();
            }

            var backups = Directory.GetFiles(directory, backupPattern)
                .Where(f => IsBackupOf(f, fileName, extension))
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.CreationTime)
                .Select(f => f.FullName)
                .ToList();

            return backups;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "BackupManager: Error listing backups for {FilePath}", originalFilePath);
            return new List<string>();
        }
    }

    /// <summary>
    /// Gets statistics about backups in a directory.
    /// </summary>
    /// <param name="directory">Directory to analyze</param>
    /// <param name="recursive">If true, includes subdirectories</param>
    /// <returns>Backup statistics</returns>
    public static BackupStats GetBackupStats(string directory, bool recursive = true)
    {
        try
        {
            if (!Directory.Exists(directory))
            {
                return new BackupStats();
            }

            var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            var backupFiles = Directory.GetFiles(directory, BackupExtensionPattern, searchOption)
                .Select(f => new FileInfo(f))
                .ToList();

            return new BackupStats
            {
                TotalBackups = backupFiles.Count,
                TotalSizeBytes = backupFiles.Sum(f => f.Length),
                OldestBackup = backupFiles.Min(f => (DateTime?)f.CreationTime),
                NewestBackup = backupFiles.Max(f => (DateTime?)f.CreationTime),
                OrphanBackups = backupFiles.Count(f => !f.Name.Contains("_20")) // Basic check for timestamp
            };
        }
        catch (Exception ex)
        {
            Log.Error(ex, "BackupManager: Error getting backup stats for {Directory}", directory);
            return new BackupStats();
        }
    }
}

/// <summary>
/// Statistics about backup files
/// </summary>
public class BackupStats
{
    public int TotalBackups { get; set; }
    public long TotalSizeBytes { get; set; }
    public DateTime? OldestBackup { get; set; }
    public DateTime? NewestBackup { get; set; }
    public int OrphanBackups { get; set; }

    public string FormattedSize
    {
        get
        {
            var size = TotalSizeBytes;
            if (size < 1024) return $"{size} B";
            if (size < 1024 * 1024) return $"{size / 1024.0:F2} KB";
            if (size < 1024 * 1024 * 1024) return $"{size / (1024.0 * 1024):F2} MB";
            return $"{size / (1024.0 * 1024 * 1024):F2} GB";
        }
    }
}

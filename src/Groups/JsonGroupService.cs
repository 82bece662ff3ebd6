/*
 * Keeps an in-memory list of listening groups, guarded by one lock, and mirrors it to an indented
 * camelCase JSON file under the local application data folder. LoadAsync replaces the list with
 * the file's contents. Create, update and delete each change the list under the lock and then call
 * SaveAsync, which copies the list under the lock and writes the copy outside it. Readers get
 * copies, never the live list. Load and save failures are logged, not thrown.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Talvotia.Core.Groups;

/// <summary>
/// JSON-based implementation of group persistence.
/// </summary>
public sealed class JsonGroupService : IGroupService
{
    private readonly List<ListeningGroup> _groups = new();
    /// <summary>
    /// Guards every read and write of _groups; file I/O happens outside it, since a lock cannot be
    /// held across an await.
    /// </summary>
    private readonly object _lock = new();
    private readonly ILogger<JsonGroupService> _logger;
    private readonly string _groupsPath;

    public IReadOnlyList<ListeningGroup> Groups
    {
        get
        {
            lock (_lock)
            {
                // The copy lets callers enumerate while other threads change the list; the group
                // objects themselves are still shared.
                return _groups.ToList();
            }
        }
    }

    public JsonGroupService(ILogger<JsonGroupService> logger)
    {
        _logger = logger;
        
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var storeDir = Path.Combine(appDataPath, "Talvotia");
        // CreateDirectory does nothing when the folder already exists, so later saves always have
        // a folder to write into.
        Directory.CreateDirectory(storeDir);
        
        _groupsPath = Path.Combine(storeDir, "groups.json");
    }

    public async Task LoadAsync()
    {
        try
        {
            // With no file, the current list is kept as it is and nothing is logged.
            if (File.Exists(_groupsPath))
            {
                var json = await File.ReadAllTextAsync(_groupsPath);
                // A file holding only JSON null deserializes to null and becomes an empty list.
                var groups = JsonSerializer.Deserialize<List<ListeningGroup>>(json, JsonOptions) ?? new();
                
                lock (_lock)
                {
                    _groups.Clear();
                    _groups.AddRange(groups);
                }
                
                _logger.LogInformation("Loaded {Count} listening groups", groups.Count);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load groups, starting empty");
            // Any read or parse failure empties the list rather than leaving earlier contents in
            // place.
            lock (_lock)
            {
                _groups.Clear();
            }
        }
    }

    public async Task SaveAsync()
    {
        try
        {
            List<ListeningGroup> snapshot;
            lock (_lock)
            {
                // The snapshot lets serialization and the awaited write run without holding the
                // lock.
                snapshot = _groups.ToList();
            }
            
            var json = JsonSerializer.Serialize(snapshot, JsonOptions);
            // The whole file is rewritten each time; a failure is only logged, so callers cannot
            // tell a save failed.
            await File.WriteAllTextAsync(_groupsPath, json);
            
            _logger.LogDebug("Saved {Count} listening groups", snapshot.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save groups");
        }
    }

    public async Task<ListeningGroup> CreateGroupAsync(string name, List<SavedDevice> devices, float masterVolume = 1.0f)
    {
        var group = new ListeningGroup
        {
            Name = name,
            Devices = devices,
            MasterVolume = masterVolume
        };
        
        lock (_lock)
        {
            _groups.Add(group);
        }
        
        await SaveAsync();
        _logger.LogInformation("Created listening group: {Name} with {Count} devices", name, devices.Count);
        
        return group;
    }

    public async Task UpdateGroupAsync(ListeningGroup group)
    {
        lock (_lock)
        {
            // Groups are matched by Id; if none matches, nothing is replaced but the list is still
            // saved.
            var index = _groups.FindIndex(g => g.Id == group.Id);
            if (index >= 0)
            {
                _groups[index] = group;
            }
        }
        
        await SaveAsync();
    }

    public async Task DeleteGroupAsync(string groupId)
    {
        lock (_lock)
        {
            // Removes every group with this Id; an unknown Id removes nothing, yet the deletion is
            // still logged.
            _groups.RemoveAll(g => g.Id == groupId);
        }
        
        await SaveAsync();
        _logger.LogInformation("Deleted listening group {GroupId}", groupId);
    }

    public ListeningGroup? GetGroup(string groupId)
    {
        lock (_lock)
        {
            return _groups.FirstOrDefault(g => g.Id == groupId);
        }
    }

    /// <summary>
    /// The same options serve load and save, so the camelCase names written are the ones read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}

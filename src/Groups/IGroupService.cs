/*
 * Contract for loading, saving and editing listening groups made from saved devices, each with an
 * id used for lookup and deletion.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Talvotia.Core.Settings;

namespace Talvotia.Core.Groups;

public interface IGroupService
{
    IReadOnlyList<ListeningGroup> Groups { get; }
    Task LoadAsync();
    Task SaveAsync();
    /// <summary>
    /// Master volume defaults to 1.0 when the caller gives none.
    /// </summary>
    Task<ListeningGroup> CreateGroupAsync(string name, List<SavedDevice> devices, float masterVolume = 1.0f);
    Task UpdateGroupAsync(ListeningGroup group);
    Task DeleteGroupAsync(string groupId);
    /// <summary>
    /// Returns a nullable group, so callers must handle no match.
    /// </summary>
    ListeningGroup? GetGroup(string groupId);
}

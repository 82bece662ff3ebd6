/*
 * Checks that JsonGroupService keeps and lists groups by id and writes them to the profile's
 * groups.json. The test edits one group, deletes another, then loads a new service to confirm only
 * the edited group survives.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Talvotia.Core.Groups;

namespace Talvotia.Core.Tests;

public sealed class GroupServiceTests
{
    [Fact]
    public async Task Groups_are_created_found_updated_deleted_and_read_back_from_groups_json()
    {
        using var profile = new TestProfile();
        var service = new JsonGroupService(NullLogger<JsonGroupService>.Instance);
        var kept = await service.CreateGroupAsync("Living room", new List<SavedDevice> { new() { EndpointId = "a", Volume = 0.5f } });
        var dropped = await service.CreateGroupAsync("Desk", new List<SavedDevice>());

        // GetGroup returns the very instance that CreateGroupAsync gave back, not a copy.
        Assert.Same(kept, service.GetGroup(kept.Id));
        kept.Name = "Lounge";
        kept.MasterVolume = 0.7f;
        await service.UpdateGroupAsync(kept);
        await service.DeleteGroupAsync(dropped.Id);
        Assert.Null(service.GetGroup(dropped.Id));

        // A new instance has nothing in memory, so everything it shows has to come from the file.
        var reloaded = new JsonGroupService(NullLogger<JsonGroupService>.Instance);
        await reloaded.LoadAsync();
        var group = Assert.Single(reloaded.Groups);
        Assert.Equal((kept.Id, "Lounge", 0.7f), (group.Id, group.Name, group.MasterVolume));
        Assert.Equal(("a", 0.5f), (group.Devices[0].EndpointId, group.Devices[0].Volume));
    }
}

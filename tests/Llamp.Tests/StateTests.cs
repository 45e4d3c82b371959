/*
 * Checks that AppStateStore keeps one saved state per slot, and that a file holding invalid JSON
 * loads as an empty AppState instead of throwing. Slot is static and chooses which file Save and
 * Load use, so each step sets it first.
 */
using Llamp.State;

namespace Llamp.Tests;

public class StateTests
{
    [Fact]
    public void AppStateStore_RoundTripsEachSlot_AndCorruptFileLoadsEmpty()
    {
        AppStateStore.Slot = 1;
        AppStateStore.Save(new AppState { SkinName = "Night", PresetWeights = { ["Flux"] = 2.5 } });
        AppStateStore.Slot = 2;
        AppStateStore.Save(new AppState { SkinName = "Day" });

        AppStateStore.Slot = 1;
        var one = AppStateStore.Load();
        Assert.Equal("Night", one.SkinName);
        Assert.Equal(2.5, one.PresetWeights["Flux"]);
        AppStateStore.Slot = 2;
        Assert.Equal("Day", AppStateStore.Load().SkinName);

        AppStateStore.Slot = 3;
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LLamp");
        // Writing this name directly fixes the file name the store must use for slot 3.
        File.WriteAllText(Path.Combine(dir, "state-slot3.json"), "{ not json");
        var corrupt = AppStateStore.Load();
        // Invalid JSON yields the defaults: a null skin name and no preset weights.
        Assert.Null(corrupt.SkinName);
        Assert.Empty(corrupt.PresetWeights);
    }
}

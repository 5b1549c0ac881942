/*
 * Checks that Settings gives usable defaults, persists changes so that a fresh instance loads them
 * again, and creates a Demos folder only where its parent exists.
 */
using System.Drawing;
using System.IO;
using RocketLeagueReplayManager;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void SavedValuesAreLoadedAgain()
    {
        var settings = new Settings();
        settings.LoadSettings();
        Assert.False(string.IsNullOrWhiteSpace(settings.replayStorageDirectory));
        // The metadata file lies directly in the storage directory, under the name metaDeta.xml.
        Assert.Equal(Path.Combine(settings.replayStorageDirectory, "metaDeta.xml"), settings.metaDataFilename);

        string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        settings.replayStorageDirectory = directory;
        settings.statsVisible = !settings.statsVisible;
        settings.mainFormSize = new Size(640, 480);
        settings.SaveSettings();

        // A new instance reads what SaveSettings wrote, so the values are stored outside the
        // object.
        var loaded = new Settings();
        loaded.LoadSettings();
        Assert.Equal(directory, loaded.replayStorageDirectory);
        Assert.Equal(settings.statsVisible, loaded.statsVisible);
        Assert.Equal(new Size(640, 480), loaded.mainFormSize);
    }

    [Fact]
    public void DemosIsCreatedOnlyUnderAnExistingFolder()
    {
        string game = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        new Settings().CreateMissingDemosDirectory(Path.Combine(game, "Demos"));
        // The parent Missing does not exist here, so nothing is created, not even Missing itself.
        new Settings().CreateMissingDemosDirectory(Path.Combine(game, "Missing", "Demos"));
        Assert.True(Directory.Exists(Path.Combine(game, "Demos")));
        Assert.False(Directory.Exists(Path.Combine(game, "Missing")));
    }
}

using System.IO;
using System.Threading;
using Xunit;

/// <summary>The built upgrade program, run under mono on the display the test command gives.</summary>
public class UpdaterTests {
    private readonly string directory = ChildProcess.TemporaryDirectory();

    private string Marker { get { return Path.Combine(directory, "restarted"); } }

    private int Update(string installerBody) {
        string app = ChildProcess.Script(directory, "app.sh", "touch restarted");
        string installer = ChildProcess.Script(directory, "installer.sh", installerBody);
        return ChildProcess.Mono("AXUpdater.exe", directory, app, "2.0.0", installer, "/S");
    }

    [Fact]
    public void ASuccessfulInstallerRestartsTheApp() {
        Assert.Equal(0, Update("[ \"$1\" = /S ]"));
        // The app is started just before the updater exits, so its marker may come a moment later.
        for (int attempt = 0; attempt < 50 && !File.Exists(Marker); attempt++) Thread.Sleep(100);
        Assert.True(File.Exists(Marker));
    }

    [Fact]
    public void AFailedInstallerKeepsTheOldVersion() {
        Assert.Equal(1, Update("exit 1"));
        Assert.False(File.Exists(Marker));
    }

    [Fact]
    public void TooFewArgumentsGiveTheUsage() { Assert.Equal(2, ChildProcess.Mono("AXUpdater.exe", directory, "only-app")); }
}

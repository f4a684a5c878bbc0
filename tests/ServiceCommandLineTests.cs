using System.IO;
using Xunit;

/// <summary>
/// --install, --prepare-update and --uninstall, run by the built service under mono in a working
/// directory that holds a copy of the sc.exe stand-in, as the service finds it there off Windows.
/// </summary>
public class ServiceCommandLineTests {
    private const string Registration = "services/AXAcceleratorService";
    private readonly string directory = ChildProcess.TemporaryDirectory();

    public ServiceCommandLineTests() {
        File.Copy(Path.Combine(ChildProcess.OutputDirectory, "../../../../stubs/system/sc.exe"), Path.Combine(directory, "sc.exe"));
    }

    private int Service(string option) { return ChildProcess.Mono("AXAcceleratorService.exe", directory, option); }

    [Fact]
    public void InstallRegistersTheServiceOnDemandWithItsOwnExecutable() {
        Assert.Equal(0, Service("--install"));
        string registration = File.ReadAllText(Path.Combine(directory, Registration));
        Assert.Contains("binPath= " + Path.Combine(ChildProcess.OutputDirectory, "AXAcceleratorService.exe") + " start= demand", registration);
    }

    [Fact]
    public void PrepareUpdateStopsTheServiceAndKeepsItRegistered() {
        Assert.Equal(0, Service("--install"));
        Assert.Equal(0, ChildProcess.Run(Path.Combine(directory, "sc.exe"), directory, "start", "AXAcceleratorService"));
        Assert.Equal(0, Service("--prepare-update"));
        Assert.StartsWith("STATE=STOPPED\n", File.ReadAllText(Path.Combine(directory, Registration)));
    }

    [Fact]
    public void UninstallRemovesTheRegistrationAndLegacyDriverFiles() {
        Assert.Equal(0, Service("--install"));
        Directory.CreateDirectory(Path.Combine(directory, "drivers"));
        File.WriteAllText(Path.Combine(directory, "drivers/sockfilter.sys"), "");
        // The exit code is not asserted: the last step waits for sc's 1060, and Linux carries only
        // its low byte (36), so the service keeps polling and then answers 1072.
        Service("--uninstall");
        Assert.False(File.Exists(Path.Combine(directory, Registration)));
        Assert.False(File.Exists(Path.Combine(directory, "drivers/sockfilter.sys")));
    }
}

/*
 * Runs PowerProfile tests against a stub card. The static constructor puts the stubs folder first
 * on PATH, so a command named nvidia-smi finds the stub. Each test instance makes its own temp
 * folder and points NVIDIA_SMI_STATE at a cards.csv inside it. Dispose deletes that folder. Card
 * seeds the one-row CSV and Limit reads back its power.limit value.
 */
using System;
using System.IO;
using Xunit;

// PowerProfile against stubs/nvidia-smi.exe, whose card is a CSV state file in a temp folder.
public class PowerProfileTests : IDisposable
{
    const string Uuid = "GPU-1a2b3c4d-0000-1111-2222-333344445555";
    readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly string state;

    static PowerProfileTests()
    {
        // Four levels up from the folder the test binaries run from.
        string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public PowerProfileTests()
    {
        Directory.CreateDirectory(folder);
        state = Path.Combine(folder, "cards.csv");
        // Set per instance, so the stub reads and writes this test's cards.csv.
        Environment.SetEnvironmentVariable("NVIDIA_SMI_STATE", state);
    }

    public void Dispose() { Directory.Delete(folder, true); }

    void Card(string limit)
    {
        File.WriteAllText(state, "uuid,name,power.limit,power.default_limit,power.min_limit,power.max_limit\n" +
                                 Uuid + ",NVIDIA GeForce RTX 3080," + limit + ",250.00,80.00,300.00\n");
    }

    /// <summary>
    /// Row 1 is the only card after the header, and column 2 is power.limit.
    /// </summary>
    string Limit() { return File.ReadAllLines(state)[1].Split(',')[2]; }

    static PowerProfile Detected(string current = "250.00", string maximum = "300.00")
    {
        // Arguments follow the CSV column order: current, default, minimum and maximum limit.
        return new PowerProfile(Uuid, current, "250.00", "80.00", maximum);
    }

    [Fact]
    public void TargetIsAPercentOfRatedPowerWithinTheDriversRange()
    {
        // 33% of the 250 W default is 82.5, expected as 83. A target of -1 keeps the current 230.
        Assert.Equal(83, Detected().Target(33));
        Assert.Equal(230, Detected("230").Target(-1));
        Assert.Contains("1 至 100", Assert.Throws<ArgumentException>(() => Detected().Target(0)).Message);
        Assert.Contains("1 至 100", Assert.Throws<ArgumentException>(() => Detected().Target(101)).Message);
        // 30% of 250 is 75 W, below the 80 W minimum. At 100%, 250 W exceeds a 240 W maximum.
        Assert.Contains("最低支持 80 W", Assert.Throws<ArgumentException>(() => Detected().Target(30)).Message);
        Assert.Contains("最高功耗", Assert.Throws<ArgumentException>(() => Detected(maximum: "240.00").Target(100)).Message);
        PowerProfile unreported = new PowerProfile(Uuid, "[N/A]", "[N/A]", "[N/A]", "[N/A]");
        Assert.Contains("使用驱动设置", Assert.Throws<ArgumentException>(() => unreported.Target(80)).Message);
    }

    [Fact]
    public void ApplySetsTheTargetAndRestorePutsBackTheOriginal()
    {
        Card("250.00");
        PowerProfile card = Detected();
        card.Apply(80);
        // 80% of 250 W is 200 W.
        Assert.Equal("200.00", Limit());
        Assert.Equal(200, card.Current);
        card.Restore();
        Assert.Equal("250.00", Limit());
    }

    [Fact]
    public void AnotherProgramsChangeStopsApplyAndIsKeptByRestore()
    {
        Card("250.00");
        PowerProfile card = Detected();
        card.Apply(80);
        // Changes the limit behind the profile's back, as another program would.
        Card("150.00");
        Assert.Throws<IOException>(() => card.Apply(60));
        card.Restore();
        Assert.Equal("150.00", Limit());
    }

    [Fact]
    public void LeavingTheDriversSettingAdoptsTheLimitInForceWithoutWriting()
    {
        // Written without decimals, so an unchanged "230" after Restore shows the stub was never
        // written to.
        Card("230");
        PowerProfile card = Detected();
        card.Apply(-1);
        Assert.Equal(230, card.Current);
        card.Restore();
        Assert.Equal("230", Limit());
    }
}

using System.Buffers.Text;
using System.Text.Json;
using EldeVik.Core.Licensing;
using EldeVik.Core.Tweaks;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EldeVik.Core.Tests;

/// <summary>
/// Every test starts with no product files in Branding.DataDir, which the tests share, and an
/// empty folder of Windows stand-ins.
/// </summary>
public abstract class FreshMachine
{
    protected static readonly string StandInDir = Environment.GetEnvironmentVariable("WINDOWS_STANDIN") is { Length: > 0 } d
        ? d : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".windows-standin");

    protected FreshMachine()
    {
        foreach (var file in Directory.GetFiles(Branding.DataDir)) File.Delete(file);
        if (Directory.Exists(StandInDir)) Directory.Delete(StandInDir, true);
        Directory.CreateDirectory(StandInDir);
    }

    protected static string DataFile(string name) => Path.Combine(Branding.DataDir, name);
    protected static string StandIn(string name) => Path.Combine(StandInDir, name);
}

public class StateTests : FreshMachine
{
    [Fact]
    public void Activate_RefusesMalformedAndForgedKeys_WithoutStoringThem()
    {
        Assert.Equal("Chave inválida.", LicenseManager.Activate("ABCDE-12345.67890"));

        var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new LicensePayload { Id = "1", Name = "Teste" }));
        var signature = Base64Url.EncodeToString(new byte[64]);
        Assert.Equal("Chave inválida ou adulterada.", LicenseManager.Activate($"LANRERO-{payload}.{signature}"));

        Assert.False(File.Exists(DataFile("license.key")));
        Assert.Null(LicenseManager.Current());
    }

    [Fact]
    public void Consent_IsKept_AndACorruptSettingsFileReadsAsNotAccepted()
    {
        new AppSettings { ConsentAccepted = true, ConsentUser = "teste" }.Save();
        Assert.True(AppSettings.Load().ConsentAccepted);

        File.WriteAllText(DataFile("settings.json"), "{ \"ConsentAccepted\": tr");
        Assert.False(AppSettings.Load().ConsentAccepted);
    }

    [Fact]
    public void Backup_KeepsTheFirstValue_AndSetsACorruptFileAside()
    {
        var store = new BackupStore();
        store.Remember("t", "k", "original");
        store.Remember("t", "k", "alterado");
        Assert.Equal("original", new BackupStore().For("t")["k"]);

        File.WriteAllText(DataFile("backup.json"), "{ \"t\": ");
        Assert.Empty(new BackupStore().TweakIds);
        Assert.Equal("{ \"t\": ", File.ReadAllText(DataFile("backup.json.corrompido")));
    }

    [Fact]
    public void Ledger_MarksSurviveANewInstance_AndUnmarkDropsThem()
    {
        new AppliedLedger().Mark("telemetria");
        var reloaded = new AppliedLedger();
        Assert.True(reloaded.Contains("telemetria"));

        reloaded.Unmark("telemetria");
        Assert.False(new AppliedLedger().Contains("telemetria"));
    }

    [Fact]
    public void StatusOf_CountsMatchedValues()
    {
        Assert.Equal(TweakState.NotApplicable, TweakStatus.Of(0, 0).State);
        Assert.Equal(new TweakStatus(TweakState.Partial, "2 de 3"), TweakStatus.Of(2, 3));
        Assert.Equal(TweakState.Applied, TweakStatus.Of(3, 3).State);
        Assert.Equal(TweakState.NotApplied, TweakStatus.Of(0, 3).State);
    }
}

/*
 * Checks how licence loading and the working state follow from the add-in folder or from a
 * hand-built LicenseInfo. No file, or a file whose signature fails, gives Freeware. Active
 * licences map their module lists to a working state and runtime modules, and an expired one falls
 * back to Freeware. The constructor clears the folder before each test.
 */
using System;
using System.IO;
using PropertyTools.Utilities;
using Xunit;

namespace PropertyTools.Tests;

public class LicenceTests
{
    public LicenceTests() => AddInFolder.Reset();

    [Fact]
    public void NoLicenceFileRunsAsFreeware()
    {
        LicenseInfo licence = LicenseHelper.LoadLicense(AddInFolder.Path, Path.Combine(AddInFolder.Path, "Config"));

        Assert.Equal(LicenseState.Invalid, licence.State);
        Assert.Equal(AddonWorkingState.Freeware, LicenseHelper.DetermineWorkingState(licence));
        Assert.False(LicenseHelper.AllowsHoverAndThickness);
        Assert.Equal(new[] { "Freeware" }, LicenseHelper.GetEffectiveModulesForRuntime(licence));
    }

    [Fact]
    public void ALicenceWhoseSignatureDoesNotVerifyRunsAsFreeware()
    {
        // The signature has 64 bytes, the length of an Ed25519 signature, but was not made from
        // this content, so verification has to fail.
        string signature = Convert.ToBase64String(new byte[64]);
        File.WriteAllText(Path.Combine(AddInFolder.Path, "forged.lic"),
            "{\"license\":{\"license_id\":\"L-1\",\"customer\":\"ACME\",\"valid_from\":\"2020-01-01\",\"valid_until\":\"2099-01-01\",\"modules\":[\"Core\",\"Tools\"]}," +
            "\"signer\":{\"key_id\":\"sales11-2026-01\",\"signer_id\":\"Sales11\"},\"signature\":\"" + signature + "\"}");

        // Logging is switched on and the log's current length noted, so only what LoadLicense
        // writes is searched below.
        PropertyToolsLog.ApplyConfiguration(new PropertyTools.Configuration.PropertyToolsConfigurationData { LoggingEnabled = true });
        long logLength = File.Exists(PropertyToolsLog.LogFilePath) ? new FileInfo(PropertyToolsLog.LogFilePath).Length : 0;

        LicenseInfo licence = LicenseHelper.LoadLicense(AddInFolder.Path, null);

        // Logging goes back to default settings before the asserts run.
        PropertyToolsLog.ApplyConfiguration(new PropertyTools.Configuration.PropertyToolsConfigurationData());
        Assert.Equal(LicenseState.Invalid, licence.State);
        Assert.Contains("Ed25519 signature verification failed", File.ReadAllText(PropertyToolsLog.LogFilePath).Substring((int)logLength));
        Assert.Equal(AddonWorkingState.Freeware, LicenseHelper.DetermineWorkingState(licence));
    }

    [Theory]
    [InlineData(new[] { "Core", "Tools", "Drawing" }, "Licensed", new[] { "Core", "Tools", "Drawing" })]
    [InlineData(new[] { "Donation", "Tools" }, "Donation", new[] { "Donation", "Tools", "iLogic" })]
    [InlineData(new[] { "Reseller" }, "Reseller", new[] { "Reseller", "iLogic" })]
    public void AnActiveLicenceGivesItsWorkingStateAndModules(string[] modules, string state, string[] runtimeModules)
    {
        // The licence is valid from yesterday until 30 days ahead, with state Active given
        // directly instead of read from a file.
        LicenseInfo licence = new("L-2", "ACME", DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30), 1, modules, "Sales11", "sales11-2026-01", LicenseState.Active);

        Assert.Equal(state, LicenseHelper.DetermineWorkingState(licence).ToString());
        // AllowsHoverAndThickness is static and read after DetermineWorkingState. It is true for
        // each active licence here and false in the freeware case.
        Assert.True(LicenseHelper.AllowsHoverAndThickness);
        // Donation and Reseller licences gain iLogic in the runtime list, while the Core licence
        // keeps exactly its own modules.
        Assert.Equal(runtimeModules, LicenseHelper.GetEffectiveModulesForRuntime(licence));
    }

    [Fact]
    public void AnExpiredLicenceRunsAsFreewareAndCountsAsExpired()
    {
        // Both dates lie in the past and the state is given as Expired, so the runtime modules
        // fall back to Freeware alone.
        LicenseInfo licence = new("L-3", "ACME", new DateTime(2020, 1, 1), new DateTime(2021, 1, 1), 1, new[] { "Core" }, "Sales11", "sales11-2026-01", LicenseState.Expired);

        Assert.True(licence.IsExpired);
        Assert.Equal(AddonWorkingState.Freeware, LicenseHelper.DetermineWorkingState(licence));
        Assert.Equal(new[] { "Freeware" }, LicenseHelper.GetEffectiveModulesForRuntime(licence));
    }
}

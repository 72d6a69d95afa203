/*
 * Checks the marker files and exit codes that confirm or roll back a service install. It also
 * covers the saved installation kind, moving a failed fresh install aside, extracting the embedded
 * recovery scripts, and mapping generic access rights to file rights. Each test works inside its
 * own temporary folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Text;
using Xunit;

public class InstallTests : TemporaryFolder
{
    private void Marker(string name, string text)
    {
        // Writes without a byte order mark, so the file holds exactly the given bytes.
        File.WriteAllText(Path.Combine(Root, name), text, new UTF8Encoding(false));
    }

    [Theory]
    [InlineData(0, "avpn-service-install-v1", true)]
    [InlineData(0, "\uFEFFavpn-service-install-v1", false)]
    [InlineData(0, "avpn-service-install-v1\n", false)]
    [InlineData(72, "avpn-service-install-v1", false)]
    [InlineData(0, null, false)]
    public void InstallationIsConfirmedOnlyByExitZeroAndTheExactMarker(int exitCode, string marker, bool confirmed)
    {
        if (marker != null) Marker("service-install.completed", marker);
        Assert.Equal(confirmed, Bootstrap.InstallationConfirmed(exitCode, Root));
    }

    [Fact]
    public void ServiceRollbackIsRequiredAsExit72WithItsMarker()
    {
        // Exit 72 is accepted only once the rollback marker exists, and exit 0 is refused even
        // when that marker is there.
        Assert.Throws<InvalidOperationException>(() => Bootstrap.RequireRecoverableServiceResult(72, Root));
        Marker("service-rollback.completed", "avpn-service-rollback-v1");
        Bootstrap.RequireRecoverableServiceResult(72, Root);
        Assert.Throws<InvalidOperationException>(() => Bootstrap.RequireRecoverableServiceResult(0, Root));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void InstallationKindRoundTrips(bool hadInstallation)
    {
        Bootstrap.SaveInstallationKind(Root, hadInstallation);
        Assert.Equal(hadInstallation, Bootstrap.ReadInstallationKind(Root));
    }

    [Fact]
    public void ForeignInstallationKindIsRefused()
    {
        // A kind file with unknown text must raise IOException rather than be read as either kind.
        Marker("installation-kind", "AVPN-OTHER-1");
        Assert.Throws<IOException>(() => Bootstrap.ReadInstallationKind(Root));
    }

    [Fact]
    public void FailedFreshInstallIsMovedAsideOnce()
    {
        string installed = Path.Combine(Root, "AVPN");
        string transaction = Path.Combine(Root, "AVPN-Setup-" + Guid.NewGuid().ToString("N"));
        string previous = Path.Combine(transaction, "previous");
        Directory.CreateDirectory(installed);
        Directory.CreateDirectory(transaction);
        File.WriteAllText(Path.Combine(installed, "avpn.exe"), "new");
        // With no earlier installation, the new install folder is moved into "failed" inside the
        // transaction folder.
        Bootstrap.RestoreFiles(installed, previous, transaction, false, delegate { });
        Assert.False(Directory.Exists(installed));
        Assert.True(File.Exists(Path.Combine(transaction, "failed", "avpn.exe")));
        // A second call, with nothing left to move, must succeed without error.
        Bootstrap.RestoreFiles(installed, previous, transaction, false, delegate { });
        File.WriteAllText(Path.Combine(transaction, "bundle-before.manifest"), "");
        // Once a "bundle-before.manifest" exists, the same call must throw.
        Assert.Throws<IOException>(() => Bootstrap.RestoreFiles(installed, previous, transaction, false, delegate { }));
    }

    [Fact]
    public void RecoveryHelperIsExtractedAsEmbedded()
    {
        // The helper must land in a "recovery-" folder directly under the given root, named
        // "installer-service.ps1".
        string helper = Bootstrap.ExtractRecoveryHelper(Root);
        string directory = Path.GetDirectoryName(helper);
        Assert.Equal(Root, Path.GetDirectoryName(directory));
        Assert.StartsWith("recovery-", Path.GetFileName(directory));
        Assert.Equal("installer-service.ps1", Path.GetFileName(helper));
        Assembly setup = typeof(Bootstrap).Assembly;
        foreach (string name in new[] { "installer-service.ps1", "installer-bootstrap.ps1" })
        {
            using (Stream expected = setup.GetManifestResourceStream("avpn.recovery." + name))
            using (MemoryStream copy = new MemoryStream())
            {
                expected.CopyTo(copy);
                // Both scripts are compared byte for byte with the embedded resources.
                Assert.Equal(copy.ToArray(), File.ReadAllBytes(Path.Combine(directory, name)));
            }
        }
        // One appended space is enough for verification against the resource to fail.
        File.AppendAllText(helper, " ");
        using (Stream expected = setup.GetManifestResourceStream("avpn.recovery.installer-service.ps1"))
        {
            Assert.Throws<IOException>(() => Bootstrap.VerifyExtractedRecoveryFile(helper, expected));
        }
    }

    [Theory]
    [InlineData(0x80000000u, 0x00120089u)]
    [InlineData(0x40000000u, 0x00120116u)]
    [InlineData(0x20000000u, 0x001200A0u)]
    [InlineData(0x10000000u, 0x001F01FFu)]
    [InlineData(0x80010001u, 0x00130089u)]
    public void GenericRightsMapToFileRights(uint rights, uint mapped)
    {
        Assert.Equal(mapped, unchecked((uint)Bootstrap.MapFileGenericRights(unchecked((FileSystemRights)rights))));
    }
}

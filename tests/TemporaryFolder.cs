/*
 * Gives each test instance its own new temporary folder and deletes it with all its contents
 * afterwards.
 */
using System;
using System.IO;

public abstract class TemporaryFolder : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "avpn-tests-" + Guid.NewGuid().ToString("N"));

    protected TemporaryFolder()
    {
        Directory.CreateDirectory(Root);
    }

    public void Dispose()
    {
        Directory.Delete(Root, true);
    }
}

/*
 * Checks that each exception writes a log line ending in its short code. It also checks that a
 * full log is moved to a ".1" backup before the new line is written.
 */
using System;
using System.IO;
using Xunit;

public class FailureLogTests : TemporaryFolder
{
    [Theory]
    [InlineData(typeof(UnauthorizedAccessException), "access_denied")]
    [InlineData(typeof(FileNotFoundException), "io_failure")]
    [InlineData(typeof(TimeoutException), "timeout")]
    [InlineData(typeof(ArgumentNullException), "invalid_argument")]
    [InlineData(typeof(InvalidOperationException), "operation_failed")]
    public void FailureIsLoggedByItsCode(Type kind, string code)
    {
        // The "AVPN" subfolder does not exist yet, so the write must also work when the log's
        // folder is missing.
        string log = Path.Combine(Root, "AVPN", "setup-bootstrap-error.log");
        Bootstrap.WriteFailureLog(log, (Exception)Activator.CreateInstance(kind));
        // Only the end of the line is checked, so any prefix before " failed:" is left free.
        Assert.EndsWith(" failed:" + code + Environment.NewLine, File.ReadAllText(log));
    }

    [Fact]
    public void FullLogMovesToItsBackup()
    {
        string log = Path.Combine(Root, "setup-bootstrap-error.log");
        // A log of 65500 characters already counts as full here.
        string old = new string('x', 65500);
        File.WriteAllText(log, old);
        Bootstrap.WriteFailureLog(log, new IOException());
        Assert.Equal(old, File.ReadAllText(log + ".1"));
        Assert.EndsWith(" failed:io_failure" + Environment.NewLine, File.ReadAllText(log));
    }
}

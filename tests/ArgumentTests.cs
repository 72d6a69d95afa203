/*
 * Checks how the bootstrap reads its own command line and builds the one it passes to the package.
 * Each accepted form is built, split into arguments and parsed back, and a few near-miss forms
 * must be refused.
 */
using System;
using Xunit;

public class ArgumentTests
{
    private const string Nonce = "0123456789abcdef0123456789abcdef";

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    [InlineData(true, true)]
    public void AcceptsTheLauncherAndElevatedForms(bool silent, bool elevated)
    {
        // The launcher form is either "/S" or nothing; the elevated form comes from
        // ElevatedArguments with the nonce.
        string line = elevated ? Bootstrap.ElevatedArguments(Nonce, silent) : (silent ? "/S" : "");
        bool parsedSilent; string nonce;
        // RemoveEmptyEntries turns the empty launcher line into zero arguments instead of one
        // empty string.
        Assert.True(Bootstrap.TryParseSetupArguments(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), out parsedSilent, out nonce));
        Assert.Equal(silent, parsedSilent);
        // Only the elevated form carries a nonce; otherwise the parser must report null.
        Assert.Equal(elevated ? Nonce : null, nonce);
    }

    [Theory]
    [InlineData("/X")]
    [InlineData("--elevated 0123456789ABCDEF0123456789ABCDEF")]
    [InlineData("--elevated {01234567-89ab-cdef-0123-456789abcdef}")]
    [InlineData("--elevated 0123456789abcdef0123456789abcdef /S /S")]
    public void RefusesAnythingElse(string line)
    {
        bool silent; string nonce;
        Assert.False(Bootstrap.TryParseSetupArguments(line.Split(' '), out silent, out nonce));
    }

    [Fact]
    public void PackageArgumentsNameTheKindAndTheSession()
    {
        // The first flag picks "/S" over "/P" and the second adds "/UPDATE", which is the order
        // the package stub expects.
        Assert.Equal("/UPDATE /P /AVPNBOOTSTRAP=" + Nonce, Bootstrap.PackageArguments(Nonce, false, true));
        Assert.Equal("/S /AVPNBOOTSTRAP=" + Nonce, Bootstrap.PackageArguments(Nonce, true, false));
    }
}

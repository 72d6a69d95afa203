// Stand-in for the AVPN application package that AVPN-Setup.exe embeds as "avpn.package".
// It installs no AVPN files or service: it only answers the bootstrap's contract.
using System;
using System.IO;
using System.Text;

internal static class Package
{
    private static int Main(string[] args)
    {
        int first = args.Length == 3 && args[0] == "/UPDATE" ? 1 : 0;
        if (args.Length != first + 2 || (args[first] != "/S" && args[first] != "/P") ||
            !args[first + 1].StartsWith("/AVPNBOOTSTRAP=", StringComparison.Ordinal)) return 87;
        string nonce = args[first + 1].Substring("/AVPNBOOTSTRAP=".Length);
        Guid parsed;
        if (!Guid.TryParseExact(nonce, "N", out parsed) || nonce != parsed.ToString("N")) return 87;
        byte[] bytes = Encoding.ASCII.GetBytes("avpn-service-install-v1");
        using (FileStream stream = new FileStream(Path.Combine(Environment.CurrentDirectory, "service-install.completed"),
            FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes, 0, bytes.Length);
        }
        return 0;
    }
}

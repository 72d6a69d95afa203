/*
 * An installer bootstrap that runs as two processes. Started with no session argument, it opens a
 * one-instance named pipe and relaunches its own executable elevated with a fresh session GUID.
 * The elevated copy connects to that pipe, checks that the pipe's server process runs the same
 * executable, and takes a machine-wide mutex. Under that mutex it repairs or removes earlier
 * transaction directories under Program Files. It then builds a new transaction directory with a
 * phase journal, a verified backup, a manifest and a service snapshot, runs the embedded package,
 * and either records a commit or restores the previous files. The only state shared between runs
 * is those transaction directories and the journal phase each one last reached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Holds no fields; every step receives paths and the session GUID as arguments.
/// </summary>
internal static class Bootstrap
{
    /// <summary>
    /// Called on the elevated side's client handle to learn which process created the pipe server;
    /// a false return is turned into an exception by the caller.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint pid);

    /// <summary>
    /// Accepts exactly four shapes: no arguments, a lone "/S", "--elevated &lt;guid&gt;", or
    /// "--elevated &lt;guid&gt; /S". Any other shape returns false.
    /// </summary>
    internal static bool TryParseSetupArguments(string[] args, out bool silent, out string nonce)
    {
        // Set from any position before the shape is validated, so Main can honour it even for
        // rejected input: for {"/X", "/S"} this is true, the method returns false, and Main exits
        // without a message box.
        silent = Array.IndexOf(args, "/S") >= 0;
        nonce = null;
        // Launcher mode: the nonce stays null, which is how Main tells the launcher apart from the
        // elevated child.
        if (args.Length == 0 || (args.Length == 1 && args[0] == "/S")) return true;
        if (args.Length == 2 || (args.Length == 3 && args[2] == "/S"))
        {
            if (args[0] == "--elevated")
            {
                Guid parsed;
                // The round-trip comparison accepts only the lowercase 32-hex-digit form. An
                // uppercase GUID parses, but ToString("N") gives lowercase, so it is rejected.
                if (Guid.TryParseExact(args[1], "N", out parsed) && args[1] == parsed.ToString("N"))
                {
                    nonce = args[1];
                    return true;
                }
            }
        }
        return false;
    }

    internal static string ElevatedArguments(string nonce, bool silent)
    {
        // Called only for its validation; a malformed nonce throws here before any argument string
        // is built.
        PipeName(nonce);
        return "--elevated " + nonce + (silent ? " /S" : "");
    }

    internal static string PackageArguments(string nonce, bool silent, bool hadInstallation)
    {
        PipeName(nonce);
        // Example: upgrade=true, silent=false gives "/UPDATE /P /AVPNBOOTSTRAP=<nonce>"; a silent
        // fresh install gives "/S /AVPNBOOTSTRAP=<nonce>" with no update switch.
        return (hadInstallation ? "/UPDATE " : "") + (silent ? "/S " : "/P ") + "/AVPNBOOTSTRAP=" + nonce;
    }

    /// <summary>
    /// Expands the four generic-right bits into the specific file rights listed beside each test. A
    /// rule stored with a generic bit and the same rule stored with its expanded bits then give
    /// identical manifest text.
    /// </summary>
    internal static FileSystemRights MapFileGenericRights(FileSystemRights rights)
    {
        uint value = unchecked((uint)rights);
        // Keeps only the low 28 bits, which drops the generic bits themselves. Example: 0x40000001
        // becomes 0x1, and the GENERIC_WRITE test ORs in 0x120116, giving 0x00120117.
        uint mapped = value & 0x0FFFFFFFu;
        if ((value & 0x80000000u) != 0) mapped |= 0x00120089u; // GENERIC_READ
        if ((value & 0x40000000u) != 0) mapped |= 0x00120116u; // GENERIC_WRITE
        if ((value & 0x20000000u) != 0) mapped |= 0x001200A0u; // GENERIC_EXECUTE
        if ((value & 0x10000000u) != 0) mapped |= 0x001F01FFu; // GENERIC_ALL
        return unchecked((FileSystemRights)mapped);
    }

    /// <summary>
    /// Produces a text fingerprint of only the DACL of a file or directory, so the live tree and
    /// its backup can be compared for permissions as well as content.
    /// </summary>
    private static string ManifestAcl(string path, bool directory, bool requireProtected)
    {
        FileSystemSecurity security = directory
            ? (FileSystemSecurity)Directory.GetAccessControl(path, AccessControlSections.Access)
            : File.GetAccessControl(path, AccessControlSections.Access);
        // Set only when the backup side is fingerprinted, because CopyTree gives every backup
        // entry a protected DACL; the live tree may inherit.
        if (requireProtected && !security.AreAccessRulesProtected)
            throw new IOException("Backup permissions must not inherit from its parent.");
        // The rules are re-added as new explicit rules into an empty protected descriptor, which
        // drops whether each was inherited. An ACE that the source inherits and the same ACE that
        // CopyTree made explicit on the backup therefore serialize alike.
        FileSystemSecurity normalized = directory ? (FileSystemSecurity)new DirectorySecurity() : new FileSecurity();
        normalized.SetAccessRuleProtection(true, false);
        // Includes explicit and inherited rules and reads identities as SIDs, so the result does
        // not depend on account-name lookup.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            FileSystemRights rights = MapFileGenericRights(rule.FileSystemRights);
            FileSystemAccessRule normalizedRule = new FileSystemAccessRule(
                rule.IdentityReference, rights, rule.InheritanceFlags, rule.PropagationFlags, rule.AccessControlType);
            if (directory) ((DirectorySecurity)normalized).AddAccessRule(normalizedRule);
            else ((FileSecurity)normalized).AddAccessRule(normalizedRule);
        }
        // Rebuilds the descriptor with only the DACL and its present/protected flags and no owner
        // or group, so ownership differences never change the fingerprint.
        RawSecurityDescriptor raw = new RawSecurityDescriptor(normalized.GetSecurityDescriptorBinaryForm(), 0);
        RawSecurityDescriptor containerOnly = new RawSecurityDescriptor(
            ControlFlags.DiscretionaryAclPresent | ControlFlags.DiscretionaryAclProtected,
            null, null, null, raw.DiscretionaryAcl);
        // Base64 keeps the SDDL text free of the '|' and newline characters that separate manifest
        // fields and lines.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(containerOnly.GetSddlForm(AccessControlSections.Access)));
    }

    /// <summary>
    /// Returns a header line and then one line per directory and file, sorted by ordinal
    /// comparison. Two trees with the same relative paths, sizes, hashes and normalized ACLs
    /// produce identical text whatever order the file system enumerates them in.
    /// </summary>
    internal static string BundleManifest(string root, bool requireProtected = false)
    {
        List<string> entries = new List<string>();
        ManifestDirectory(root, "", entries, 0, requireProtected);
        entries.Sort(StringComparer.Ordinal);
        string manifest = "AVPN-BUNDLE-2\n" + string.Join("\n", entries);
        // The same 1 MiB ceiling is enforced when a saved manifest is read back in
        // VerifyBundleManifest.
        if (Encoding.UTF8.GetByteCount(manifest) > 1048576) throw new IOException("Bundle manifest exceeds limit.");
        return manifest;
    }

    private static void ManifestDirectory(string root, string relative, List<string> entries, int depth, bool requireProtected)
    {
        // The root is depth 0, so at most 33 levels, the root included, are walked before this
        // throws.
        if (depth > 32) throw new IOException("Bundle nesting exceeds limit.");
        string path = Path.Combine(root, relative);
        // Checks this directory and every existing ancestor, not only the leaf.
        RejectReparse(path);
        // Directory line: "D", the base64 relative path, and the ACL fingerprint. The root's
        // relative path is empty.
        entries.Add("D|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(relative)) + "|" + ManifestAcl(path, true, requireProtected));
        foreach (string entry in Directory.EnumerateFileSystemEntries(path))
        {
            // Counts directory and file lines together and is checked before each child, so a tree
            // near 4096 entries throws instead of producing a truncated manifest.
            if (entries.Count >= 4096) throw new IOException("Bundle file count exceeds limit.");
            FileAttributes attributes = File.GetAttributes(entry);
            // Reparse-point children are rejected outright rather than followed or skipped.
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Unsafe bundle entry.");
            string childRelative = Path.Combine(relative, Path.GetFileName(entry));
            string encodedRelative = Convert.ToBase64String(Encoding.UTF8.GetBytes(childRelative));
            if ((attributes & FileAttributes.Directory) != 0)
            {
                ManifestDirectory(root, childRelative, entries, depth + 1, requireProtected);
            }
            else
            {
                // File line: "F", the base64 path, the byte length in invariant digits, the base64
                // SHA-256 of the content, and the ACL fingerprint. FileShare.Read blocks writers
                // while the hash is taken.
                using (FileStream stream = new FileStream(entry, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 sha256 = SHA256.Create())
                    entries.Add("F|" + encodedRelative + "|" + stream.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                        Convert.ToBase64String(sha256.ComputeHash(stream)) + "|" + ManifestAcl(entry, false, requireProtected));
            }
        }
    }

    /// <summary>
    /// Runs right after CopyTree. It requires the live tree and its protected backup to fingerprint
    /// identically and then persists that text, which later recovery checks treat as the definitive
    /// pre-install state. CreateNew makes a second save into the same transaction fail.
    /// </summary>
    internal static void SaveBundleManifest(string source, string previous, string transaction)
    {
        string manifest = BundleManifest(source);
        if (BundleManifest(previous, true) != manifest)
            throw new IOException("Backup bundle differs from source.");
        byte[] bytes = Encoding.UTF8.GetBytes(manifest);
        using (FileStream stream = new FileStream(Path.Combine(transaction, "bundle-before.manifest"), FileMode.CreateNew,
            FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            stream.Write(bytes, 0, bytes.Length);
            // Forces the bytes to disk before any later journal record can be written.
            stream.Flush(true);
        }
    }

    /// <summary>
    /// Proves that a directory, either the backup or a tree already moved back into place, still
    /// matches the manifest saved before the package ran.
    /// </summary>
    private static void VerifyBundleManifest(string previous, string transaction)
    {
        string path = Path.Combine(transaction, "bundle-before.manifest");
        if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Backup manifest is missing or unsafe.");
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // The size cap is checked before reading. The reader throws on invalid UTF-8 and does
            // not strip a byte-order mark, so any encoding deviation makes the text comparison
            // fail.
            if (stream.Length > 1048576) throw new IOException("Backup manifest exceeds limit.");
            using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), false))
            {
                if (reader.ReadToEnd() != BundleManifest(previous, true))
                    throw new IOException("Backup integrity verification failed.");
            }
        }
    }

    /// <summary>
    /// Creates a named mutex with a protected DACL for the current user, Administrators and SYSTEM.
    /// </summary>
    internal static Mutex AcquireSetupGuard(string name)
    {
        MutexSecurity security = new MutexSecurity();
        security.SetAccessRuleProtection(true, false);
        foreach (SecurityIdentifier sid in new[] {
            WindowsIdentity.GetCurrent().User,
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null)
        }) security.AddAccessRule(new MutexAccessRule(sid, MutexRights.FullControl, AccessControlType.Allow));
        bool owns;
        // The mutex is never waited on: the lock is the existence of the name while the returned
        // handle stays open. The out value is true only when this call created it, so a second
        // concurrent setup gets false and throws.
        Mutex guard = new Mutex(false, name, out owns, security);
        if (!owns)
        {
            guard.Dispose();
            throw new InvalidOperationException("Another AVPN installation is in progress. Close it before retrying.");
        }
        return guard;
    }

    /// <summary>
    /// Reads the current process token, so it is true only in an elevated administrator process.
    /// </summary>
    private static bool IsAdmin()
    {
        return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Success needs both a zero exit code and a marker file in the transaction directory that
    /// holds exactly the expected text.
    /// </summary>
    internal static bool InstallationConfirmed(int exitCode, string transaction)
    {
        const string expected = "avpn-service-install-v1";
        string marker = Path.Combine(transaction, "service-install.completed");
        if (exitCode != 0 || !File.Exists(marker)) return false;
        if ((File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0) return false;
        // 23 is the byte length of the expected ASCII text. Checking it first rejects a
        // BOM-prefixed marker, which ReadAllText alone would silently strip.
        if (new FileInfo(marker).Length != 23L) return false; // no BOM or trailing bytes
        return File.ReadAllText(marker) == expected;
    }

    /// <summary>
    /// The only failure outcome treated as recoverable is exit code 72 together with an exact
    /// 24-byte rollback marker. Anything else throws and leaves the journal where it was, so the
    /// transaction stays pending for a later repair.
    /// </summary>
    internal static void RequireRecoverableServiceResult(int exitCode, string transaction)
    {
        string marker = Path.Combine(transaction, "service-rollback.completed");
        if (exitCode != 72 || !File.Exists(marker) || (File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0 ||
            new FileInfo(marker).Length != 24L || File.ReadAllText(marker) != "avpn-service-rollback-v1")
            throw new InvalidOperationException("Service recovery could not be confirmed. Both application bundles were retained; do not retry installation before repair.");
    }

    /// <summary>
    /// Launcher side of the identity check. It keeps the pipe server alive until the elevated child
    /// connects and reads the server's process id, then drops the connection. Nothing read from the
    /// pipe is ever interpreted.
    /// </summary>
    internal static async Task ServeIdentity(NamedPipeServerStream server)
    {
        try
        {
            // Main never awaits this task. When Main's using block disposes the server, a pending
            // wait or read ends with ObjectDisposedException, which the outer catch absorbs.
            await server.WaitForConnectionAsync();
            try
            {
                try
                {
                    byte[] nonce = new byte[1];
                    // Completes when the client sends a byte or closes its end; the byte and the
                    // count are ignored.
                    await server.ReadAsync(nonce, 0, 1);
                }
                catch (IOException)
                {
                    // Launcher failure: never treat this as installer approval.
                }
            }
            finally
            {
                // Runs on every path once connected, so a failed read still releases the single
                // pipe instance.
                server.Disconnect();
            }
        }
        catch (ObjectDisposedException)
        {
            // Normal cleanup after the launcher has finished.
        }
    }

    /// <summary>
    /// Allows one instance, so no second server can take the session's pipe name while this one is
    /// open. The protected DACL grants the launcher's user full control and Administrators
    /// read/write, which the elevated child needs in order to connect.
    /// </summary>
    internal static NamedPipeServerStream CreateIdentityServer(string nonce)
    {
        string pipeName = PipeName(nonce);
        PipeSecurity security = new PipeSecurity();
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // 256-byte buffers in each direction; at most one byte is ever exchanged.
        return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 256, 256, security);
    }

    /// <summary>
    /// Format check only: unlike TryParseSetupArguments it also accepts uppercase hex digits.
    /// </summary>
    private static string PipeName(string nonce)
    {
        Guid parsed;
        if (!Guid.TryParseExact(nonce, "N", out parsed))
            throw new InvalidOperationException("Invalid setup session.");
        return "avpn-setup-" + nonce;
    }

    /// <summary>
    /// Walks from the path up to the volume root and throws if any existing level is a reparse
    /// point. Levels that do not exist yet are skipped, so it can run before a directory is
    /// created.
    /// </summary>
    private static void RejectReparse(string path)
    {
        for (DirectoryInfo current = new DirectoryInfo(path); current != null; current = current.Parent)
        {
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Unsafe setup directory.");
        }
    }

    // Replacing the production bundle while the service is running can fail or
    // leave a half-written pair; never ask an administrator to override that state.
    private static void RequireStoppedService()
    {
        // Each controller is disposed after one check. If the service is not installed nothing
        // throws; any state other than Stopped, including a pending stop, blocks the update.
        foreach (ServiceController controller in ServiceController.GetServices())
        {
            using (controller)
            {
                if (controller.ServiceName == "AVPN-VPN" && controller.Status != ServiceControllerStatus.Stopped)
                    throw new InvalidOperationException("Disconnect AVPN before installing the update.");
            }
        }
    }

    /// <summary>
    /// Starts a shared counter that every level of the recursion increments.
    /// </summary>
    internal static void CopyTree(string source, string target)
    {
        int count = 0;
        CopyTreeBounded(source, target, 0, ref count);
    }

    private static void CopyTreeBounded(string source, string target, int depth, ref int count)
    {
        const int MaxDepth = 32;
        const int MaxEntries = 4096;
        // Each directory visit and each file adds one to the count. For example, a root holding
        // 4,095 files throws on the 4,095th file, because the root itself already used one.
        if (depth > MaxDepth || ++count > MaxEntries) throw new IOException("Backup tree exceeds limit.");
        RejectReparse(source);
        RejectReparse(target);
        Directory.CreateDirectory(target);
        foreach (string file in Directory.EnumerateFiles(source))
        {
            if (++count > MaxEntries) throw new IOException("Backup tree exceeds limit.");
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Unsafe installed file.");
            string destination = Path.Combine(target, Path.GetFileName(file));
            // Overwrite is false, so a name already present in the backup throws instead of being
            // replaced.
            File.Copy(file, destination, false);
            // Both files are reopened and hashed after the copy; ComputeHash resets between calls,
            // so one SHA256 instance serves both.
            using (SHA256 sha = SHA256.Create())
            using (FileStream left = File.OpenRead(file))
            using (FileStream right = File.OpenRead(destination))
            {
                if (Convert.ToBase64String(sha.ComputeHash(left)) != Convert.ToBase64String(sha.ComputeHash(right)))
                    throw new IOException("Backup verification failed.");
            }
            // Copies the source DACL and marks it protected while keeping inherited rules as
            // explicit ones. The backup then no longer depends on its parent, which
            // BundleManifest(previous, true) requires.
            FileSecurity security = File.GetAccessControl(file, AccessControlSections.Access);
            security.SetAccessRuleProtection(true, true);
            File.SetAccessControl(destination, security);
        }
        foreach (string directory in Directory.EnumerateDirectories(source))
            CopyTreeBounded(directory, Path.Combine(target, Path.GetFileName(directory)), depth + 1, ref count);
        // Applied after all children, which already carry their own protected DACLs, so this
        // directory's rules do not re-inherit onto them.
        DirectorySecurity directorySecurity = Directory.GetAccessControl(source, AccessControlSections.Access);
        directorySecurity.SetAccessRuleProtection(true, true);
        Directory.SetAccessControl(target, directorySecurity);
    }

    /// <summary>
    /// The administrator check comes before the mutex, and the mutex covers repair of older
    /// transactions as well as the new install.
    /// </summary>
    private static int Elevated(string nonce, bool silent)
    {
        if (!IsAdmin()) throw new InvalidOperationException("Administrator approval is required.");
        using (AcquireSetupGuard(@"Global\AVPN-Setup-Transaction-v1"))
        {
            return InstallElevated(nonce, silent);
        }
    }

    /// <summary>
    /// Journal sequence: Preparing 0, Prepared 1, Applying 2, then either Committed 3 or Restoring
    /// 3 and Restored 4. A run that dies part-way leaves the last phase on disk, and the next run
    /// uses it to choose a repair path.
    /// </summary>
    private static int InstallElevated(string nonce, bool silent)
    {
        RequireStoppedService();
        // The client offers only anonymous impersonation, so the launcher cannot act with the
        // elevated process's token.
        using (NamedPipeClientStream identity = new NamedPipeClientStream(".", PipeName(nonce), PipeDirection.InOut,
            PipeOptions.None, TokenImpersonationLevel.Anonymous))
        {
            // Waits up to 15 seconds; a timeout propagates to Main and is logged with the
            // "timeout" code.
            identity.Connect(15000);
            uint pid;
            if (!GetNamedPipeServerProcessId(identity.SafePipeHandle.DangerousGetHandle(), out pid))
                throw new InvalidOperationException("Setup launcher is unavailable.");
            using (Process launcher = Process.GetProcessById(checked((int)pid)))
            {
                // Accepts the pipe only if the server process runs this same executable path,
                // compared case-insensitively.
                if (!string.Equals(launcher.MainModule.FileName, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Unexpected setup launcher.");
            }
        }
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // Order matters: journal-less leftovers are renamed first, then pending transactions are
        // repaired, then the scan is repeated to prove none is left, and only then are terminal
        // ones deleted.
        QuarantineLegacyTransactionsAfterUninstall(programFiles);
        string[] pending = FindPendingTransactions(programFiles);
        foreach (string recoveringTransaction in pending) RepairPendingTransaction(recoveringTransaction, programFiles);
        if (FindPendingTransactions(programFiles).Length != 0)
            throw new InvalidOperationException("An unfinished AVPN setup transaction remains after repair.");
        CleanupTerminalTransactions(programFiles);
        string transaction = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AVPN-Setup-" + nonce);
        RejectReparse(transaction);
        DirectorySecurity directorySecurity = new DirectorySecurity();
        // SDDL: owner and group Administrators, protected DACL, full access for SYSTEM and
        // Administrators, inherited by files and subdirectories.
        directorySecurity.SetSecurityDescriptorSddlForm("O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)");
        if (Directory.Exists(transaction))
        {
            throw new InvalidOperationException("A previous setup directory requires administrator review: " + transaction);
        }
        Directory.CreateDirectory(transaction, directorySecurity);
        string journal = Path.Combine(transaction, "journal");
        Directory.CreateDirectory(journal, directorySecurity);
        Guid session = Guid.ParseExact(nonce, "N");
        // Written before anything else exists, so a crash from here on leaves a pending
        // transaction that a later run will clean up.
        RecoveryJournal.Append(journal, new RecoveryRecord(session, RecoveryPhase.Preparing, 0));
        string installed = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AVPN");
        RejectReparse(installed);
        string previous = Path.Combine(transaction, "previous");
        // An upgrade gets a verified backup and manifest; a fresh install deliberately has
        // neither, and the recovery checks rely on that.
        bool hadInstallation = Directory.Exists(installed);
        if (hadInstallation)
        {
            CopyTree(installed, previous);
            SaveBundleManifest(installed, previous, transaction);
        }
        // Persisted so that a repair after a crash knows which restore path applies without
        // re-inspecting the installation.
        SaveInstallationKind(transaction, hadInstallation);
        string recoveryHelper = ExtractRecoveryHelper(transaction);
        // Runs the extracted helper's Capture action with the session GUID, inside the transaction
        // directory, limited to 60 seconds through WaitForCaptureExit.
        ProcessStartInfo captureInfo = new ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"),
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + recoveryHelper +
            "\" -Action Capture -BootstrapSession " + nonce);
        captureInfo.UseShellExecute = false;
        captureInfo.CreateNoWindow = true;
        captureInfo.WorkingDirectory = transaction;
        using (Process capture = Process.Start(captureInfo))
        {
            if (capture == null || !WaitForCaptureExit(capture, 60000))
                throw new IOException("Pre-install snapshot capture did not finish; setup was not started.");
            // The snapshot counts only if the helper exits 0 and service-before.json exists.
            if (capture.ExitCode != 0 || !File.Exists(Path.Combine(transaction, "service-before.json")))
                throw new IOException("Pre-install snapshot capture failed; setup was not started.");
        }
        // Marks that a complete pre-install snapshot exists; no production file has changed yet.
        RecoveryJournal.Append(journal, new RecoveryRecord(session, RecoveryPhase.Prepared, 1));
        string package = Path.Combine(transaction, "package.exe");
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("avpn.package"))
        {
            if (input == null) throw new InvalidOperationException("Setup payload is missing.");
            using (FileStream output = new FileStream(package, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                input.CopyTo(output);
        }
        int exitCode;
        try
        {
            // Recorded before the package starts, because from here production files may change
            // and a repair must run the helper's Repair action.
            RecoveryJournal.Append(journal, new RecoveryRecord(session, RecoveryPhase.Applying, 2));
            ProcessStartInfo info = new ProcessStartInfo(
                package, PackageArguments(nonce, silent, hadInstallation));
            info.UseShellExecute = false;
            info.CreateNoWindow = silent;
            info.WorkingDirectory = transaction;
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                exitCode = process.ExitCode;
            }
        }
        catch
        {
            // Any failure to start or observe the package becomes this message and leaves the
            // journal at Applying, so the next run repairs the transaction.
            throw new InvalidOperationException("Setup completion could not be observed. Installation files and backup were retained for repair.");
        }
        if (!InstallationConfirmed(exitCode, transaction))
        {
            // A zero exit without the success marker becomes 71, which
            // RequireRecoverableServiceResult never accepts, so that case throws and stays
            // pending. Only exit 72 with a rollback marker goes on to restore files.
            if (exitCode == 0) exitCode = 71;
            RequireRecoverableServiceResult(exitCode, transaction);
            // Restoring is journaled before any file moves, so an interrupted restore resumes in
            // RestoreFiles without rerunning the helper.
            RecoveryJournal.Append(journal, new RecoveryRecord(session, RecoveryPhase.Restoring, 3));
            RestoreFiles(installed, previous, transaction, hadInstallation, RequireStoppedService);
            RecoveryJournal.Append(journal, new RecoveryRecord(session, RecoveryPhase.Restored, 4));
        }
        else
        {
            RecoveryJournal.Append(journal, new RecoveryRecord(session, RecoveryPhase.Committed, 3));
        }
        // Reached only after Committed or Restored has been written.
        File.Delete(package);
        // Only a successful fresh install removes its transaction at once. Upgrades and restored
        // runs keep theirs, with the backup and any parked tree, until a later run's terminal
        // cleanup deletes them.
        if (!hadInstallation && exitCode == 0)
        {
            // The remaining known files are deleted one by one, and the directories with
            // non-recursive deletes, which throw if anything unexpected is left.
            DeleteTransactionTree(Path.GetDirectoryName(recoveryHelper));
            File.Delete(Path.Combine(transaction, "service-install.completed"));
            File.Delete(Path.Combine(transaction, "service-before.json"));
            File.Delete(Path.Combine(transaction, "installation-kind"));
            File.Delete(Path.Combine(journal, "0.rec")); File.Delete(Path.Combine(journal, "1.rec"));
            File.Delete(Path.Combine(journal, "2.rec")); File.Delete(Path.Combine(journal, "3.rec"));
            Directory.Delete(journal, false);
            Directory.Delete(transaction, false);
        }
        // The package's exit code, or 72 after a successful restore.
        return exitCode;
    }

    /// <summary>
    /// A directory counts as pending if its suffix is a GUID and it has no journal, an empty
    /// journal, or a last phase other than Committed or Restored.
    /// </summary>
    internal static string[] FindPendingTransactions(string programFiles)
    {
        List<string> pending = new List<string>();
        RejectReparse(programFiles);
        foreach (string directory in Directory.EnumerateDirectories(programFiles, "AVPN-Setup-*"))
        {
            string value = Path.GetFileName(directory);
            string suffix = value.Substring("AVPN-Setup-".Length);
            Guid session;
            // Skips names such as the "AVPN-Setup-Legacy-<guid>" directories made by quarantine,
            // because "Legacy-…" is not a GUID.
            if (!Guid.TryParseExact(suffix, "N", out session)) continue;
            string journal = Path.Combine(directory, "journal");
            if (!Directory.Exists(journal))
            {
                pending.Add(directory);
                continue;
            }
            RecoveryRecord record = RecoveryJournal.Read(journal, session);
            if (record == null || (record.Phase != RecoveryPhase.Committed && record.Phase != RecoveryPhase.Restored))
                pending.Add(directory);
        }
        // Sorting makes the repair order the same on every run.
        pending.Sort(StringComparer.OrdinalIgnoreCase);
        return pending.ToArray();
    }

    /// <summary>
    /// Deletes only transactions whose journal ends in Committed or Restored. Journal-less or
    /// unreadable ones are left in place.
    /// </summary>
    private static void CleanupTerminalTransactions(string programFiles)
    {
        RejectReparse(programFiles);
        foreach (string directory in Directory.EnumerateDirectories(programFiles, "AVPN-Setup-*"))
        {
            string value = Path.GetFileName(directory);
            string suffix = value.Substring("AVPN-Setup-".Length);
            Guid session;
            if (!Guid.TryParseExact(suffix, "N", out session)) continue;
            string journal = Path.Combine(directory, "journal");
            if (!Directory.Exists(journal))
            {
                // Without a journal there is no terminal evidence; keep it.
                continue;
            }
            RecoveryRecord record;
            // A journal that cannot be read is not proof of completion, so the directory is kept.
            try { record = RecoveryJournal.Read(journal, session); }
            catch { continue; }
            if (record == null || (record.Phase != RecoveryPhase.Committed && record.Phase != RecoveryPhase.Restored))
                continue;
            RejectReparse(directory);
            DeleteTransactionTree(directory);
        }
    }

    /// <summary>
    /// Exit 0 means the service query succeeded, so the service is present and the method returns
    /// false. Only 1060 confirms absence; any other code throws.
    /// </summary>
    internal static bool ServiceAbsenceConfirmed(int exitCode)
    {
        if (exitCode == 0) return false;
        if (exitCode == 1060) return true; // ERROR_SERVICE_DOES_NOT_EXIST
        throw new InvalidOperationException("AVPN service presence could not be confirmed. Recovery evidence was retained.");
    }

    /// <summary>
    /// Renames journal-less transaction directories out of the pending scan. This happens only when
    /// the service is confirmed absent and the installed tree lacks
    /// resources\installer-service.ps1.
    /// </summary>
    private static void QuarantineLegacyTransactionsAfterUninstall(string programFiles)
    {
        ProcessStartInfo info = new ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"),
            "query AVPN-VPN");
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        using (Process process = Process.Start(info))
        {
            if (process == null) throw new InvalidOperationException("Service presence query could not start.");
            // Limited to 5 seconds; on timeout the query is killed and setup stops.
            if (!process.WaitForExit(5000))
            {
                try { process.Kill(); } catch { }
                throw new InvalidOperationException("Service presence query exceeded deadline. Recovery evidence was retained.");
            }
            if (!ServiceAbsenceConfirmed(process.ExitCode)) return;
        }
        string installed = Path.Combine(programFiles, "AVPN");
        if (Directory.Exists(installed) &&
            File.Exists(Path.Combine(installed, "resources", "installer-service.ps1"))) return;
        RejectReparse(programFiles);
        foreach (string directory in Directory.EnumerateDirectories(programFiles, "AVPN-Setup-*"))
        {
            string value = Path.GetFileName(directory);
            string suffix = value.Substring("AVPN-Setup-".Length);
            Guid session;
            if (!Guid.TryParseExact(suffix, "N", out session)) continue;
            string journal = Path.Combine(directory, "journal");
            // Directories that have a journal are handled by repair or cleanup instead.
            if (Directory.Exists(journal)) continue;
            string target = Path.Combine(programFiles, "AVPN-Setup-Legacy-" + suffix);
            // Refuses to merge into an existing legacy directory of the same session.
            if (Directory.Exists(target))
                throw new InvalidOperationException("Legacy AVPN setup evidence already exists: " + target);
            Directory.Move(directory, target);
        }
    }

    /// <summary>
    /// Resumes one transaction from its last journal phase.
    /// </summary>
    private static void RepairPendingTransaction(string transaction, string programFiles)
    {
        string name = Path.GetFileName(transaction);
        string suffix = name.Substring("AVPN-Setup-".Length);
        Guid session;
        if (!Guid.TryParseExact(suffix, "N", out session)) throw new InvalidDataException("Invalid repair transaction.");
        string journal = Path.Combine(transaction, "journal");
        RecoveryRecord record = RecoveryJournal.Read(journal, session);
        if (record == null) throw new InvalidOperationException("Repair transaction is not awaiting recovery.");
        // Before Applying, no production file has changed, so the whole transaction tree is
        // deleted rather than restored.
        if (record.Phase == RecoveryPhase.Preparing || record.Phase == RecoveryPhase.Prepared)
        {
            // The service lock has already been acquired and preparation has not
            // published production files; remove only the exact retained namespace.
            RequireStoppedService();
            RejectReparse(transaction);
            try
            {
                DeleteTransactionTree(transaction);
            }
            catch (Exception cleanup)
            {
                throw new InvalidOperationException("Abandoned setup transaction could not be removed: " + cleanup.Message, cleanup);
            }
            return;
        }
        // Terminal phases should not reach here, because FindPendingTransactions filters them out.
        if (record.Phase != RecoveryPhase.Applying && record.Phase != RecoveryPhase.Restoring)
            throw new InvalidOperationException("Repair transaction is not awaiting recovery.");
        bool hadInstallation = ReadInstallationKind(transaction);
        if (record.Phase == RecoveryPhase.Applying)
        {
            // The backup is re-verified against its saved manifest before the helper runs, so a
            // damaged backup stops repair before the service is touched.
            ValidateApplyingRecoveryBundle(transaction, hadInstallation);
            RequireStoppedService();
            // Each call creates a new recovery-<guid> directory, so repeated repairs do not
            // collide with the CreateNew writes of an earlier extraction.
            string helper = ExtractRecoveryHelper(transaction);
            ProcessStartInfo repairInfo = new ProcessStartInfo(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"),
                "-NoProfile -ExecutionPolicy Bypass -File \"" + helper + "\" -Action Repair -BootstrapSession " + suffix);
            repairInfo.UseShellExecute = false;
            repairInfo.CreateNoWindow = true;
            repairInfo.WorkingDirectory = transaction;
            int exit;
            using (Process repair = Process.Start(repairInfo))
            {
                if (!repair.WaitForExit(60000)) { try { repair.Kill(); } catch { } throw new InvalidOperationException("Recovery helper did not finish."); }
                exit = repair.ExitCode;
            }
            // The helper must prove service rollback with exit 72 and its marker before any file
            // is moved.
            RequireRecoverableServiceResult(exit, transaction);
            RecoveryJournal.Append(journal, new RecoveryRecord(session, RecoveryPhase.Restoring, 3));
        }
        string installed = Path.Combine(programFiles, "AVPN");
        string previous = Path.Combine(transaction, "previous");
        RestoreFiles(installed, previous, transaction, hadInstallation, RequireStoppedService);
        RecoveryJournal.Append(journal, new RecoveryRecord(session, RecoveryPhase.Restored, 4));
        // Removed only after Restored is journaled.
        File.Delete(Path.Combine(transaction, "service-rollback.completed"));
    }

    /// <summary>
    /// Returns true if the process exited in time. It returns false only after a kill is confirmed
    /// within 5 seconds, and throws if termination cannot be confirmed.
    /// </summary>
    internal static bool WaitForCaptureExit(Process process, int timeoutMilliseconds)
    {
        if (process.WaitForExit(timeoutMilliseconds)) return true;
        try { process.Kill(); }
        catch (InvalidOperationException) { if (!process.HasExited) throw; }
        if (!process.WaitForExit(5000))
            throw new IOException("Capture termination was not confirmed; recovery evidence was retained.");
        return false;
    }

    internal static string ExtractRecoveryHelper(string transaction)
    {
        RejectReparse(transaction);
        // A new GUID-named directory per extraction, with the same administrator-only SDDL as the
        // transaction directory.
        string directory = Path.Combine(transaction, "recovery-" + Guid.NewGuid().ToString("N"));
        DirectorySecurity security = new DirectorySecurity();
        security.SetSecurityDescriptorSddlForm("O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)");
        Directory.CreateDirectory(directory, security);
        // Both scripts go into the same directory; only the service script's path is returned and
        // run.
        foreach (string name in new[] { "installer-service.ps1", "installer-bootstrap.ps1" })
        {
            using (Stream input = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("avpn.recovery." + name))
            {
                if (input == null) throw new IOException("Packaged recovery implementation is missing.");
                using (FileStream output = new FileStream(Path.Combine(directory, name),
                    FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    input.CopyTo(output);
                    // Written through to disk before the file is reopened for hashing.
                    output.Flush(true);
                }
            }
            // A second resource stream is opened because the first was consumed by the copy.
            using (Stream expected = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("avpn.recovery." + name))
            VerifyExtractedRecoveryFile(Path.Combine(directory, name), expected);
        }
        return Path.Combine(directory, "installer-service.ps1");
    }

    /// <summary>
    /// Hashes the extracted file and the embedded resource with SHA-256; a null resource, a reparse
    /// point or any difference throws.
    /// </summary>
    internal static void VerifyExtractedRecoveryFile(string path, Stream expected)
    {
        RejectReparse(Path.GetDirectoryName(path));
        if (expected == null || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Unsafe extracted recovery script.");
        using (FileStream actual = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (SHA256 sha256 = SHA256.Create())
        {
            string expectedHash = Convert.ToBase64String(sha256.ComputeHash(expected));
            string actualHash = Convert.ToBase64String(sha256.ComputeHash(actual));
            if (!string.Equals(expectedHash, actualHash, StringComparison.Ordinal))
                throw new IOException("Extracted recovery script differs from embedded resource.");
        }
    }

    /// <summary>
    /// Checks backup evidence against the recorded installation kind: an upgrade needs a backup
    /// that matches its manifest, and a fresh install must have neither backup nor manifest.
    /// </summary>
    internal static void ValidateApplyingRecoveryBundle(string transaction, bool hadInstallation)
    {
        RejectReparse(transaction);
        string backup = Path.Combine(transaction, "previous");
        RejectReparse(backup);
        if (hadInstallation)
        {
            if (!Directory.Exists(backup)) throw new IOException("Recovery backup is missing.");
            VerifyBundleManifest(backup, transaction);
        }
        else if (Directory.Exists(backup) || File.Exists(backup) ||
            File.Exists(Path.Combine(transaction, "bundle-before.manifest")))
            throw new IOException("Fresh-install recovery conflicts with previous-bundle evidence.");
    }

    /// <summary>
    /// Written once per transaction, since CreateNew fails on an existing file, and read back
    /// through the same parser that repair uses.
    /// </summary>
    internal static void SaveInstallationKind(string transaction, bool hadInstallation)
    {
        RejectReparse(transaction);
        byte[] bytes = Encoding.ASCII.GetBytes(hadInstallation ? "AVPN-UPGRADE-1" : "AVPN-FRESH-1");
        using (FileStream stream = new FileStream(Path.Combine(transaction, "installation-kind"), FileMode.CreateNew,
            FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
        if (ReadInstallationKind(transaction) != hadInstallation)
            throw new IOException("Installation kind readback failed.");
    }

    /// <summary>
    /// Accepts only files of 1–32 bytes that decode as strict UTF-8 and equal one token exactly, so
    /// a token followed by a newline is rejected.
    /// </summary>
    internal static bool ReadInstallationKind(string transaction)
    {
        RejectReparse(transaction);
        string path = Path.Combine(transaction, "installation-kind");
        if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Installation kind is missing or unsafe; recovery evidence was retained.");
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (stream.Length < 1 || stream.Length > 32) throw new IOException("Invalid installation kind.");
            using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), false))
            {
                string kind = reader.ReadToEnd();
                if (kind == "AVPN-UPGRADE-1") return true;
                if (kind == "AVPN-FRESH-1") return false;
                throw new IOException("Invalid installation kind.");
            }
        }
    }

    /// <summary>
    /// Lists full paths in pre-order, each parent before its children.
    /// </summary>
    internal static List<string> TransactionDeletionInventory(string root)
    {
        List<string> entries = new List<string>();
        CollectTransactionEntries(Path.GetFullPath(root), entries, 0);
        return entries;
    }

    private static void CollectTransactionEntries(string path, List<string> entries, int depth)
    {
        // At most 33 levels and 16,384 entries; reparse points anywhere in the tree throw instead
        // of being followed.
        if (depth > 32 || entries.Count >= 16384) throw new IOException("Transaction cleanup exceeds limit.");
        FileAttributes attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Unsafe transaction entry.");
        entries.Add(path);
        if ((attributes & FileAttributes.Directory) != 0)
            foreach (string child in Directory.EnumerateFileSystemEntries(path))
                CollectTransactionEntries(child, entries, depth + 1);
    }

    /// <summary>
    /// First resets every entry's attributes and ACL, then deletes.
    /// </summary>
    private static void DeleteTransactionTree(string root)
    {
        RejectReparse(root);
        List<string> inventory = TransactionDeletionInventory(root);
        DirectorySecurity deny = new DirectorySecurity();
        deny.SetSecurityDescriptorSddlForm("O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)");
        foreach (string path in inventory)
        {
            RejectReparse(path);
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Unsafe transaction entry.");
            if ((attributes & FileAttributes.Directory) != 0)
            {
                // Directories get full access for SYSTEM and Administrators, inherited by
                // children.
                Directory.SetAccessControl(path, deny);
            }
            else
            {
                // Clearing attributes removes read-only flags that would block File.Delete.
                File.SetAttributes(path, FileAttributes.Normal);
                FileSecurity fileDeny = new FileSecurity();
                fileDeny.SetSecurityDescriptorSddlForm("O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)");
                File.SetAccessControl(path, fileDeny);
            }
        }
        // Reversing the pre-order list deletes every child before its parent. Non-recursive
        // deletes throw if an entry appeared after the inventory was taken.
        for (int index = inventory.Count - 1; index >= 0; index--)
        {
            string path = inventory[index];
            RejectReparse(path);
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Unsafe transaction entry.");
            if ((attributes & FileAttributes.Directory) != 0) Directory.Delete(path, false);
            else File.Delete(path);
        }
    }

    /// <summary>
    /// Swaps the current tree aside into "failed" and moves "previous" back. It can be rerun after
    /// a crash at any point and resumes from whichever state it finds on disk.
    /// </summary>
    internal static void RestoreFiles(string installed, string previous, string transaction,
        bool hadInstallation, Action checkStopped)
    {
        checkStopped();
        RejectReparse(installed);
        RejectReparse(previous);
        RejectReparse(transaction);
        // Where the tree left by the failed install is parked.
        string safety = Path.Combine(transaction, "failed");
        RejectReparse(safety);
        if (File.Exists(installed)) throw new IOException("Unexpected file at installation path; recovery evidence was retained.");
        if (!hadInstallation)
        {
            if (Directory.Exists(previous) || File.Exists(previous) ||
                File.Exists(Path.Combine(transaction, "bundle-before.manifest")))
                throw new IOException("Fresh-install recovery conflicts with previous-bundle evidence.");
            // For a fresh install, "installed gone and failed present" means the move already
            // happened.
            if (!Directory.Exists(installed) && Directory.Exists(safety)) return;
        }
        // Backup already moved back while the parked tree exists: the restored tree is verified
        // against the manifest and nothing more moves.
        if (hadInstallation && !Directory.Exists(previous) && !File.Exists(previous) &&
            Directory.Exists(installed) && Directory.Exists(safety))
        {
            VerifyBundleManifest(installed, transaction);
            return;
        }
        if (hadInstallation && !Directory.Exists(previous))
            throw new IOException("Previous bundle is missing; installed files were retained.");
        if (hadInstallation) VerifyBundleManifest(previous, transaction);
        // Crash between the two moves: the parked tree exists and nothing is installed, so only
        // the backup move remains.
        if (hadInstallation && Directory.Exists(safety) && !Directory.Exists(installed) && !File.Exists(installed))
        {
            Directory.Move(previous, installed);
            return;
        }
        // Any other existing "failed" entry is ambiguous, so nothing is moved.
        if (Directory.Exists(safety) || File.Exists(safety))
            throw new IOException("Recovery evidence already exists; no files were moved.");
        bool movedInstalled = Directory.Exists(installed);
        if (movedInstalled) Directory.Move(installed, safety);
        try
        {
            if (hadInstallation) Directory.Move(previous, installed);
        }
        catch
        {
            // Puts the parked tree back only if nothing occupies the installation path, then
            // rethrows.
            if (movedInstalled && !Directory.Exists(installed) && !File.Exists(installed)) Directory.Move(safety, installed);
            throw;
        }
    }

    /// <summary>
    /// Best effort: every failure is swallowed, so logging never replaces the error Main is about
    /// to report.
    /// </summary>
    internal static void WriteFailureLog(string log, Exception failure)
    {
        try
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(log));
            RejectReparse(directory);
            Directory.CreateDirectory(directory);
            string[] candidates = { log, log + ".1" };
            foreach (string candidate in candidates)
            {
                // Checks both the log and its rotated name.
                if (Directory.Exists(candidate) || (File.Exists(candidate) && (File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0))
                    return; // Never unlink or write through an attacker-selected ACL/reparse object.
            }
            // Only a category derived from the exception type is written, never the message; a
            // pipe-connect timeout logs "timeout".
            string code = failure is UnauthorizedAccessException ? "access_denied" :
                failure is IOException ? "io_failure" :
                failure is System.TimeoutException ? "timeout" :
                failure is ArgumentException ? "invalid_argument" : "operation_failed";
            string line = DateTimeOffset.UtcNow.ToString("O") + " failed:" + code + Environment.NewLine;
            // Example: a 65,500-byte log plus a line of about 45 bytes exceeds 65,536, so the old
            // ".1" is deleted and the log becomes ".1".
            if (File.Exists(log) && new FileInfo(log).Length + Encoding.UTF8.GetByteCount(line) > 65536)
            {
                File.Delete(log + ".1");
                File.Move(log, log + ".1");
            }
            // UTF-8 without a byte-order mark.
            File.AppendAllText(log, line, new UTF8Encoding(false));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Required for the message boxes.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        bool silent; string nonce;
        if (!TryParseSetupArguments(args, out silent, out nonce))
        {
            if (!silent) MessageBox.Show("Unsupported setup arguments.", "AVPN Setup");
            // Reached for every rejected argument shape.
            return 87;
        }
        try
        {
            // Elevated child path: the exit code comes from InstallElevated.
            if (nonce != null) return Elevated(nonce, silent);
            string session = Guid.NewGuid().ToString("N");
            using (NamedPipeServerStream identity = CreateIdentityServer(session))
            {
                // Served in the background; disposal of the server at the end of the using block
                // ends it.
                Task served = ServeIdentity(identity);
                ProcessStartInfo info = new ProcessStartInfo(
                    Application.ExecutablePath, ElevatedArguments(session, silent));
                info.UseShellExecute = true;
                // The runas verb needs shell execution and shows the elevation prompt.
                info.Verb = "runas";
                using (Process process = Process.Start(info))
                {
                    process.WaitForExit();
                    int code = process.ExitCode;
                    // The elevated child's exit code is returned unchanged; the success box
                    // appears only for 0 when not silent.
                    if (code == 0 && !silent) MessageBox.Show("AVPN installation completed successfully.", "AVPN Setup",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return code;
                }
            }
        }
        catch (System.ComponentModel.Win32Exception failure)
        {
            // Native error 1223 is passed through as the exit code without a message; other start
            // failures return 1.
            if (failure.NativeErrorCode == 1223) return 1223;
            if (!silent) MessageBox.Show("AVPN setup could not start. No automatic retry was performed.", "AVPN Setup");
            return 1;
        }
        catch (Exception failure)
        {
            // Fixed path under the machine-wide application data folder.
            string log = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "AVPN", "setup-bootstrap-error.log");
            WriteFailureLog(log, failure);
            if (!silent) MessageBox.Show(failure.Message, "AVPN Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}

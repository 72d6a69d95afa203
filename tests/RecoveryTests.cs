/*
 * Checks the recovery journal and the search for pending transactions. A helper builds
 * "AVPN-Setup-<session>/journal" under the temporary root and appends one record for each given
 * phase, chaining later records with Advance. The tests read back the last record, break the chain
 * in several ways, and check which transaction folders still count as unfinished.
 */
using System;
using System.IO;
using Xunit;

public class RecoveryTests : TemporaryFolder
{
    private string Transaction(Guid session, params RecoveryPhase[] phases)
    {
        string journal = Path.Combine(Root, "AVPN-Setup-" + session.ToString("N"), "journal");
        Directory.CreateDirectory(journal);
        RecoveryRecord record = null;
        foreach (RecoveryPhase phase in phases)
        {
            // The first record starts at sequence 0, and each later one comes from Advance on the
            // one before.
            record = record == null ? new RecoveryRecord(session, phase, 0) : record.Advance(phase);
            RecoveryJournal.Append(journal, record);
        }
        return journal;
    }

    [Fact]
    public void JournalReadsBackItsLastRecord()
    {
        Guid session = Guid.NewGuid();
        string journal = Transaction(session, RecoveryPhase.Preparing, RecoveryPhase.Prepared, RecoveryPhase.Applying, RecoveryPhase.Committed);
        RecoveryRecord last = RecoveryJournal.Read(journal, session);
        Assert.Equal(RecoveryPhase.Committed, last.Phase);
        // Four phases give sequences 0 to 3, so the last one is 3.
        Assert.Equal(3UL, last.Sequence);
    }

    [Fact]
    public void JournalRefusesBrokenChains()
    {
        Guid session = Guid.NewGuid();
        string journal = Transaction(session, RecoveryPhase.Preparing);
        // Appending sequence 2 straight after 0 skips a step and is refused.
        Assert.Throws<InvalidDataException>(() => RecoveryJournal.Append(journal, new RecoveryRecord(session, RecoveryPhase.Applying, 2)));
        Assert.Throws<InvalidDataException>(() => RecoveryJournal.Read(journal, Guid.NewGuid()));
        string first = Path.Combine(journal, "0.rec");
        // A copy of record 0 saved as "1.rec" has the wrong sequence and phase for that place in
        // the chain.
        File.Copy(first, Path.Combine(journal, "1.rec"));
        Assert.Throws<InvalidDataException>(() => RecoveryJournal.Read(journal, session));
        File.Delete(Path.Combine(journal, "1.rec"));
        // Any file that is not a record in the journal folder makes the read fail.
        File.WriteAllText(Path.Combine(journal, "stray.txt"), "");
        Assert.Throws<InvalidDataException>(() => RecoveryJournal.Read(journal, session));
        File.Delete(Path.Combine(journal, "stray.txt"));
        byte[] bytes = File.ReadAllBytes(first);
        // Flipping one bit inside a record must be caught when it is read.
        bytes[10] ^= 1;
        File.WriteAllBytes(first, bytes);
        Assert.Throws<InvalidDataException>(() => RecoveryJournal.Read(journal, session));
    }

    [Fact]
    public void OnlyUnfinishedTransactionsArePending()
    {
        Guid applying = Guid.NewGuid();
        Guid journalLess = Guid.NewGuid();
        // A transaction stopped while applying, and a folder with no journal at all, are both
        // pending.
        Transaction(applying, RecoveryPhase.Preparing, RecoveryPhase.Prepared, RecoveryPhase.Applying);
        Directory.CreateDirectory(Path.Combine(Root, "AVPN-Setup-" + journalLess.ToString("N")));
        // Committed and restored transactions are finished, and the "Legacy" folder does not match
        // the name pattern.
        Transaction(Guid.NewGuid(), RecoveryPhase.Preparing, RecoveryPhase.Prepared, RecoveryPhase.Applying, RecoveryPhase.Committed);
        Transaction(Guid.NewGuid(), RecoveryPhase.Preparing, RecoveryPhase.Prepared, RecoveryPhase.Applying, RecoveryPhase.Restoring, RecoveryPhase.Restored);
        Directory.CreateDirectory(Path.Combine(Root, "AVPN-Setup-Legacy-" + applying.ToString("N")));
        string[] pending = Bootstrap.FindPendingTransactions(Root);
        // Both arrays are sorted, since the order of the results is not fixed.
        Array.Sort(pending, StringComparer.Ordinal);
        string[] expected = {
            Path.Combine(Root, "AVPN-Setup-" + applying.ToString("N")),
            Path.Combine(Root, "AVPN-Setup-" + journalLess.ToString("N"))
        };
        Array.Sort(expected, StringComparer.Ordinal);
        Assert.Equal(expected, pending);
    }

    [Fact]
    public void ServiceAbsenceIsConfirmedOnlyByMissingService()
    {
        // The test expects exit 0 to mean the service is present, 1060 to confirm it is absent,
        // and 5 to throw instead of answering.
        Assert.False(Bootstrap.ServiceAbsenceConfirmed(0));
        Assert.True(Bootstrap.ServiceAbsenceConfirmed(1060));
        Assert.Throws<InvalidOperationException>(() => Bootstrap.ServiceAbsenceConfirmed(5));
    }
}

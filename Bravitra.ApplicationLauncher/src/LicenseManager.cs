/*
 * Decides whether the signed-in user must accept the current server EULA, and records acceptances
 * in a JSON ledger keyed by the hash of the EULA text. CheckLatestEulaAsync sits at the centre. It
 * downloads the server EULA through the backend manager into a temporary file and parses and
 * validates it. It then moves the file into the EULA folder and merges the ledger's acceptances
 * for that hash to pick a status, which the public wrappers turn into null, lists, booleans or
 * exceptions. Ledger reads and writes share one semaphore, so a load-modify-save in
 * RecordAcceptanceAsync cannot interleave with another. The first load converts the pipe-delimited
 * legacy file when no JSON ledger exists yet. The EULA checks need InitializeCoreAsync to have run
 * first, because the backend and user managers are only assigned there.
 */
using Microsoft.IdentityModel.Tokens.Experimental;
using Bravitra.ApplicationLauncher.Managers;

namespace Bravitra.ApplicationLauncher
{
    /// <summary>
    /// Singleton that manages EULA acceptance logging. 
    /// 
    /// What lives in C:\ProgramData\Bravitra\Psilmi\EULA:
    /// - EULA x.x.txt: the EULA itself.
    /// - AcceptedEULAs.txt: a ledger of users that have accepted the latest version of the EULA
    ///   Each acceptance entry has the following fields: EULA Hash | EULA File Name | EULA Version |
    ///   Effective Date | Acceptance Date | User Name 
    /// - eula_ledger.json: a JSON version of the ledger to make it easier to read and write.
    /// 
    /// EULAs are signed by users at log in.
    /// </summary>
    public sealed class LicenseManager
        : ServiceManager,
          IDependsOn<FileSystemManager>,
          IDependsOn<BackEndServiceManager>,
          IDependsOn<UserManager>,
          IDependsOn<LoginManager>
    {
        #region "EULA orchestration (moved from LoginManager)"

        /// <summary>
        /// Outcome of a EULA check or prompt. CheckLatestEulaAsync yields AlreadyAccepted,
        /// AcceptanceRequired, Unavailable, NotRequired or Deferred. EnsureLatestEulaAcceptedAsync
        /// can add Accepted, Declined and PersistenceFailed after the dialog.
        /// </summary>
        public enum EulaCheckStatus
        {
            AlreadyAccepted,
            AcceptanceRequired,
            Accepted,
            /// <summary>
            /// Returned when nobody is signed in, the subject changed mid-check, the server EULA
            /// failed in a way that allows no offline fallback, or the ledger could not be read.
            /// </summary>
            Unavailable,
            Declined,
            /// <summary>
            /// Set only by the dialog flow, when the user agreed but the ledger save threw.
            /// </summary>
            PersistenceFailed,
            NotRequired,
            /// <summary>
            /// Used when the server could not be reached or timed out and offline fallback was
            /// allowed. Login may continue, but nothing is written to the ledger.
            /// </summary>
            Deferred
        }

        /// <summary>
        /// Document is null for the Unavailable, NotRequired and Deferred results of
        /// CheckLatestEulaAsync. IsOffline is set to true only for Deferred.
        /// </summary>
        public sealed record EulaCheckResult(
            EulaCheckStatus Status,
            EulaItem Document,
            string Message,
            bool IsOffline = false)
        {
            /// <summary>
            /// Deferred and NotRequired count as proceedable even though no acceptance exists. A
            /// true value therefore means "not blocked", not "signed".
            /// </summary>
            public bool CanProceed =>
                Status == EulaCheckStatus.AlreadyAccepted ||
                Status == EulaCheckStatus.Accepted ||
                Status == EulaCheckStatus.NotRequired ||
                Status == EulaCheckStatus.Deferred;
        }

        // Provider-neutral product item. Launcher services never parse it.
        public sealed class EulaItem
        {
            /// <summary>
            /// SHA-256 of the newline-normalized EULA text, as 64 lowercase hex characters. This
            /// value is the key used to look up acceptances in the ledger.
            /// </summary>
            public string Hash { get; set; } = string.Empty;
            public string? FilePath { get; set; }
            public string? FileName { get; set; }
            public string? VersionString { get; set; }
            /// <summary>
            /// Parsed from VersionString. It is re-parsed during ledger enrichment only when it is
            /// null and a version string exists.
            /// </summary>
            public Version? VersionObj { get; set; }
            public DateTime? EffectiveDateUtc { get; set; }
            public List<string> SummaryLines { get; set; } = new();
            public List<string> FullTextLines { get; set; } = new();
            /// <summary>
            /// Has no setter and starts empty. It is filled by EnrichWithLedgerAsync from the
            /// ledger entry with the same hash.
            /// </summary>
            public List<EulaAcceptanceEntry> Acceptances { get; } = new();

            /// <summary>
            /// Any stored acceptance for this hash counts, whatever its date. Subjects compare
            /// case-insensitively here, while the callers detect user switches with an ordinal
            /// comparison.
            /// </summary>
            public bool IsAcceptedBy(string subject)
            {
                return Acceptances.Any(a =>
                    string.Equals(a.Subject, subject,
                        StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Scans every acceptance for the subject and keeps the greatest timestamp. Returns
            /// null when the subject never accepted this hash.
            /// </summary>
            public DateTime? GetLastAcceptedUtc(string subject)
            {
                DateTime? last = null;
                foreach (var a in Acceptances)
                {
                    if (!string.Equals(
                            a.Subject, subject,
                            StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A strict greater-than keeps the first of two equal timestamps.
                    if (!last.HasValue || a.AcceptedUtc > last.Value)
                        last = a.AcceptedUtc;
                }
                return last;
            }
        }

        /// <summary>
        /// The "machine" default matches the value the legacy migration substitutes for a blank
        /// subject column.
        /// </summary>
        public sealed class EulaAcceptanceEntry
        {
            public DateTime AcceptedUtc { get; set; }
            public string Subject { get; set; } = "machine";
        }

        // Backend operation is named Get..., but it accepts no identity and never persists acceptance.
        public async Task<EulaItem?> GetUnsignedEula(
            CancellationToken ct = default)
        {
            // Deferred and NotRequired also lead to null here, so a null result does not prove the
            // user signed anything.
            var result = await CheckLatestEulaAsync(ct: ct);
            if (result.CanProceed)
                return null;
            // Unavailable, the only other status CheckLatestEulaAsync produces, becomes an
            // InvalidOperationException carrying the check's message.
            if (result.Status == EulaCheckStatus.AcceptanceRequired)
                return result.Document;
            throw new InvalidOperationException(result.Message);
        }

        public async Task<(bool, MessageDetail)> SignEula(EulaItem? eula)
        {
            // The login check runs before the null check, so a logged-out call with a null EULA
            // reports the missing user.
            if (!_userManager.IsLoggedIn())
            {
                var msg = "No user logged in. Cannot record EULA acceptance.";
                _loggingManager.Warning(msg);
                MessageDetail messageDetail = new MessageDetail(msg);
                return (false, messageDetail);
            }

            if (eula == null)
            {
                var msg = "Cannot sign EULA since it is null";
                _loggingManager.Warning(msg);
                MessageDetail messageDetail = new MessageDetail(msg);
                return (false, messageDetail);
            }

            try
            {
                // Records acceptance for the injected user manager, with no cancellation token. A
                // user switch between the check and the save surfaces as InvalidOperationException
                // and is turned into a failed tuple below.
                await RecordAcceptanceAsync(
                    eula.Hash,
                    _userManager,
                    eula.FileName,
                    eula.VersionString,
                    eula.EffectiveDateUtc);
            }
            catch (Exception ex) when (
                ex is IOException ||
                ex is UnauthorizedAccessException ||
                ex is System.Text.Json.JsonException ||
                ex is InvalidOperationException)
            {
                _loggingManager.Error(
                    "Failed to record EULA acceptance: " + ex.Message);
                return (false, new MessageDetail(
                    "EULA acceptance could not be saved. Please retry."));
            }

            // Session history is resolved at call time and written only after the ledger save has
            // succeeded.
            Require<SessionHistory>().Record(
                "EulaSigned",
                $"EULA {eula.VersionString} signed by '{_userManager.UserName}' (hash={eula.Hash}).");

            // The log and the returned message use FullName, while the session history entry uses
            // UserName.
            _loggingManager.Info($"EULA accepted for '{_userManager.FullName}' (hash={eula.Hash}).");

            MessageDetail ok = new MessageDetail(
                $"EULA accepted for user '{_userManager.FullName}' (hash={eula.Hash}).");

            return (true, ok);
        }

        // Optional UI convenience. Does not persist acceptance by itself.
        public async Task<EulaCheckResult> EnsureLatestEulaAcceptedAsync(
            UserManager user,
            Bravitra.ApplicationLauncher.UI.LauncherWindow window,
            CancellationToken ct = default)
        {
            // A null argument falls back to the injected user manager, even though the parameter
            // is not declared nullable.
            user ??= _userManager!;
            // The subject is captured before the modal dialog, so a sign-out or account switch
            // while the dialog is open can be detected afterwards.
            var subject = user.Subject;

            var check = await CheckLatestEulaAsync(user, ct);
            // Every status other than AcceptanceRequired is returned unchanged and no dialog is
            // shown, including Unavailable and Deferred.
            if (check.Status != EulaCheckStatus.AcceptanceRequired)
                return check;

            // CheckLatestEulaAsync always attaches the document when it returns
            // AcceptanceRequired.
            var latest = check.Document!;
            // Example: VersionString "1.2" gives "End User License Agreement v1.2". A blank
            // version gives the bare title.
            var title = "End User License Agreement"
                        + (string.IsNullOrWhiteSpace(latest.VersionString)
                            ? ""
                            : " v" + latest.VersionString);
            // Subtitle order is the effective-date line first, then the summary lines taken from
            // above the agreement header.
            var subtitle = new List<string>();
            if (latest.EffectiveDateUtc.HasValue)
                subtitle.Add(
                    $"Effective Date: {latest.EffectiveDateUtc.Value:yyyy-MM-dd}");
            if (latest.SummaryLines.Count > 0)
                subtitle.AddRange(latest.SummaryLines);

            // Only a Yes result counts as agreement. Any other dialog result takes the decline
            // branch.
            var result = await window.ShowEulaDialog(
                title,
                subtitle,
                latest.FullTextLines,
                true,
                Bravitra.UIFramework.DialogResult.Yes);

            // Cancellation is checked only once the dialog returns, and it throws instead of
            // producing a status.
            ct.ThrowIfCancellationRequested();
            // Ordinal comparison of the captured subject rejects any change, including a change
            // only in letter case.
            if (!user.IsLoggedIn() ||
                !string.Equals(
                    subject,
                    user.Subject,
                    StringComparison.Ordinal))
            {
                return new EulaCheckResult(
                    EulaCheckStatus.Unavailable,
                    latest,
                    "The signed-in user changed. Please sign in and check the EULA again.");
            }

            if (result == Bravitra.UIFramework.DialogResult.Yes)
            {
                try
                {
                    // The cancellation token is passed here, so a cancel during the ledger wait or
                    // load aborts before anything is written.
                    await RecordAcceptanceAsync(
                        latest.Hash,
                        user,
                        latest.FileName,
                        latest.VersionString,
                        latest.EffectiveDateUtc,
                        ct);
                }
                catch (Exception ex) when (
                    ex is IOException ||
                    ex is UnauthorizedAccessException ||
                    ex is System.Text.Json.JsonException ||
                    ex is InvalidOperationException)
                {
                    _loggingManager.Error(
                        "Failed to record EULA acceptance: " + ex.Message);
                    return new EulaCheckResult(
                        EulaCheckStatus.PersistenceFailed,
                        latest,
                        "EULA acceptance could not be saved. Check access to the EULA folder and retry.");
                }
                Require<SessionHistory>().Record(
                    "EulaSigned",
                    $"EULA {latest.VersionString} signed by '{user.UserName}' (hash={latest.Hash}).");
                _loggingManager.Info(
                    $"EULA accepted for subject '{subject}' (hash={latest.Hash}).");
                return new EulaCheckResult(
                    EulaCheckStatus.Accepted,
                    latest,
                    "EULA acceptance saved.");
            }
            else
            {
                // A decline is kept only in session history; the ledger is untouched. The next
                // check therefore returns AcceptanceRequired again and re-prompts.
                Require<SessionHistory>().Record(
                    "EulaDeclined",
                    $"EULA {latest.VersionString} declined by '{user.UserName}' (hash={latest.Hash}).");
                _loggingManager.Info(
                    $"EULA declined by subject '{subject}' (hash={latest.Hash}).");
                return new EulaCheckResult(
                    EulaCheckStatus.Declined,
                    latest,
                    "User declined EULA.");
            }
        }

        // Evaluates only the provider-neutral product rule: every currently selected EULA
        // hash needs an acceptance for the selected user.
        public async Task<EulaCheckResult> CheckLatestEulaAsync(
            UserManager? user = null,
            CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            user ??= _userManager!;
            var subject = user.Subject;
            // A blank subject is treated like being signed out, because acceptances are keyed by
            // subject.
            if (!user.IsLoggedIn() || string.IsNullOrWhiteSpace(subject))
                return new EulaCheckResult(
                    EulaCheckStatus.Unavailable,
                    null,
                    "Sign in before checking EULA acceptance.");

            try
            {
                // The remote fetch applies its own 20-second limit and converts most failures into
                // a result object. Only cancellation of ct escapes it as an exception.
                var remote = await TryGetLatestRemoteEulaAsync(ct);
                ct.ThrowIfCancellationRequested();
                // The subject is re-verified after every await, so a result is never attributed to
                // a user who signed in mid-check.
                if (!user.IsLoggedIn() ||
                    !string.Equals(subject, user.Subject, StringComparison.Ordinal))
                {
                    return new EulaCheckResult(
                        EulaCheckStatus.Unavailable,
                        null,
                        "The signed-in user changed during the EULA check. Please retry.");
                }

                // NoEulaAvailable is tested before Success, because the fetch result for that case
                // also has Success false.
                if (remote.NoEulaAvailable)
                {
                    _loggingManager.Info(
                        "No server EULA is available. Continuing without EULA acceptance.");
                    return new EulaCheckResult(
                        EulaCheckStatus.NotRequired,
                        null,
                        "No server EULA is available; acceptance is not required.");
                }

                // Offline fallback is allowed for timeouts, HTTP failures, failed downloads, a
                // missing backend manager, or a server reply marked unavailable. Parse errors, a
                // version mismatch or a missing download URL leave it false, so they fall through
                // to Unavailable and block.
                if (!remote.Success && remote.AllowOfflineFallback)
                {
                    _loggingManager.Warning(
                        "EULA check deferred. Continuing without recording acceptance. "
                        + remote.Message);
                    return new EulaCheckResult(
                        EulaCheckStatus.Deferred,
                        null,
                        remote.Message,
                        IsOffline: true);
                }

                if (!remote.Success)
                {
                    return new EulaCheckResult(
                        EulaCheckStatus.Unavailable,
                        null,
                        remote.Message);
                }

                var document = remote.Document;
                // The fetch sets Success only together with a parsed document; this branch guards
                // the contract anyway.
                if (document == null)
                {
                    return new EulaCheckResult(
                        EulaCheckStatus.Unavailable,
                        null,
                        "The server EULA could not be validated. Please retry.");
                }

                // The ledger is merged by hash, so any change to the EULA text needs a fresh
                // acceptance even when the version string is unchanged.
                var item = CreateItemFromDocument(document);
                await EnrichWithLedgerAsync(item);
                ct.ThrowIfCancellationRequested();
                if (!user.IsLoggedIn() ||
                    !string.Equals(subject, user.Subject, StringComparison.Ordinal))
                {
                    return new EulaCheckResult(
                        EulaCheckStatus.Unavailable,
                        null,
                        "The signed-in user changed during the EULA check. Please retry.");
                }

                // Case-insensitive match of the stored subjects against the current subject.
                if (item.IsAcceptedBy(subject))
                {
                    return new EulaCheckResult(
                        EulaCheckStatus.AlreadyAccepted,
                        item,
                        "The current server EULA has already been accepted.");
                }

                return new EulaCheckResult(
                    EulaCheckStatus.AcceptanceRequired,
                    item,
                    "EULA acceptance is required.");
            }
            catch (Exception ex) when (
                ex is IOException ||
                ex is UnauthorizedAccessException ||
                ex is System.Text.Json.JsonException)
            {
                _loggingManager.Error(
                    "EULA verification failed: " + ex.Message);
                return new EulaCheckResult(
                    EulaCheckStatus.Unavailable,
                    null,
                    "EULA files or acceptance records could not be read. Please retry.");
            }
        }

        /// <summary>
        /// Uses both sources without any user check, and leaves the ledger unchanged. The remote
        /// fetch, when it succeeds, also writes its file into the EULA folder that local discovery
        /// scans next.
        /// </summary>
        public async Task<EulaItem?> GetLatestKnownEulaItemAsync(
            CancellationToken ct = default,
            bool silent = false)
        {
            // The remote fetch keeps the silent flag; the local discovery then runs without a
            // cancellation token.
            var remote = await TryGetLatestRemoteEulaAsync(ct, silent);
            var local = await GetLatestLocalEulaDocumentAsync(silent);

            // The remote document is passed first, so it wins an exact tie on version and
            // effective date.
            var pick = PickLatest(remote.Document, local.Document);
            if (pick == null)
                return null;

            var item = CreateItemFromDocument(pick);
            await EnrichWithLedgerAsync(item);
            return item;
        }

        public async Task<List<EulaItem>> GetEulaItemsByVersionAsync(
            string? version = null,
            bool getAll = true)
        {
            // Works on local files only; the server is not contacted.
            var docs = await DiscoverLocalEulasAsync();

            var docsSuccessful = docs
                .Where(r => r.Success && r.Document != null)
                .Select(r => r.Document!)
                .ToList();

            // Copies of the same text under different file names collapse to one document. Within
            // a hash group the highest version wins, then the latest effective date, then the
            // alphabetically first file name.
            var docsDedup = docsSuccessful
                .Where(d => !string.IsNullOrWhiteSpace(d.Hash))
                .GroupBy(d => d.Hash, StringComparer.OrdinalIgnoreCase)
                .Select(g => g
                    .OrderByDescending(d => d.VersionObj ?? new Version(0, 0))
                    .ThenByDescending(d => d.EffectiveDate ?? DateTime.MinValue)
                    .ThenBy(d => Path.GetFileName(d.FilePath), StringComparer.OrdinalIgnoreCase)
                    .First())
                .ToList();

            IEnumerable<EulaDocument> query = docsDedup;

            if (!string.IsNullOrWhiteSpace(version))
            {
                var targetV = TryParseVersion(version);
                query = query.Where(d => IsVersionMatch(d, version, targetV));
            }

            // Newest first, using the same keys as the deduplication, so items[0] is the newest
            // matching document.
            var orderedDocs = query
                .OrderByDescending(d => d.VersionObj ?? new Version(0, 0))
                .ThenByDescending(d => d.EffectiveDate ?? DateTime.MinValue)
                .ThenBy(d => Path.GetFileName(d.FilePath), StringComparer.OrdinalIgnoreCase)
                .ToList();

            var items = orderedDocs.Select(CreateItemFromDocument).ToList();
            // The batch overload loads the ledger once for all items.
            await EnrichWithLedgerAsync(items);

            // With getAll false, the result holds only the newest item, or is empty when nothing
            // matched.
            return getAll ? items : (items.Count > 0 ? new List<EulaItem> { items[0] } : new List<EulaItem>());
        }

        public async Task<IReadOnlyList<EulaItem>> GetPendingEulaItemsAsync(UserManager? user = null)
        {
            // Same status mapping as GetUnsignedEula, returned as a collection. Unavailable throws
            // InvalidOperationException.
            var result = await CheckLatestEulaAsync(user);
            if (result.CanProceed)
                return Array.Empty<EulaItem>();
            if (result.Status == EulaCheckStatus.AcceptanceRequired)
                return new[] { result.Document! };
            throw new InvalidOperationException(result.Message);
        }

        public async Task<bool> HasUserAcceptedAllAsync(UserManager? user = null)
        {
            // Also true when acceptance was Deferred or NotRequired.
            return (await CheckLatestEulaAsync(user)).CanProceed;
        }

        // Upsert semantics:
        // - Existing hash: update metadata if progressively filled; append acceptance for the given subject (if not already present).
        // - New hash: create logical item with metadata and the first acceptance.
        public async Task RecordAcceptanceAsync(
            string eulaHash,
            UserManager? user = null,
            string? fileName = null,
            string? version = null,
            DateTime? effectiveDateUtc = null,
            CancellationToken ct = default)
        {
            user ??= _userManager!;
            var subject = user.Subject;
            // Both preconditions throw InvalidOperationException before the gate is taken, so
            // nothing is locked or written.
            if (!user.IsLoggedIn() || string.IsNullOrWhiteSpace(subject))
                throw new InvalidOperationException(
                    "A signed-in user is required to record EULA acceptance.");
            if (string.IsNullOrWhiteSpace(eulaHash))
                throw new InvalidOperationException(
                    "A document hash is required to record EULA acceptance.");
            // The semaphore has one slot, so concurrent acceptances cannot both load the same
            // ledger and overwrite each other's save. LoadLedgerCoreAsync is called below instead
            // of LoadLedgerAsync, because that wrapper would wait on this same non-reentrant
            // semaphore forever.
            await _ledgerGate.WaitAsync(ct);
            // The try begins only after WaitAsync succeeds, so a cancelled wait never releases a
            // slot it did not take.
            try
            {
                var ledger = await LoadLedgerCoreAsync();
                // Cancellation is honoured after the load but before any change. Once
                // SaveLedgerAsync starts, it cannot be cancelled.
                ct.ThrowIfCancellationRequested();
                if (!user.IsLoggedIn() ||
                    !string.Equals(subject, user.Subject, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "The signed-in user changed before acceptance could be saved.");
                }

                // One timestamp serves as both LastSeenUtc and the new acceptance time.
                var nowUtc = DateTime.UtcNow;

                if (!ledger.Items.TryGetValue(eulaHash, out var entry))
                {
                    entry = new EulaLedgerItem
                    {
                        Hash = eulaHash
                    };

                    ledger.Items[eulaHash] = entry;
                }

                // Metadata is first-write-wins: stored version, date and file name are only filled
                // when missing, never overwritten.
                entry.Version ??= version;
                if (!entry.EffectiveDateUtc.HasValue)
                    entry.EffectiveDateUtc = effectiveDateUtc;
                entry.FileName ??= fileName;
                entry.LastSeenUtc = nowUtc;

                // A repeat acceptance by the same subject keeps the original timestamp. The ledger
                // is still saved, because LastSeenUtc changed.
                if (!entry.Acceptances.Any(a =>
                        string.Equals(
                            a.Subject, subject,
                            StringComparison.OrdinalIgnoreCase)))
                {
                    entry.Acceptances.Add(new EulaAcceptanceEntry
                    {
                        Subject = subject,
                        AcceptedUtc = nowUtc
                    });
                }

                await SaveLedgerAsync(ledger);
            }
            finally
            {
                _ledgerGate.Release();
            }
        }

        #endregion

        #region "Local EULA helpers"

        /// <summary>
        /// Returns one entry per candidate file that has a header, successful or failed. A missing
        /// folder gives an empty list, and a failure while listing the folder adds a single failed
        /// entry.
        /// </summary>
        private async Task<List<EulaFetchResult>> DiscoverLocalEulasAsync()
        {
            var results = new List<EulaFetchResult>();

            try
            {
                if (!Directory.Exists(_eulaFolder))
                    return results;

                // Only top-level .txt files whose name contains "EULA" are candidates. The legacy
                // ledger is excluded because its name also contains "EULA".
                var candidates = Directory.EnumerateFiles(
                        _eulaFolder,
                        "*.txt",
                        SearchOption.TopDirectoryOnly)
                    .Where(p =>
                    {
                        var name = Path.GetFileName(p);
                        if (name.Equals(
                                "AcceptedEULAs.txt",
                                StringComparison.OrdinalIgnoreCase))
                            return false;
                        return name.Contains(
                            "EULA",
                            StringComparison.OrdinalIgnoreCase);
                    })
                    .ToArray();

                foreach (var file in candidates)
                {
                    try
                    {
                        var text = await File.ReadAllTextAsync(
                            file,
                            System.Text.Encoding.UTF8);

                        // Files without an agreement header are skipped without any result entry,
                        // so they never show up as discovery errors.
                        var headerIndex = IndexOfHeader(text);
                        if (headerIndex < 0)
                        {
                            continue;
                        }

                        // A header with an unparseable version makes ParseEulaText throw, and the
                        // catch below records that file as failed.
                        var doc = ParseEulaText(file, text);

                        results.Add(new EulaFetchResult
                        {
                            local = true,
                            remote = false,
                            Success = true,
                            Message = "Local EULA discovered.",
                            Document = doc
                        });
                    }
                    catch (Exception exFile)
                    {
                        results.Add(new EulaFetchResult
                        {
                            local = true,
                            remote = false,
                            Success = false,
                            Message = "EULA parse failed for " + file + ": " + exFile.Message
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                results.Add(new EulaFetchResult
                {
                    local = true,
                    remote = false,
                    Success = false,
                    Message = "EULA discovery failed: " + ex.Message
                });
            }

            return results;
        }

        private static EulaDocument ParseEulaText(string filePath, string fullText)
        {
            // Multiline, case-insensitive match that returns the first line shaped like "Version:
            // ...".
            var version = TryMatchLine(
                fullText,
                @"(?im)^\s*Version\s*:\s*(.+)\s*$");

            // Example: "Version: 5" yields null, because a single number is not a valid Version,
            // and the check below then rejects the file.
            Version? versionObj = TryParseVersion(version);

            var effectiveDateRaw = TryMatchLine(
                fullText,
                @"(?im)^\s*Effective\s*Date\s*:\s*(.+)\s*$");

            DateTime? effectiveDate = TryParseDate(effectiveDateRaw);

            var headerIndex = IndexOfHeader(fullText);
            // The text must contain both an agreement header and a parseable version, or the file
            // is rejected with InvalidDataException.
            if (!(headerIndex >= 0 && versionObj != null) ||
                string.IsNullOrWhiteSpace(fullText))
                throw new InvalidDataException(
                    "The EULA must contain an agreement header and a valid version.");

            // The summary is everything above the header. A header at offset 0 leaves an empty
            // summary.
            var summaryRaw = headerIndex > 0
                ? fullText.Substring(0, headerIndex).TrimEnd()
                : string.Empty;

            // The newline-normalized text is both hashed and split. CRLF and LF copies of the same
            // text therefore get the same hash, while any other character change gives a new one.
            var fullTextNorm = NormalizeNewlines(fullText);
            var summaryNorm = NormalizeNewlines(summaryRaw);

            var fullLines = SplitToLines(fullTextNorm);
            var summaryLines = SplitToLines(summaryNorm);

            // Hash the whole EULA
            var hash = ComputeSha256(fullTextNorm);

            return new EulaDocument
            {
                FilePath = filePath,
                SummaryLines = summaryLines,
                FullTextLines = fullLines,
                VersionString = version?.Trim(),
                VersionObj = versionObj,
                EffectiveDate = effectiveDate,
                Hash = hash
            };
        }

        /// <summary>
        /// Parses a wide range of version strings into System.Version.
        /// Supports inputs like:
        /// - "2025.5"        → 2025.5
        /// - "Version: 2025.5" or "version 2025.5" → 2025.5
        /// - "2025.5.1"      → 2025.5.1
        /// - "Build 2025.5.1.7" → 2025.5.1.7
        /// - "1.2.3.4"       → 1.2.3.4
        /// Returns null if no valid version can be extracted.
        /// </summary>
        private static Version? TryParseVersion(string? s)
        {
            // Null or blank input returns null right away.
            if (string.IsNullOrWhiteSpace(s))
                return null;

            // A direct parse handles plain "major.minor[.build[.revision]]" strings.
            if (Version.TryParse(s.Trim(), out var v))
                return v;

            var m = System.Text.RegularExpressions.Regex.Match(
                s,
                @"(?i)\b(\d+(?:\.\d+){0,3})\b");

            if (m.Success && Version.TryParse(m.Groups[1].Value, out v))
                return v;

            return null;
        }

        private static bool VersionsEqualLoose(Version a, Version b)
        {
            // An unspecified Build or Revision is stored as -1 and is mapped to 0 here, so missing
            // parts compare as zeros.
            int[] aa = { a.Major, a.Minor, a.Build < 0 ? 0 : a.Build, a.Revision < 0 ? 0 : a.Revision };
            int[] bb = { b.Major, b.Minor, b.Build < 0 ? 0 : b.Build, b.Revision < 0 ? 0 : b.Revision };

            var la = 4; while (la > 0 && aa[la - 1] == 0) la--;
            var lb = 4; while (lb > 0 && bb[lb - 1] == 0) lb--;

            var n = Math.Max(la, lb);
            for (int i = 0; i < n; i++)
            {
                var xa = i < la ? aa[i] : 0;
                var xb = i < lb ? bb[i] : 0;
                if (xa != xb) return false;
            }
            return true;
        }

        /// Normalizes a version string to its canonical "trimmed" form:
        /// - Major.Minor, Major.Minor.Build, or Major.Minor.Build.Revision
        /// - Trailing zero components are omitted (e.g., 2025.5.0.0 → "2025.5")
        /// Falls back to the original string if it cannot be parsed.
        private static string NormalizeVersionStringLoose(string? s)
        {
            var v = TryParseVersion(s);
            // An unparseable input comes back only trimmed, so the string comparison in
            // IsVersionMatch still works for non-numeric labels.
            if (v == null) return (s ?? string.Empty).Trim();

            int[] vals = { v.Major, v.Minor, v.Build < 0 ? 0 : v.Build, v.Revision < 0 ? 0 : v.Revision };
            int last = 4; while (last > 0 && vals[last - 1] == 0) last--;
            if (last == 0) last = 1;

            return string.Join(".", vals.Take(last));
        }

        /// Version match using numeric equality OR canonical string equality.
        /// Use this to match "2025.5" with "2025.5.0.0" seamlessly.
        private static bool IsVersionMatch(EulaDocument d, string inputVersion, Version? target)
        {
            // numeric path
            if (target != null && d.VersionObj != null && VersionsEqualLoose(d.VersionObj, target))
                return true;

            // canonical string fallback for robustness
            var dv = NormalizeVersionStringLoose(d.VersionString);
            // When either side fails to parse, the canonical strings are compared instead. Empty
            // values never match, so a document without a version string never matches a filter.
            var iv = NormalizeVersionStringLoose(inputVersion);
            return !string.IsNullOrEmpty(dv) && !string.IsNullOrEmpty(iv) &&
                   string.Equals(dv, iv, StringComparison.OrdinalIgnoreCase);
        }

        private static string? TryMatchLine(string text, string pattern)
        {
            var m = System.Text.RegularExpressions.Regex.Match(text, pattern);
            // The pattern must have a capture group. Only the first match in the text is used.
            if (!m.Success || m.Groups.Count < 2) return null;
            // The capture can include a trailing carriage return from CRLF files, because in
            // multiline mode $ stops only before the line feed. Trim removes it.
            return m.Groups[1].Value?.Trim();
        }

        private static DateTime? TryParseDate(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;

            // Dates without a zone are taken as UTC. The invariant-culture general parse runs
            // first.
            if (DateTime.TryParse(
                    s,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal |
                    System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var dt))
            {
                return dt;
            }

            // The exact formats are tried only when the general parse rejects the input. A slash
            // date it already accepted is therefore never re-read day-first.
            string[] fmts =
            {
                "yyyy-MM-dd",
                "yyyy/MM/dd",
                "dd-MM-yyyy",
                "dd/MM/yyyy",
                "MM/dd/yyyy"
            };

            if (DateTime.TryParseExact(
                    s,
                    fmts,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal |
                    System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out dt))
            {
                return dt;
            }

            return null;
        }

        private static int IndexOfHeader(string text)
        {
            // The full phrase is searched through the whole text before the "EULA" pattern is
            // tried. A later "End User License Agreement" line therefore wins over an earlier line
            // starting with "EULA".
            string[] patterns =
            {
                @"(?im)^\s*End\s+User\s+License\s+Agreement\b",
                @"(?im)^\s*EULA\b"
            };

            foreach (var p in patterns)
            {
                var m = System.Text.RegularExpressions.Regex.Match(text, p);
                // The match includes leading whitespace, so the returned index can fall on a
                // preceding blank line. ParseEulaText trims that from the summary.
                if (m.Success)
                    return m.Index;
            }

            return -1;
        }

        /// <summary>
        /// CRLF must be replaced before a lone CR, or each CRLF would become two line breaks.
        /// </summary>
        private static string NormalizeNewlines(string s) =>
            s.Replace("\r\n", "\n").Replace("\r", "\n");

        private static List<string> SplitToLines(string normalizedText)
        {
            // An empty string gives no lines instead of one empty line.
            if (string.IsNullOrEmpty(normalizedText))
                return new List<string>();

            // Split on '\n' (preserve empty lines), then trim a trailing '\r' if present
            var split = normalizedText.Split('\n');
            var result = new List<string>(split.Length);
            foreach (var raw in split)
            {
                result.Add(raw.EndsWith("\r", StringComparison.Ordinal)
                    ? raw[..^1]
                    : raw);
            }
            return result;
        }

        private static string ComputeSha256(string input)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            // UTF-8 bytes of the normalized text. A null input hashes as empty.
            var bytes = System.Text.Encoding.UTF8.GetBytes(input ?? string.Empty);
            var hash = sha.ComputeHash(bytes);
            // The hex digits are joined without dashes and lowercased, giving the 64-character key
            // used in the ledger.
            return BitConverter.ToString(hash)
                .Replace("-", "")
                .ToLowerInvariant();
        }

        // -------------------- JSON LEDGER ACCESS WITH MIGRATION --------------------

        private async Task<EulaLedger> LoadLedgerAsync()
        {
            // Read-only access for the enrichment methods, serialized with writes through the
            // shared semaphore.
            await _ledgerGate.WaitAsync();
            try
            {
                return await LoadLedgerCoreAsync();
            }
            finally
            {
                _ledgerGate.Release();
            }
        }

        /// <summary>
        /// Callers must already hold the ledger semaphore. Both callers shown do, so the migration
        /// save inside it is serialized as well.
        /// </summary>
        private async Task<EulaLedger> LoadLedgerCoreAsync()
        {
            try
            {
                // The folder is created even for a read, so File.Exists below does not fail on a
                // missing directory.
                Directory.CreateDirectory(_eulaFolder);

                if (!File.Exists(_ledgerJsonPath))
                {
                    // The legacy text file is converted only when no JSON ledger exists. Once JSON
                    // is written, the legacy file is no longer read.
                    if (File.Exists(_legacyAcceptedFilePath))
                    {
                        var migrated = await MigrateLegacyLedgerAsync();
                        await SaveLedgerAsync(migrated);
                        return migrated;
                    }
                    // With neither file present, an empty ledger is returned and nothing is
                    // written until the first acceptance.
                    return new EulaLedger();
                }

                // Read access with read sharing lets other readers open the file at the same time.
                await using var fs = File.Open(
                    _ledgerJsonPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);

                var ledger = await System.Text.Json.JsonSerializer.DeserializeAsync<EulaLedger>(
                    fs,
                    JsonOptions);

                // A null item, a null acceptance list, or an acceptance with a null or blank
                // subject rejects the whole ledger. Nothing is skipped or repaired.
                if (ledger?.Items == null || ledger.Items.Any(pair =>
                        !(pair.Value != null &&
                          pair.Value.Acceptances != null) ||
                        pair.Value.Acceptances.Any(a => a == null ||
                            string.IsNullOrWhiteSpace(a.Subject))))
                {
                    throw new InvalidDataException(
                        "The EULA acceptance ledger is invalid.");
                }

                return ledger;
            }
            catch (Exception ex)
            {
                _loggingManager.Warning("Failed to load ledger: " + ex.Message);
                // Rethrown unchanged after logging, so callers can filter on the original
                // exception type.
                throw;
            }
        }

        private async Task SaveLedgerAsync(EulaLedger ledger)
        {
            // The unique temporary file sits in the same folder as the ledger, so the final
            // replace or move stays on one volume.
            var tempPath = _ledgerJsonPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(_eulaFolder);
                await using (var fs = File.Open(
                    tempPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None))
                {
                    await System.Text.Json.JsonSerializer.SerializeAsync(
                        fs,
                        ledger,
                        JsonOptions);
                    // The data is flushed to disk before the swap, so a crash cannot leave a
                    // half-written ledger under the real name.
                    fs.Flush(true);
                }
                // File.Replace needs an existing destination, so the first save uses a move
                // instead.
                if (File.Exists(_ledgerJsonPath))
                    File.Replace(tempPath, _ledgerJsonPath, null);
                else
                    File.Move(tempPath, _ledgerJsonPath);
            }
            catch (Exception ex)
            {
                _loggingManager.Error(
                    "Failed to save ledger: " + ex.Message);
                throw;
            }
            finally
            {
                // After a successful swap the temporary file is gone, so this only cleans up after
                // failures. A cleanup error is logged rather than thrown, so it never hides the
                // original exception.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                catch (Exception ex)
                {
                    _loggingManager.Warning(
                        "Could not remove temporary ledger: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads AcceptedEULAs.txt and converts it into the new EulaLedger.
        /// Legacy format per line:
        /// hash | file | version | effectiveUtc | acceptedUtc | subject
        /// </summary>
        private async Task<EulaLedger> MigrateLegacyLedgerAsync()
        {
            // Lines with fewer than six pipe-separated fields or a blank hash are skipped; extra
            // fields are ignored. The first line for a hash sets its metadata, and later lines
            // only add acceptances.
            var ledger = new EulaLedger();

            try
            {
                var lines = await File.ReadAllLinesAsync(
                    _legacyAcceptedFilePath,
                    System.Text.Encoding.UTF8);

                foreach (var ln in lines)
                {
                    if (string.IsNullOrWhiteSpace(ln)) continue;

                    var parts = ln.Split('|');
                    if (parts.Length < 6) continue;

                    var hash = parts[0].Trim();
                    if (string.IsNullOrEmpty(hash))
                        continue;

                    var fileName = parts[1].Trim();
                    var versionString = parts[2].Trim();
                    var effectiveUtc = ParseIso(parts[3]);
                    var acceptedUtc = ParseIso(parts[4]);
                    // A blank subject field becomes "machine", the same default as
                    // EulaAcceptanceEntry.
                    var subject = string.IsNullOrWhiteSpace(parts[5])
                        ? "machine"
                        : parts[5].Trim();

                    if (!ledger.Items.TryGetValue(hash, out var item))
                    {
                        item = new EulaLedgerItem
                        {
                            Hash = hash,
                            Version = string.IsNullOrWhiteSpace(versionString)
                                ? null
                                : versionString,
                            EffectiveDateUtc = effectiveUtc,
                            FileName = string.IsNullOrWhiteSpace(fileName)
                                ? null
                                : fileName,
                            LastKnownFilePath = null,
                            LastSeenUtc = null
                        };

                        ledger.Items[hash] = item;
                    }

                    // A line whose accepted date does not parse still creates the item, but adds
                    // no acceptance. Duplicate subjects are kept as separate entries.
                    if (acceptedUtc.HasValue)
                    {
                        item.Acceptances.Add(new EulaAcceptanceEntry
                        {
                            Subject = subject,
                            AcceptedUtc = acceptedUtc.Value
                        });
                    }
                }

                _loggingManager.Info("Migrated legacy EULA ledger to JSON.");
            }
            catch (Exception ex)
            {
                _loggingManager.Warning("Failed to migrate legacy ledger: " + ex.Message);
                throw;
            }

            return ledger;
        }

        /// <summary>
        /// Despite the name, any format the current culture parses is accepted, because the format
        /// provider is null. Values without a zone are treated as UTC.
        /// </summary>
        private static DateTime? ParseIso(string s)
        {
            if (DateTime.TryParse(
                    s,
                    null,
                    System.Globalization.DateTimeStyles.AssumeUniversal |
                    System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var dt))
            {
                return dt;
            }

            return null;
        }

        private async Task<EulaFetchResult> TryGetLatestRemoteEulaAsync(
            CancellationToken ct,
            bool silent = true)
        {
            // Starts as a failure with offline fallback disallowed. Each early return below sets
            // only the fields that apply.
            var result = new EulaFetchResult
            {
                local = false,
                remote = true,
                Success = false,
                Message = string.Empty,
                Document = null
            };

            // The linked source cancels on either the caller's token or the 20-second timeout.
            // This one limit covers the metadata call, the download and the file read together.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(RemoteCheckTimeout);
            var token = timeout.Token;
            string? temporaryPath = null;
            try
            {
                token.ThrowIfCancellationRequested();
                // Before InitializeCoreAsync the backend manager is null, and that case is treated
                // as an offline condition.
                if (_backendManager == null)
                {
                    result.Message = "No backend manager available for remote EULA retrieval.";
                    result.AllowOfflineFallback = true;
                    return result;
                }

                var dto = await _backendManager.GetLatestEULAAsync(silent, token);
                token.ThrowIfCancellationRequested();

                if (dto.NoEulaAvailable)
                {
                    result.NoEulaAvailable = true;
                    result.Message = "No server EULA is available.";
                    return result;
                }
                if (!dto.Success)
                {
                    result.Message = "Remote EULA retrieval failed: " + dto.ErrorMessage;
                    // Offline fallback is allowed only when the backend reports the service as
                    // unavailable. Other server errors block.
                    result.AllowOfflineFallback = dto.IsUnavailable;
                    return result;
                }

                if (string.IsNullOrWhiteSpace(dto.DownLoadableURL))
                    throw new InvalidDataException("The server did not provide an EULA download URL.");

                // The local name comes from the server version. Example: version 1.2 gives "EULA
                // v. 1.2.txt", which local discovery will match.
                var remoteFileName = $"EULA v. {dto.Version}.txt";
                var localPath = Path.Combine(_fileSystemManager.GetFolderPath("EULA"), remoteFileName);
                // The download goes to a unique temporary file beside the target, so a failed or
                // mismatched download never replaces an existing copy.
                temporaryPath = localPath + "." + Guid.NewGuid().ToString("N") + ".tmp";

                var eulaText = await _backendManager.DownloadFile(
                    dto.DownLoadableURL,
                    temporaryPath,
                    ct: token,
                    silent: silent);
                token.ThrowIfCancellationRequested();

                if (!eulaText.Success)
                {
                    result.Message = "Remote EULA download failed: " + eulaText.ErrorMessage;
                    result.AllowOfflineFallback = true;
                    return result;
                }

                // The text is read from the temporary file the download wrote. The downloader's
                // result object only reports success.
                var text = await File.ReadAllTextAsync(temporaryPath, System.Text.Encoding.UTF8, token);
                // The document is parsed with the final local path, so its FilePath and FileName
                // already name the file it is about to become.
                var doc = ParseEulaText(localPath, text);

                // The version inside the text must loosely equal the server metadata. Example:
                // text "Version: 1.2" passes against server 1.2.0.
                if (doc.VersionObj == null || !VersionsEqualLoose(doc.VersionObj, dto.Version))
                    throw new InvalidDataException("The downloaded EULA version does not match the server metadata.");

                token.ThrowIfCancellationRequested();
                // A re-download of the same version overwrites the older copy under the same name.
                if (File.Exists(localPath))
                    File.Replace(temporaryPath, localPath, null);
                else
                    File.Move(temporaryPath, localPath);

                result.Success = true;
                result.Message = "Remote EULA retrieved successfully.";
                result.Document = doc;

                return result;
            }
            catch (OperationCanceledException)
            {
                // A cancellation from the caller is rethrown. Reaching the next line means only
                // the timeout fired, which is reported as an offline-capable failure.
                ct.ThrowIfCancellationRequested();
                result.Message = "Remote EULA retrieval timed out.";
                result.AllowOfflineFallback = true;
                return result;
            }
            catch (HttpRequestException ex)
            {
                result.Message = "Remote EULA server unavailable: " + ex.Message;
                result.AllowOfflineFallback = true;
                return result;
            }
            catch (Exception ex)
            {
                // All other failures, such as parse errors, a version mismatch or file errors,
                // leave AllowOfflineFallback false, so the check reports Unavailable.
                result.Message = "Remote EULA retrieval exception: " + ex.Message;
                return result;
            }
            finally
            {
                try
                {
                    if (temporaryPath != null && File.Exists(temporaryPath))
                        File.Delete(temporaryPath);
                }
                catch (Exception ex)
                {
                    _loggingManager.Warning(
                        "Could not remove temporary EULA: " + ex.Message);
                }
            }
        }

        private async Task<EulaFetchResult> GetLatestLocalEulaDocumentAsync(bool silent = false)
        {
            var docs = await DiscoverLocalEulasAsync();

            // Failed files are logged one by one unless silent. They never stop the search for a
            // usable document.
            foreach (var d in docs)
            {
                if (!d.Success && !silent)
                {
                    _loggingManager.Warning(
                        "Local EULA discovery error: " + d.Message);
                }
            }

            // Highest version first, then latest effective date. Full ties keep discovery order,
            // because OrderBy is stable.
            var latestFetch = docs
                .Where(r => r.Success && r.Document != null)
                .OrderByDescending(r => r.Document!.VersionObj ?? new Version(0, 0))
                .ThenByDescending(r => r.Document!.EffectiveDate ?? DateTime.MinValue)
                .FirstOrDefault();

            if (latestFetch != null)
                return latestFetch;

            // A failure result is returned both when the folder has no usable file and when every
            // file failed.
            return new EulaFetchResult
            {
                local = true,
                remote = false,
                Success = false,
                Message = "No local EULA found.",
                Document = null
            };
        }

        private static EulaDocument? PickLatest(
            EulaDocument? a,
            EulaDocument? b)
        {
            // When one side is null the other is returned, so the result is null only when both
            // are missing.
            if (a == null) return b;
            if (b == null) return a;

            var va = a.VersionObj ?? new Version(0, 0);
            var vb = b.VersionObj ?? new Version(0, 0);

            // Uses exact Version ordering, not the loose equality, so 1.2.0 ranks above 1.2
            // without looking at dates.
            if (va != vb) return va > vb ? a : b;

            var da = a.EffectiveDate ?? DateTime.MinValue;
            var db = b.EffectiveDate ?? DateTime.MinValue;

            if (da != db) return da > db ? a : b;

            // A full tie returns the first argument.
            return a;
        }

        private static EulaItem CreateItemFromDocument(EulaDocument d)
        {
            // FileName is derived from the path. Ledger enrichment later fills only values that
            // are still null.
            return new EulaItem
            {
                Hash = d.Hash,
                FilePath = d.FilePath,
                FileName = Path.GetFileName(d.FilePath),
                VersionString = d.VersionString,
                VersionObj = d.VersionObj,
                EffectiveDateUtc = d.EffectiveDate,
                SummaryLines = d.SummaryLines,
                FullTextLines = d.FullTextLines
            };
        }

        private async Task EnrichWithLedgerAsync(EulaItem item)
        {
            // Loads the whole ledger under the semaphore on every call. An unknown hash leaves the
            // item without acceptances, which means not yet accepted.
            var ledger = await LoadLedgerAsync();
            if (!ledger.Items.TryGetValue(item.Hash, out var entry))
                return;

            // Acceptances are appended, so enriching the same item twice would duplicate them.
            item.Acceptances.AddRange(entry.Acceptances);
            item.FileName ??= entry.FileName;
            item.VersionString ??= entry.Version;
            item.EffectiveDateUtc ??= entry.EffectiveDateUtc;

            if (item.VersionObj == null && !string.IsNullOrWhiteSpace(item.VersionString))
                item.VersionObj = TryParseVersion(item.VersionString);
        }

        private async Task EnrichWithLedgerAsync(IEnumerable<EulaItem> items)
        {
            // One ledger load for the whole batch, with the same merge rules as the single-item
            // overload.
            var ledger = await LoadLedgerAsync();

            foreach (var item in items)
            {
                if (!ledger.Items.TryGetValue(item.Hash, out var entry))
                    continue;

                item.Acceptances.AddRange(entry.Acceptances);
                item.FileName ??= entry.FileName;
                item.VersionString ??= entry.Version;
                item.EffectiveDateUtc ??= entry.EffectiveDateUtc;

                if (item.VersionObj == null && !string.IsNullOrWhiteSpace(item.VersionString))
                    item.VersionObj = TryParseVersion(item.VersionString);
            }
        }

        private sealed class EulaLedger
        {
            /// <summary>
            /// Serialized as an "items" object keyed by hash. The camel-case policy renames
            /// properties only, not dictionary keys.
            /// </summary>
            public Dictionary<string, EulaLedgerItem> Items { get; init; } =
                new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// LastSeenUtc is updated on every recorded acceptance. Version, EffectiveDateUtc and
        /// FileName are filled once and then kept.
        /// </summary>
        private sealed class EulaLedgerItem
        {
            public string Hash { get; init; } = string.Empty;
            public string? Version { get; set; }
            public DateTime? EffectiveDateUtc { get; set; }
            public string? FileName { get; set; }
            public string? LastKnownFilePath { get; set; }
            public DateTime? LastSeenUtc { get; set; }
            public List<EulaAcceptanceEntry> Acceptances { get; init; } = new();
        }

        #endregion

        #region "Data classes"

        /// <summary>
        /// NoEulaAvailable is checked first and AllowOfflineFallback only when Success is false.
        /// Document is set only together with Success.
        /// </summary>
        public sealed class EulaFetchResult
        {
            public bool local { get; set; } = false;
            public bool remote { get; set; } = false;
            public bool Success { get; set; } = false;
            public bool AllowOfflineFallback { get; set; }
            public bool NoEulaAvailable { get; set; }
            public string Message { get; set; } = string.Empty;
            public EulaDocument Document { get; set; } = null;
        }

        /// <summary>
        /// Produced only by ParseEulaText. A parsed document always has a header, a version and a
        /// hash.
        /// </summary>
        public sealed class EulaDocument
        {
            public string FilePath { get; init; } = string.Empty;
            public List<string> SummaryLines { get; init; } = new();
            public List<string> FullTextLines { get; init; } = new();
            public string? VersionString { get; init; }
            public Version? VersionObj { get; init; }
            public DateTime? EffectiveDate { get; init; }
            public string Hash { get; init; } = string.Empty;
        }

        #endregion

        #region "Fields"

        /// <summary>
        /// The three paths are fixed in the constructor from the file system manager's EULA folder.
        /// </summary>
        private string _eulaFolder;
        private string _legacyAcceptedFilePath;
        private string _ledgerJsonPath;
        /// <summary>
        /// The limit applies to the whole remote fetch, including the download. When it expires,
        /// the fetch is reported as an offline-capable failure.
        /// </summary>
        private static readonly TimeSpan RemoteCheckTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// One shared options instance, with camel-case property names and indented output, used
        /// for both ledger reads and writes.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };

        #endregion

        #region "Injected managers"

        private FileSystemManager? _fileSystemManager = null;
        private BackEndServiceManager? _backendManager = null;
        private UserManager? _userManager = null;
        private LoginManager? _loginManager = null;
        /// <summary>
        /// One slot, so one ledger operation at a time. It guards only this instance's access to
        /// the file.
        /// </summary>
        private readonly SemaphoreSlim _ledgerGate = new(1, 1);

        #endregion

        #region "Constructor / Initialization"

        /// <summary>
        /// Public constructor of LicenseManager.
        /// A LauncherEngine will create this object when the app initializes.
        /// </summary>
        /// <param name="engine">Will be passed in by the launcher engine.</param>
        public LicenseManager(LauncherEngine engine)
            : base(engine)
        {
            // The file system manager is needed at construction, because the ledger paths depend
            // on it. The other managers wait for InitializeCoreAsync.
            _fileSystemManager = this.Require<FileSystemManager>();
            _eulaFolder = _fileSystemManager.GetFolderPath("EULA");
            _legacyAcceptedFilePath = Path.Combine(_eulaFolder, "AcceptedEULAs.txt");
            _ledgerJsonPath = Path.Combine(_eulaFolder, "eula_ledger.json");
        }

        /// <summary>
        /// Wires the dependencies on the backend, user and login managers.
        /// </summary>
        protected override Task InitializeCoreAsync(CancellationToken ct)
        {
            // Until this runs, remote fetches report a missing backend, and the EULA checks cannot
            // resolve a default user.
            _backendManager = this.Require<BackEndServiceManager>();
            _userManager = this.Require<UserManager>();
            _loginManager = this.Require<LoginManager>();
            _loggingManager.Info("LicenseManager initialized.");
            return Task.CompletedTask;
        }

        #endregion

        #region "Shut Down"

        /// <summary>
        /// Shuts down the object.
        /// </summary>
        public override Task ShutdownAsync() => Task.CompletedTask;

        #endregion

        /// <summary>
        /// Produces three test items: remote document, local document, and combined latest.
        /// </summary>
        protected override async Task<List<TestItem>> ValidateCoreAsync(
            TestSpecification testSpec,
            CancellationToken ct = default)
        {
            var returnList = new List<TestItem>();

            ct.ThrowIfCancellationRequested();
            // A real fetch, so a successful run also downloads the EULA and writes it into the
            // EULA folder. The ledger is not touched.
            var remoteEULA = await TryGetLatestRemoteEulaAsync(ct);
            ct.ThrowIfCancellationRequested();
            if (remoteEULA.Success && remoteEULA.Document != null)
            {
                returnList.Add(
                    new TestItem
                    {
                        ClassName = GetType().Name,
                        ID = "RemoteDocument",
                        Description = "EULA Document",
                        Success = true,
                        Status = TestStatus.Success,
                        Message = "Remote EULA v" +
                            remoteEULA!.Document!.VersionString +
                            " found. No acceptance was recorded.",
                        Type = TestType.Application
                    });
            }
            else
            {
                returnList.Add(
                    new TestItem
                    {
                        ClassName = GetType().Name,
                        ID = "RemoteDocument",
                        Description = "EULA Document",
                        Success = false,
                        Status = remoteEULA.NoEulaAvailable
                            ? TestStatus.Skipped
                            : TestStatus.Failed,
                        Message = remoteEULA.NoEulaAvailable
                            ? "The server has no EULA document; document validation was skipped."
                            : "Remote EULA retrieval failed.",
                        Type = TestType.Application
                    });
            }

            // Runs non-silently, so each local discovery error is logged as a warning.
            var localEULA = await GetLatestLocalEulaDocumentAsync();
            if (localEULA.Success && localEULA.Document != null)
            {
                returnList.Add(
                    new TestItem
                    {
                        ClassName = GetType().Name,
                        Description = "EULA Document",
                        Success = true,
                        Status = TestStatus.Success,
                        Message =
                            $"Local EULA v{localEULA.Document.VersionString} found at {localEULA.Document.FilePath}.",
                        Type = TestType.Application
                    });
            }
            else
            {
                returnList.Add(
                    new TestItem
                    {
                        ClassName = GetType().Name,
                        Description = "EULA Document",
                        Success = false,
                        Status = TestStatus.Warning,
                        Message = "No local EULA document found...",
                        Type = TestType.Application
                    });
            }

            // Fetches from the server again, silently, and combines that result with the local
            // copy through PickLatest. The local file written by the first fetch can already be
            // the pick here.
            var eula = await GetLatestKnownEulaItemAsync(ct, silent: true);
            if (eula != null)
            {
                returnList.Add(
                    new TestItem
                    {
                        ClassName = GetType().Name,
                        Description = "EULA Document",
                        Success = true,
                        Status = TestStatus.Success,
                        Message = $"EULA v{eula.VersionString} found at {eula.FilePath}.",
                        Type = TestType.Application
                    });
            }
            else
            {
                // Only a warning, even when neither source produced a document.
                returnList.Add(
                    new TestItem
                    {
                        ClassName = GetType().Name,
                        Description = "EULA Document",
                        Success = false,
                        Status = TestStatus.Warning,
                        Message = "No EULA document found locally or remotely...",
                        Type = TestType.Application
                    });
            }

            return returnList;
        }
    }
}

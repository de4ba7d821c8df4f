/*
 * Tracks the client's bound session (token, account id, HTTP origin) together with a generation
 * counter, all under one lock, so async work started under one session can later tell whether that
 * session is still in force. Callers take a SessionGenSnapshot from Capture or a bind, do their
 * work, then gate effects through IsCurrent, ExecuteIfCurrent or TryClearIfCurrent, which compare
 * fields against the live state. Binding, rebinding and clearing bump the generation whenever
 * identity changes, so every older snapshot stops matching. An unauthorized result is accepted
 * with TryAcceptUnauthorized, which clears the session, and the
 * TryExecuteIfUnauthorizedStillActive family then confirms nothing has been bound or cleared
 * since.
 */
using System;

namespace DORSAREN.Network
{
    public sealed class ClientConnectionGenGuard
    {
        /// <summary>
        /// Single lock for every field below: each read and write of them happens while it is held,
        /// and the callbacks passed to the bind and clear methods also run under it.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Only ever incremented, on a session change, an external-generation change,
        /// AdvanceGeneration or a clear; because snapshots compare against it, each bump
        /// invalidates all earlier snapshots.
        /// </summary>
        private long _generation;
        /// <summary>
        /// Last external connection generation passed to a bind; null until one arrives, and
        /// reported as 0 in snapshots.
        /// </summary>
        private long? _lastExternalGen;
        /// <summary>
        /// 0 means no known account.
        /// </summary>
        private long _accountId;
        private string _sessionToken;
        /// <summary>
        /// Normalized origin; null when unknown or when no token is bound.
        /// </summary>
        private string _httpBaseUrl;

        public long CurrentGeneration
        {
            get
            {
                lock (_gate)
                    return _generation;
            }
        }

        /// <summary>
        /// Each origin parameter in this class passes through here before being stored or compared,
        /// and the stored values are compared ordinally.
        /// </summary>
        public static string NormalizeHttpBaseUrl(string raw)
        {
            return ServerOriginNormalizer.FromHttpUrl(raw);
        }

        /// <summary>
        /// Copies all fields under the lock so the snapshot is internally consistent; a missing
        /// external generation becomes 0.
        /// </summary>
        public SessionGenSnapshot Capture()
        {
            lock (_gate)
            {
                return new SessionGenSnapshot(
                    _generation,
                    _accountId,
                    _sessionToken,
                    _lastExternalGen ?? 0,
                    _httpBaseUrl);
            }
        }

        /// <summary>
        /// Invalidates every outstanding snapshot without changing the bound identity, and returns
        /// the new value.
        /// </summary>
        public long AdvanceGeneration()
        {
            lock (_gate)
            {
                _generation++;
                return _generation;
            }
        }

        public SessionGenSnapshot BindSession(
            string token,
            long accountId,
            long? externalConnectionGen,
            out bool sessionChanged,
            out long previousAccountId)
        {
            // With a null origin the core keeps the previous origin if the token is unchanged,
            // otherwise clears it.
            return BindSession(token, accountId, externalConnectionGen, null, out sessionChanged, out previousAccountId);
        }

        public SessionGenSnapshot BindSession(
            string token,
            long accountId,
            long? externalConnectionGen,
            string httpBaseUrl,
            out bool sessionChanged,
            out long previousAccountId,
            Action onSessionChangedInsideLock = null,
            Action<SessionGenSnapshot> onSameSessionGenAdvancedInsideLock = null)
        {
            // Blank or whitespace tokens become null, meaning unbound; others are trimmed, so "
            // abc " and "abc" bind as the same session.
            var normalizedToken = string.IsNullOrWhiteSpace(token) ? null : token.Trim();
            // Normalized before the lock is taken, keeping that work out of the critical section.
            var normalizedOrigin = NormalizeHttpBaseUrl(httpBaseUrl);

            lock (_gate)
            {
                return BindSessionCoreLocked(
                    normalizedToken,
                    accountId,
                    externalConnectionGen,
                    normalizedOrigin,
                    out sessionChanged,
                    out previousAccountId,
                    onSessionChangedInsideLock,
                    onSameSessionGenAdvancedInsideLock);
            }
        }

        public bool TryRebindSessionIfCurrent(
            SessionGenSnapshot expectedCurrentSnapshot,
            string token,
            long accountId,
            long? externalConnectionGen,
            string httpBaseUrl,
            out SessionGenSnapshot reboundSnapshot,
            out bool sessionChanged,
            out long previousAccountId,
            Action onSessionChangedInsideLock = null,
            Action<SessionGenSnapshot> onSameSessionGenAdvancedInsideLock = null)
        {
            // Same as the full overload, discarding the failure reason.
            return TryRebindSessionIfCurrent(
                expectedCurrentSnapshot,
                token,
                accountId,
                externalConnectionGen,
                httpBaseUrl,
                out reboundSnapshot,
                out sessionChanged,
                out previousAccountId,
                out _,
                onSessionChangedInsideLock,
                onSameSessionGenAdvancedInsideLock);
        }

        public bool TryRebindSessionIfCurrent(
            SessionGenSnapshot expectedCurrentSnapshot,
            string token,
            long accountId,
            long? externalConnectionGen,
            string httpBaseUrl,
            out SessionGenSnapshot reboundSnapshot,
            out bool sessionChanged,
            out long previousAccountId,
            out SessionRebindFailureReason failureReason,
            Action onSessionChangedInsideLock = null,
            Action<SessionGenSnapshot> onSameSessionGenAdvancedInsideLock = null)
        {
            var normalizedToken = string.IsNullOrWhiteSpace(token) ? null : token.Trim();
            var normalizedOrigin = NormalizeHttpBaseUrl(httpBaseUrl);

            lock (_gate)
            {
                // Set before any early return so the out value is defined on failure; on success
                // the core rewrites it with the same value.
                previousAccountId = _accountId;
                // Fails when the snapshot's HasToken is false or any field differs from the live
                // state, because another bind or clear has already moved on.
                if (!expectedCurrentSnapshot.HasToken || !IsCurrentLocked(expectedCurrentSnapshot))
                {
                    reboundSnapshot = default;
                    sessionChanged = false;
                    failureReason = SessionRebindFailureReason.SessionRevokedOrReplaced;
                    return false;
                }

                // A rebind may not switch identity: the token must be non-empty and identical,
                // while account and origin only need to agree when both sides know them. Example:
                // snapshot account 42, request 0 matches; request 43 gives
                // IdentityOrOriginMismatch.
                var identityMatches =
                    !string.IsNullOrEmpty(normalizedToken) &&
                    string.Equals(expectedCurrentSnapshot.SessionToken, normalizedToken, StringComparison.Ordinal) &&
                    (accountId <= 0 ||
                     expectedCurrentSnapshot.AccountId <= 0 ||
                     accountId == expectedCurrentSnapshot.AccountId) &&
                    (normalizedOrigin == null ||
                     string.IsNullOrEmpty(expectedCurrentSnapshot.HttpBaseUrl) ||
                     string.Equals(expectedCurrentSnapshot.HttpBaseUrl, normalizedOrigin, StringComparison.Ordinal));
                if (!identityMatches)
                {
                    reboundSnapshot = default;
                    sessionChanged = false;
                    failureReason = SessionRebindFailureReason.IdentityOrOriginMismatch;
                    return false;
                }

                // The token is unchanged here, so the generation moves only if the account or
                // origin gets filled in or the external generation moved.
                reboundSnapshot = BindSessionCoreLocked(
                    normalizedToken,
                    accountId,
                    externalConnectionGen,
                    normalizedOrigin,
                    out sessionChanged,
                    out previousAccountId,
                    onSessionChangedInsideLock,
                    onSameSessionGenAdvancedInsideLock);
                failureReason = SessionRebindFailureReason.None;
                return true;
            }
        }

        private SessionGenSnapshot BindSessionCoreLocked(
            string normalizedToken,
            long accountId,
            long? externalConnectionGen,
            string normalizedOrigin,
            out bool sessionChanged,
            out long previousAccountId,
            Action onSessionChangedInsideLock,
            Action<SessionGenSnapshot> onSameSessionGenAdvancedInsideLock)
        {
            previousAccountId = _accountId;
            var previousToken = _sessionToken;
            var previousOrigin = _httpBaseUrl;
            long nextAccountId;
            // Account resolution: no token clears it, a positive id wins, otherwise the same token
            // keeps its previous id, and anything else resets to 0. Example: bound "abc"/42,
            // rebind "abc" with 0 stays 42; rebind "xyz" with 0 gives 0.
            if (string.IsNullOrEmpty(normalizedToken))
            {
                nextAccountId = 0;
            }
            else if (accountId > 0)
            {
                nextAccountId = accountId;
            }
            else if (string.Equals(previousToken, normalizedToken, StringComparison.Ordinal) && previousAccountId > 0)
            {
                nextAccountId = previousAccountId;
            }
            else
            {
                nextAccountId = 0;
            }

            // Origin follows the same rules as the account, with null meaning unknown.
            string nextOrigin;
            if (string.IsNullOrEmpty(normalizedToken))
                nextOrigin = null;
            else if (normalizedOrigin != null)
                nextOrigin = normalizedOrigin;
            else if (string.Equals(previousToken, normalizedToken, StringComparison.Ordinal) && previousOrigin != null)
                nextOrigin = previousOrigin;
            else
                nextOrigin = null;

            var tokenChanged = !string.Equals(previousToken, normalizedToken, StringComparison.Ordinal);
            var accountChanged = previousAccountId != nextAccountId;
            var originChanged = !string.Equals(previousOrigin, nextOrigin, StringComparison.Ordinal);
            // Counts as advanced whenever a value is given and differs from the last one seen,
            // including the first ever and any lower value.
            var externalAdvanced = externalConnectionGen.HasValue && (!_lastExternalGen.HasValue || externalConnectionGen.Value != _lastExternalGen.Value);
            sessionChanged = tokenChanged || accountChanged || originChanged;
            // One bump covers both causes, so a bind that changes identity and external generation
            // together moves the generation by exactly 1, e.g. 5 to 6.
            if (sessionChanged || externalAdvanced)
            {
                _generation++;
            }

            // A null argument leaves the last seen value untouched.
            if (externalConnectionGen.HasValue)
                _lastExternalGen = externalConnectionGen.Value;

            _accountId = nextAccountId;
            _sessionToken = normalizedToken;
            _httpBaseUrl = nextOrigin;
            // Built after every field is updated, so the callbacks and the caller see the new
            // state.
            var snap = new SessionGenSnapshot(
                _generation,
                _accountId,
                _sessionToken,
                _lastExternalGen.GetValueOrDefault(),
                _httpBaseUrl);
            // Callbacks run while the lock is held, so other threads' guard calls wait for them;
            // the same-session callback fires only when identity stayed the same but the
            // generation moved.
            if (sessionChanged)
            {
                onSessionChangedInsideLock?.Invoke();
            }
            else if (externalAdvanced)
            {
                onSameSessionGenAdvancedInsideLock?.Invoke(snap);
            }

            return snap;
        }

        public bool TryAcceptUnauthorized(long requestGen, string requestToken, out SessionGenSnapshot clearedSnapshot)
        {
            // Without an origin, only generation and token are checked.
            return TryAcceptUnauthorized(requestGen, requestToken, null, out clearedSnapshot);
        }

        public bool TryAcceptUnauthorized(
            long requestGen,
            string requestToken,
            string requestHttpBaseUrl,
            out SessionGenSnapshot clearedSnapshot,
            Action onClearedInsideLock = null,
            Action<SessionGenSnapshot> onClearedSnapshotInsideLock = null)
        {
            var normalizedOrigin = NormalizeHttpBaseUrl(requestHttpBaseUrl);
            lock (_gate)
            {
                // Only a request made under the exact live generation and token may clear the
                // session; an unauthorized answer to an older request is ignored.
                if (requestGen != _generation || string.IsNullOrEmpty(_sessionToken) ||
                    !string.Equals(_sessionToken, requestToken, StringComparison.Ordinal))
                {
                    clearedSnapshot = default;
                    return false;
                }

                // Origin is checked only when the request supplies one; a null live origin
                // compares as empty and so never matches a non-null request origin.
                if (normalizedOrigin != null &&
                    !string.Equals(_httpBaseUrl ?? string.Empty, normalizedOrigin, StringComparison.Ordinal))
                {
                    clearedSnapshot = default;
                    return false;
                }

                // Taken before clearing, so it holds the generation the rejected request used; the
                // cleared state then sits at that generation plus 1, which
                // TryExecuteIfUnauthorizedStillActive relies on.
                clearedSnapshot = new SessionGenSnapshot(
                    _generation,
                    _accountId,
                    _sessionToken,
                    _lastExternalGen ?? 0,
                    _httpBaseUrl);
                _generation++;
                _accountId = 0;
                _sessionToken = null;
                _httpBaseUrl = null;
                onClearedInsideLock?.Invoke();
                onClearedSnapshotInsideLock?.Invoke(clearedSnapshot);
                return true;
            }
        }

        public bool TryExecuteIfUnauthorizedStillActive(
            SessionGenSnapshot clearedSnapshot,
            Func<bool> tryAcceptLocked,
            bool consume = true)
        {
            lock (_gate)
            {
                // Still active means nothing changed since the clear: generation exactly one past
                // the snapshot and no token or account. Example: cleared at 7 leaves 8; a
                // consuming call succeeds and moves to 9, so a repeat returns false.
                if (_generation != clearedSnapshot.Generation + 1 ||
                    !string.IsNullOrEmpty(_sessionToken) || _accountId != 0)
                {
                    return false;
                }

                // Runs under the lock; returning false leaves the generation unchanged.
                if (!tryAcceptLocked())
                    return false;

                if (consume)
                    _generation++;

                return true;
            }
        }

        /// <summary>
        /// Does not consume, so later checks against the same snapshot can still succeed.
        /// </summary>
        public bool PeekAndExecuteIfUnauthorizedStillActive(
            SessionGenSnapshot clearedSnapshot,
            Action onStillActiveLocked)
        {
            return TryExecuteIfUnauthorizedStillActive(
                clearedSnapshot,
                () =>
                {
                    onStillActiveLocked();
                    return true;
                },
                consume: false);
        }

        /// <summary>
        /// Consumes, so among calls with the same snapshot only the first succeeds.
        /// </summary>
        public bool ExecuteIfUnauthorizedStillActive(
            SessionGenSnapshot clearedSnapshot,
            Action onStillRevoked)
        {
            return TryExecuteIfUnauthorizedStillActive(
                clearedSnapshot,
                () =>
                {
                    onStillRevoked();
                    return true;
                },
                consume: true);
        }

        /// <summary>
        /// Clears only on an exact match and bumps the generation, so the snapshot is stale
        /// afterwards and a second call returns false.
        /// </summary>
        public bool TryClearIfCurrent(SessionGenSnapshot expected, Action onClearedInsideLock = null)
        {
            lock (_gate)
            {
                if (!IsCurrentLocked(expected))
                    return false;
                _generation++;
                _accountId = 0;
                _sessionToken = null;
                _httpBaseUrl = null;
                onClearedInsideLock?.Invoke();
                return true;
            }
        }

        /// <summary>
        /// The action runs under the lock, so the state cannot change between the check and the
        /// action.
        /// </summary>
        public bool ExecuteIfCurrent(SessionGenSnapshot expected, Action action)
        {
            lock (_gate)
            {
                if (!IsCurrentLocked(expected))
                    return false;
                action();
                return true;
            }
        }

        public bool IsCurrent(SessionGenSnapshot expected)
        {
            lock (_gate)
                return IsCurrentLocked(expected);
        }

        /// <summary>
        /// Unlike the snapshot overload, does not compare the origin; null and empty tokens count
        /// as equal.
        /// </summary>
        public bool IsCurrent(long expectedGen, long expectedAccountId, string expectedToken)
        {
            lock (_gate)
            {
                return _generation == expectedGen &&
                       _accountId == expectedAccountId &&
                       string.Equals(_sessionToken ?? string.Empty, expectedToken ?? string.Empty, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Ignores token and origin.
        /// </summary>
        public bool IsCurrentGenerationAndAccount(long expectedGen, long expectedAccountId)
        {
            lock (_gate)
                return _generation == expectedGen && _accountId == expectedAccountId;
        }

        /// <summary>
        /// Caller must hold _gate. Null and empty strings compare equal for both token and origin.
        /// </summary>
        private bool IsCurrentLocked(SessionGenSnapshot expected)
        {
            return _generation == expected.Generation &&
                   _accountId == expected.AccountId &&
                   string.Equals(_sessionToken ?? string.Empty, expected.SessionToken ?? string.Empty, StringComparison.Ordinal) &&
                   string.Equals(_httpBaseUrl ?? string.Empty, expected.HttpBaseUrl ?? string.Empty, StringComparison.Ordinal);
        }
    }
}

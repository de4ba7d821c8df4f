/*
 * Declares the private data shapes the store passes around: file stamps with a SHA-256 hash,
 * batches of pending index upserts and removals, in-memory cache entries with an expiry in UTC
 * ticks, and two exception types for keystore failures.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using DORSAREN.Network;
using DeviceId;
using Godot;
using Lordemex.Contracts;

namespace DORSAREN.Net {
    public static partial class RuntimeDataStore {
        /// <summary>
        /// Immutable value for one cleanup attempt; ObservedVersion and ObservedEntry hold the
        /// version and entry the item was built from, and RetryAttempt counts retries.
        /// </summary>
        private readonly record struct DeferredStaleIndexCleanupItem(
            SessionGenSnapshot Snap,
            string AcctDir,
            string CleanRel,
            long ObservedVersion,
            VerifiedEntry ObservedEntry,
            int RetryAttempt);

        private sealed record CapturedUnflushedIndexDeltas(
            SessionGenSnapshot OwnerSnap,
            Dictionary<string, VerifiedEntry> Upserts,
            HashSet<string> Removals,
            Dictionary<string, (long Size, long Ticks)> RemovalStamps,
            Dictionary<string, long> RemovalVersions);

        /// <summary>
        /// Mutable counterpart of CapturedUnflushedIndexDeltas, with the account directory and a
        /// retry counter added; every collection compares keys ordinally, so paths differing only
        /// in case stay distinct keys.
        /// </summary>
        private sealed class DetachedPendingIndexDelta {
            public SessionGenSnapshot Snap;
            public string AcctDir = string.Empty;
            public Dictionary<string, VerifiedEntry> Upserts = new(StringComparer.Ordinal);
            public HashSet<string> Removals = new(StringComparer.Ordinal);
            public Dictionary<string, (long Size, long Ticks)> RemovalStamps = new(StringComparer.Ordinal);
            public Dictionary<string, long> RemovalVersions = new(StringComparer.Ordinal);
            public int RetryCount;
        }

        /// <summary>
        /// Stamp of one file: its hash text, byte length and last write time in UTC ticks.
        /// </summary>
        private sealed class VerifiedEntry {
            public string Sha256 { get; set; } = "";
            public long Size { get; set; }
            public long LastWriteUtcTicks { get; set; }
        }

        private sealed record MemoryCacheEntry(
            byte[] Bytes,
            string VerifiedSha,
            long ExpiresAtUtcTicks,
            long CacheSeq);

        private sealed class KeystoreUnavailableException : Exception {
            public KeystoreUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
        }

        private sealed class KeystoreVanishedDuringUpgradeException : Exception {
            public KeystoreVanishedDuringUpgradeException(string message) : base(message) { }
        }
    }
}

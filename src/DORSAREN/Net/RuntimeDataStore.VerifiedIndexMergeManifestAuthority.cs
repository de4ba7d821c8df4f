using System.Collections.Generic;
using DORSAREN.Network;

namespace DORSAREN.Net
{
    public static partial class RuntimeDataStore
    {
        /// <summary>
        /// The disk _manifest.json as read once per verified-index merge, so every candidate entry
        /// in the merge shares one decrypt + SHA-256 pass.
        /// </summary>
        private struct VerifiedIndexMergeManifestAuthority
        {
            public SessionGenSnapshot? OwnerSnap { get; set; }
            public string AccountDirectory { get; set; }
            public bool Resolved { get; set; }
            public Dictionary<string, string>? DiskManifest { get; set; }
            public DiskManifestReadStatus DiskManifestStatus { get; set; }
        }
    }
}

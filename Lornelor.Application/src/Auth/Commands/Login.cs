using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Behaviors;
using System.Collections.Concurrent;

namespace Lornelor.Application.Features.Auth.Commands
{
    // ──────────────────────────────────────────────────────────────────────────────
    // Wrong fingerprint sign-in tries, counted per account and device.
    //
    // Five wrong tries within the window stop fingerprint sign-in on that one device until the
    // window has passed. The counts are kept in memory.
    // ──────────────────────────────────────────────────────────────────────────────
    public static class KnownDeviceTries
    {
        /// <summary>How long a run of wrong tries is counted from its first one.</summary>
        public static readonly TimeSpan Window = TimeSpan.FromMinutes(15);
        /// <summary>
        /// With tries at 10:00 through 10:04, the fifth makes Allows false until 10:15. The window
        /// counts from the first try, not the last.
        /// </summary>
        public const int Limit = 5;
        /// <summary>
        /// Keyed by account and device, so a lock on one device leaves the account's other devices
        /// free. The dictionary is static and per process, so a restart clears every count.
        /// </summary>
        private static readonly ConcurrentDictionary<(Guid, string), (int Count, DateTime FirstUtc)> Tries = new();

        /// <summary>Whether this device may still try: it's under the limit, or its window has passed.</summary>
        public static bool Allows(Guid userId, string deviceId, DateTime utcNow)
            => !Tries.TryGetValue((userId, deviceId), out var t) || utcNow - t.FirstUtc >= Window || t.Count < Limit;

        /// <summary>A wrong try on this device — one too many and it's locked.</summary>
        public static void Failed(Guid userId, string deviceId, DateTime utcNow)
        {
            // Once the list has grown large, entries whose window has passed are dropped.
            if (Tries.Count > PruneAbove)
                foreach (var stale in Tries.Where(t => utcNow - t.Value.FirstUtc >= Window).Select(t => t.Key).ToList())
                    Tries.TryRemove(stale, out _);

            // A wrong try after the window has passed starts a new run at 1 instead of adding to
            // the old count.
            Tries.AddOrUpdate((userId, deviceId), _ => (1, utcNow),
                (_, t) => utcNow - t.FirstUtc >= Window ? (1, utcNow) : (t.Count + 1, t.FirstUtc));
        }

        /// <summary>Opens a locked device again: the right password said so.</summary>
        public static void Succeeded(Guid userId, string deviceId) => Tries.TryRemove((userId, deviceId), out _);

        /// <summary>The most entries held before expired ones are pruned.</summary>
        private const int PruneAbove = 10000;
    }

    public record LoginCommand(string Username, string Password, string? FingerprintKeyId = null, string? FingerprintProof = null, string? ShopCode = null, string? FingerprintChallenge = null, string? SignInCode = null, Guid? BusinessId = null) : IRequest<Result<LoginResult>>, IRunsOutsideSaveGate
    {
        /// <summary>
        /// Both the key id and the proof must be non-blank. One without the other doesn't count as
        /// a fingerprint sign-in.
        /// </summary>
        public bool IsFingerprint => !string.IsNullOrWhiteSpace(FingerprintKeyId) && !string.IsNullOrWhiteSpace(FingerprintProof);
    }
}

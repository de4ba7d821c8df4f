/*
 * Outcomes of a configuration reload attempt: success, deferral or abort, and retryable partial
 * failure.
 */
namespace Lordemex.SharedLogic.Network;

public enum ConfigReloadAttemptOutcome
{
    Succeeded,
    DeferredOrAborted,
    RetryablePartialFailure,
}

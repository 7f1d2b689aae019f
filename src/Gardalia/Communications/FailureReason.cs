namespace Gardalia.Communications
{
    /// <summary>
    /// Why a conversation ended without its reply.
    /// </summary>
    public enum FailureReason
    {
        Unknown,
        CommsError,
        ConnectionTerminated,
        LoginFail,
        MaximumStepsReached,
        MaximumResendReached
    }
}

namespace GarbeRa
{
    /// <summary>Typed error code of the backend's error envelope (see BackendApiClient.MapCode).</summary>
    public enum BackendErrorCode
    {
        Unauthenticated,
        EmailNotVerified,
        AccountDisabled,
        Forbidden,
        PlanLimit,
        QuotaExceeded,
        VersionConflict,
        NotFound,
        AlreadyExists,
        InvalidArgument,
        IdempotencyConflict,
        IdempotencyInProgress,
        PayloadTooLarge,
        ConfigError,
        Unavailable,
        Internal
    }
}

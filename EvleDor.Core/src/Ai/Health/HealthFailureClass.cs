namespace EvleDor.Core.Ai.Health
{
    /// <summary>
    /// The class of a failed health probe. Findings are ordered by this value, so the order here is
    /// the order of the card stack.
    /// </summary>
    public enum HealthFailureClass
    {
        Ok,
        DevMode,
        NotConfigured,
        Quota,
        Network,
        MissingGroupMembership,
        ConditionalAccess,
        DeploymentMissing,
        SubscriptionSuspended
    }
}

namespace melrilor20xx.Violations.Model
{
    /// <summary>
    /// Handling state of a violation; the server's "resolve_state" values ("new", "not_resolved",
    /// "resolved_ppe") with the underscores removed.
    /// </summary>
    public enum ViolationResolveState
    {
        New,
        NotResolved,
        ResolvedPpe
    }

    /// <summary>
    /// Outcome of handling in the exam site; the server's "resolution" values with the underscores
    /// removed.
    /// </summary>
    public enum ViolationResolution
    {
        NotConfirmed,
        MemberWarned,
        MemberRemoved,
        Resolved
    }
}

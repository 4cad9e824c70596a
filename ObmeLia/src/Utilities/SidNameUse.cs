namespace ObmeLia.Utilities
{
    /// <summary>
    /// SID_NAME_USE (winnt.h): the type of account a SID names, as LookupAccountName reports it.
    /// </summary>
    public enum SidNameUse
    {
        User = 1,
        Group,
        Domain,
        Alias,
        WellKnownGroup,
        DeletedAccount,
        Invalid,
        Unknown,
        Computer,
        Label,
        LogonSession
    }
}

namespace HarePoint.MFA.Licensing
{
    /// <summary>
    /// The type of the licence keys entered: named after the key resources (a number is a People licence).
    /// </summary>
    public enum LicenseType
    {
        None,
        Trial,
        Limited,
        People,
        Server,
        Multiple
    }
}

namespace LorvoDor
{
    /// <summary>
    /// What the localization editor is doing: nothing, a new override from a default set, or a change of an existing one.
    /// </summary>
    public enum ModificationType
    {
        None,
        New,
        Change
    }

    /// <summary>
    /// Where a localization override applies: the farm, one site collection or one web (the radio button's index).
    /// </summary>
    public enum DeployType
    {
        Global = 0,
        Site = 1,
        Web = 2
    }
}

namespace HarePoint.Licensing
{
    /// <summary>
    /// State of the product's licence.
    /// </summary>
    public enum State
    {
        Trial,
        Expired,
        Licensed
    }
}

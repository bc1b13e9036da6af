using HarePoint.Diagnostics;

namespace HarePoint.UserCatalog
{
    /// <summary>What the product's feature receiver shares: its event log source.</summary>
    public static class Globals
    {
        public static readonly LogOS EventLog = new LogOS("HarePoint User Catalog");
    }
}

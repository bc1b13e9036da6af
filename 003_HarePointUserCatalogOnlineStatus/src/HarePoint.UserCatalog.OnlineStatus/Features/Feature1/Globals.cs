namespace HarePoint.UserCatalog.OnlineStatus
{
    public class Globals
    {
        public const string FeatureId =  "b2b309a3-294f-476c-b666-181a7b6df632";
    }
}

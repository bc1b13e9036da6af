/*
 * Serializable record of one content type field: display name, Guid and internal name.
 */
using System;
namespace HarePoint.CustomAlerts.Lib
{
    [Serializable]
    public class ContentTypeField
    {
        public string DispalyName { get; set; }
        public Guid Guid { get; set; }
        public string Name { get; set; }
    }
}

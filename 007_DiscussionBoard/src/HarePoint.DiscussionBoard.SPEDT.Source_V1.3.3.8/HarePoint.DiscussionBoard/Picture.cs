/*
 * A data contract carrying a single picture URL, serialized under the name "url".
 */
using System.Runtime.Serialization;

namespace HarePoint.DiscussionBoard
{
    [DataContract]
    public class Picture
    {
        [DataMember(Name = "url")]
        public string Url { get; set; }

    }
}

using System.Diagnostics;

namespace HarePoint.WorkflowManagement
{
    [DebuggerDisplay("Id = {Id}")]
    public class SharePointItemBasic
    {
        public SharePointItemBasic(int id)
        {
            Id = id;
        }

        public int Id { get; set; }
    }
}

/*
 * Declares an internal class with no fields, whose only constructor does nothing.
 */
namespace HarePoint.WorkflowManagement.Base
{
    internal class WebPartManager
    {
        public WebPartManager()
        {
        }
    }
}

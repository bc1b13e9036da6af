using HarePoint.WorkflowManagement.Lists;
namespace HarePoint.WorkflowManagement.Lists
{
}

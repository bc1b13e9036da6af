namespace HarePoint.WorkflowManagement.Lists
{
}

<%@ WebService Language="C#" Class="HarePoint.WorkflowMonitor.CascadingDropDownService, HarePoint.WorkflowMonitor" %>

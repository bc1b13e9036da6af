<%@ Assembly Name="HarePoint.UserCatalog" %>
<%@ WebHandler Language="C#" Class="HarePoint.UserCatalog.Layouts.GetImage" %>

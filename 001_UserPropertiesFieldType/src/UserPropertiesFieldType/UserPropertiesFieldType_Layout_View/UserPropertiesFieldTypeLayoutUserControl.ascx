<%@ Control Language="C#" Inherits="Harepoint.UserCatalog.Fields.UserPropertiesFieldType.UserPropertiesLayoutEditor, Harepoint.UserCatalog.Fields" %>
<%-- The settings control of the User Properties Layout field type (its FieldEditorUserControl): no settings. --%>

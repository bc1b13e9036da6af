<%@ Control Language="C#" Inherits="Harepoint.UserCatalog.UserPropertiesFieldType.UserPropertiesEditor, Harepoint.UserCatalog.Fields" %>
<%-- The settings control of the User Property field type (its FieldEditorUserControl): no settings beyond the choice field's own. --%>

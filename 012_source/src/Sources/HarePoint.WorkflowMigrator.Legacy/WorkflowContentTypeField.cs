/*
 * Captures the properties of a SharePoint client Field as plain values that can be serialized, so
 * the columns of a workflow content type can be stored and moved without a client context. The
 * constructor copies every property once, and the private setters keep the copy fixed after that.
 */
using Microsoft.SharePoint.Client;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using System.Xml.XPath;
using System;

namespace HarePoint.WorkflowManagement.Legacy
{
    /// <summary>
    /// Marked serializable so the runtime formatters can write this copy; all of its state is held
    /// in the auto-properties.
    /// </summary>
    [Serializable]
    public class WorkflowContentTypeField
    {
        public string Title { get; private set; }
        public string StaticName { get; private set; }
        public Guid Id { get; private set; }
        public string Description { get; private set; }
        public int FieldTypeKind { get; private set; }
        public string DefaultValue { get; private set; }
        public string InternalName { get; private set; }
        public bool Hidden { get; private set; }
        public bool ReadOnlyField { get; private set; }
        public bool Sortable { get; private set; }
        public bool Filterable { get; private set; }
        public string Scope { get; private set; }
        public string ValidationFormula { get; private set; }
        public string ValidationMessage { get; private set; }
        public bool EnforceUniqueValues { get; private set; }
        public string SchemaXml { get; private set; }

        /// <summary>
        /// Reads every property directly from the field, so the caller must load those properties
        /// first; otherwise the client library throws when they are accessed.
        /// </summary>
        public WorkflowContentTypeField(Field field)
        {
            Title = field.Title;
            StaticName = field.StaticName;
            Id = field.Id;
            Description = field.Description;
            // Kept as the integer value of the FieldType enum, so the serialized copy holds a
            // plain number instead of the enum type.
            FieldTypeKind = (int)field.FieldTypeKind;
            DefaultValue = field.DefaultValue;
            InternalName = field.InternalName;
            Hidden = field.Hidden;
            ReadOnlyField = field.ReadOnlyField;
            Sortable = field.Sortable;
            Filterable = field.Filterable;
            ValidationFormula = field.ValidationFormula;
            ValidationMessage = field.ValidationMessage;
            EnforceUniqueValues = field.EnforceUniqueValues;
            Scope = field.Scope;
            SchemaXml = field.SchemaXml;
        }
    }
}

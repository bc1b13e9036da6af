/*
 * Holds a hyperlink field's URL and description for serialization, and hands itself to the
 * target-site adapter, which rebuilds a FieldUrlValue from them.
 */
using System.Runtime.Serialization;
using Microsoft.SharePoint.Client;
using ListFieldValues = HarePoint.WorkflowManagement.ListFieldValues;

namespace HarePoint.WorkflowManagement.ListFieldValues
{
  [DataContract(Namespace = "")]
  public class UrlValue : FieldValue
  {
    private UrlValue()
    {
    }

    public UrlValue(FieldUrlValue url)
    {
      // A null source leaves both properties null instead of throwing.
      if (url == null)
      {
        return;
      }

      this.Url = url.Url;
      this.Description = url.Description;
    }

    [DataMember]
    public string Url { get; set; }

    [DataMember]
    public string Description { get; set; }

    public override string ToString()
    {
      return this.Url;
    }

    internal override object ToTargetListValue(ListFieldValues.TargetSiteValueAdapter adapter, string fieldName)
    {
      return adapter.ToTargetListValue(this, fieldName);
    }
  }
}

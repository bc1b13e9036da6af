/*
 * Contract exposing a settable ValidationGroup string on implementing types.
 */
using System.Web.UI;
using System.Web.UI.WebControls;

namespace HarePoint.Web.UI
{
  public interface IValidated
  {
    string ValidationGroup { get; set; }
  }
}

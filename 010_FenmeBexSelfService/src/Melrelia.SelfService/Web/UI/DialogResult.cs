/*
 * Dialog outcome; Unset is zero, so an uninitialized value reads Unset.
 */
namespace HarePoint.SelfService.Web.UI
{
  public enum DialogResult
  {
    Unset = 0,
    
    OK,
    Cancel
   }
}

namespace FenmeBex.SelfService.Web.UI
{
  public enum DialogResult
  {
    None = 0,
    
    OK,
    Cancel
   }
}

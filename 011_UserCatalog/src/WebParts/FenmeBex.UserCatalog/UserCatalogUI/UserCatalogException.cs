using System;

namespace FenmeBex.UserCatalog
{
  public class UserCatalogException : ApplicationException
  {
     public UserCatalogException(string message)
      :base(message)
    {

    }
  }
}

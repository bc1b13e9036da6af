using System;

namespace HarePoint.UserCatalog
{
  public class UserCatalogException : ApplicationException
  {
     public UserCatalogException(string message)
      :base(message)
    {

    }
  }
}

namespace HarePoint.UserCatalog
{
  public class UserData
  {
    public string Filter { get; set; }

    public string Data { get; set; }

    public UserData(string Filter, string Data)
    {
      this.Filter = Filter;
      this.Data = Data;
    }

    public UserData()
    {
    }
  }
}

namespace FenmeBex.SelfService.PropertyTypes
{
  interface IResizable
  {
    int NumberOfRows { get; set; }
  }
}

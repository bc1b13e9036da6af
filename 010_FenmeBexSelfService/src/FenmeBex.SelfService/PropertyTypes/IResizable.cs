/*
 * Internal contract exposing one settable integer row count, NumberOfRows.
 */
namespace HarePoint.SelfService.PropertyTypes
{
  interface IResizable
  {
    int NumberOfRows { get; set; }
  }
}

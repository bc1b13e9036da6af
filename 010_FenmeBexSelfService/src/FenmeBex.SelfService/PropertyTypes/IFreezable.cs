/*
 * Contract pairing a Freeze method with an IsFrozen flag reporting state.
 */
namespace HarePoint.Immutable
{
  interface IFreezable
  {
    bool IsFrozen { get; }

    void Freeze();
  }
}

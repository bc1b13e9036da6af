namespace FenmeBex.Immutable
{
  interface IFreezable
  {
    bool IsFrozen { get; }

    void Freeze();
  }
}

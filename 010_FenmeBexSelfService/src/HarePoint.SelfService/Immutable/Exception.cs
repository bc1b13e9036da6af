/*
 * Declares two InvalidOperationException subclasses for the freeze model of configurable objects.
 * Neither adds state: each constructor only forwards to the base. Each also has the protected
 * (SerializationInfo, StreamingContext) constructor, which together with [Serializable] lets the
 * runtime rebuild the exception when it is deserialized.
 */
using System;
using System.Runtime.Serialization;

#pragma warning disable 1591 // Missing XML comment for publicly visible type or member
namespace HarePoint.Immutable
{
  /// <summary>
  /// Exception thrown when change attempt is made on frozen configured object.
  /// </summary>
  [Serializable]
  public class FreezeNotConfiguredObjectException : InvalidOperationException
  {
    public FreezeNotConfiguredObjectException()
    { }

    public FreezeNotConfiguredObjectException(string message)
      : base(message)
    { }

    public FreezeNotConfiguredObjectException(string message, Exception inner)
      : base(message, inner)
    { }

    protected FreezeNotConfiguredObjectException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    { }
  }

  /// <summary>
  /// Thrown when a write is attempted on an object that has already been frozen.
  /// </summary>
  [Serializable]
  public class ChangeFrozenObjectException : InvalidOperationException
  {
    public ChangeFrozenObjectException()
    { }

    public ChangeFrozenObjectException(string message)
      : base(message)
    { }
    public ChangeFrozenObjectException(string message, Exception inner)
      : base(message, inner)
    { }

    protected ChangeFrozenObjectException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    { }
  }
}

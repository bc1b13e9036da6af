/*
 * Declares delegates in the System namespace: Action types with zero, two, three or four arguments
 * are internal, while Func types with zero to four arguments are public.
 */
namespace System
{
  internal delegate void Action();

  internal delegate void Action<T1, T2>(T1 arg1, T2 arg2);

  internal delegate void Action<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3);

  internal delegate void Action<T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4);

  public delegate TResult Func<TResult>();

  /// <summary>
  /// Its single parameter is named a, while the other delegates use arg1 to arg4.
  /// </summary>
  public delegate TResult Func<T, TResult>(T a);

  public delegate TResult Func<T1, T2, TResult>(T1 arg1, T2 arg2);

  public delegate TResult Func<T1, T2, T3, TResult>(T1 arg1, T2 arg2, T3 arg3);

  public delegate TResult Func<T1, T2, T3, T4, TResult>(T1 arg1, T2 arg2, T3 arg3, T4 arg4);
}

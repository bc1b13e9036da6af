namespace HarePoint.Monad
{
	/// <summary>
	/// Starts Maybe chains from plain values.
	/// </summary>
	public static class MaybeExtensions
	{
		/// <summary>
		/// Returns Nothing, if the value is null, otherwise a Just with the value.
		/// </summary>
		public static Maybe<T> ToMaybe<T>(this T value)
		{
			return Maybe<T>.ToMaybe(value);
		}
	}
}

using System;

namespace HarePoint.Monad
{
	/// <summary>
	/// Represents a value or a failed result of an operation.
	/// </summary>
	public abstract class Maybe<T>
	{
		#region Nothing

		private class TNothing : Maybe<T>
		{
			public override bool Failed
			{
				get { return true; }
			}

			public override T ResultOrDefault
			{
				get { return default(T); }
			}

			public override T ResultOrSpecified(T def)
			{
				return def;
			}

			public override Maybe<TResult> Apply<TResult>(Func<T, TResult> f)
			{
				return Maybe<TResult>.Nothing;
			}

			public override Maybe<TResult> TryApply<TResult>(Func<T, TResult> f)
			{
				return Maybe<TResult>.Nothing;
			}

			public override Maybe<TResult> Cast<TResult>()
			{
				return Maybe<TResult>.Nothing;
			}

			public override Maybe<T> Guard(Func<T, bool> predicat)
			{
				return this;
			}
		}

		/// <summary>
		/// Represents a failure.
		/// </summary>
		public static readonly Maybe<T> Nothing = new TNothing();

		#endregion

		#region Just

		private class TJust : Maybe<T>
		{
			private readonly T value;

			public TJust(T value)
			{
				this.value = value;
			}

			public override bool Failed
			{
				get { return false; }
			}

			public override T ResultOrDefault
			{
				get { return this.value; }
			}

			public override T ResultOrSpecified(T def)
			{
				return this.value;
			}

			public override Maybe<TResult> Apply<TResult>(Func<T, TResult> f)
			{
				return Maybe<TResult>.ToMaybe(f(value));
			}

			public override Maybe<TResult> TryApply<TResult>(Func<T, TResult> f)
			{
				try
				{
					return this.Apply<TResult>(f);
				}
				catch
				{
					return Maybe<TResult>.Nothing;
				}
			}

			public override Maybe<TResult> Cast<TResult>()
			{
				return this.TryApply<TResult>(value => (TResult)(object)value);
			}

			public override Maybe<T> Guard(Func<T, bool> predicat)
			{
				if (!predicat(this.value))
					return Nothing;
				return this;
			}
		}

		#endregion

		/// <summary>
		/// Always succeeds. Packs a value as result value for the current operation chain.
		/// </summary>
		public static Maybe<T> Just(T value)
		{
			return new TJust(value);
		}

		/// <summary>
		/// Returns Nothing, if the value is null, otherwise a Just with the value.
		/// </summary>
		/// <param name="value">Value for packing.</param>
		public static Maybe<T> ToMaybe(T value)
		{
			if (!typeof(T).IsValueType && value == null)
				return new TNothing();
			return new TJust(value);
		}

		public abstract bool Failed { get; }

		/// <summary>
		/// Nothing returns a default result, Just the packed result.
		/// </summary>
		public abstract T ResultOrDefault { get; }

		public abstract T ResultOrSpecified(T def);

		public abstract Maybe<TResult> Apply<TResult>(Func<T, TResult> f);

		/// <summary>
		/// Tries to apply a function f with this return value. Returns a maybe type. Ignores exceptions.
		/// </summary>
		/// <param name="f">Function used to apply this instance of the type. It's not run, if it's a Nothing instance.</param>
		public abstract Maybe<TResult> TryApply<TResult>(Func<T, TResult> f);

		/// <summary>
		/// Changes the computed type of the Maybe type, if it's a Just.
		/// </summary>
		/// <typeparam name="TResult">Type into the the wrapped value shall be casted.</typeparam>
		public abstract Maybe<TResult> Cast<TResult>();

		/// <summary>
		/// If the provided predicat fails, the result is a Nothing. If the predicate is valid, the return value is the current instance.
		/// </summary>
		public abstract Maybe<T> Guard(Func<T, bool> predicat);
	}
}

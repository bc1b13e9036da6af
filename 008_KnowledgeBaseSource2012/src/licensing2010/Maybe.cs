using System;

namespace HarePoint.Monad
{
    /// <summary>
    /// Represents a calculation that either has a resulting value or has thrown an exception.
    /// </summary>
    public abstract class Maybe<T>
    {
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
                get { return value; }
            }

            public override T ResultOrSpecified(T def)
            {
                return value;
            }

            public override Maybe<TResult> Apply<TResult>(Func<T, TResult> f)
            {
                return Maybe<TResult>.ToMaybe(f(value));
            }

            public override Maybe<TResult> TryApply<TResult>(Func<T, TResult> f)
            {
                try
                {
                    return Apply(f);
                }
                catch
                {
                    return Maybe<TResult>.Nothing;
                }
            }

            public override Maybe<TResult> Cast<TResult>()
            {
                return TryApply(value => (TResult)(object)value);
            }

            public override Maybe<T> Guard(Func<T, bool> predicat)
            {
                return predicat(value) ? this : Maybe<T>.Nothing;
            }
        }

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

        public static readonly Maybe<T> Nothing = new TNothing();

        public static Maybe<T> Just(T value)
        {
            return new TJust(value);
        }

        public static Maybe<T> ToMaybe(T value)
        {
            return value == null ? (Maybe<T>)new TNothing() : new TJust(value);
        }

        /// <summary>
        /// Failure of calculating
        /// </summary>
        public abstract bool Failed { get; }

        /// <summary>
        /// Value if Maybe.Failed is false, default(T) otherwise
        /// </summary>
        public abstract T ResultOrDefault { get; }

        /// <summary>
        /// Value if Maybe.Failed is false, def otherwise
        /// </summary>
        public abstract T ResultOrSpecified(T def);

        /// <summary>
        /// If Failed == false, applies f to the value and returns Just result, Nothing otherwise
        /// </summary>
        public abstract Maybe<TResult> Apply<TResult>(Func<T, TResult> f);
        /// <summary>
        /// If Failed == false, tries to apply f to value and returns Just result, Nothing otherwise
        /// If applying failes, returns Nothing instead of throwing an Exception
        /// </summary>
        public abstract Maybe<TResult> TryApply<TResult>(Func<T, TResult> f);
        /// <summary>
        /// If Failed == false, tries to cast value to TResult and returns Just result, Nothing otherwise
        /// </summary>
        public abstract Maybe<TResult> Cast<TResult>();
        /// <summary>
        /// If Failed == false,
        /// if predicat is true for value returns this, Nothing otherwise
        /// </summary>
        public abstract Maybe<T> Guard(Func<T, bool> predicat);
    }
}

/*
 * Holds a pair of minimum and maximum bounds of one type.
 */
using System;

namespace HarePoint.SelfService
{
	public class Range<T>
	{
		public readonly T Max;
		public readonly T Min;

		public Range(T min, T max)
		{
			this.Min = min;
			this.Max = max;
		}
	}
}

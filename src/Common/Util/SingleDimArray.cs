using System;

namespace CYRIVO.DataGate.Common.Util
{
	internal class SingleDimArray
	{
		public delegate T TransformElement<T>(T obj);

		public static void TransformEach<T>(ArraySegment<T> seg, TransformElement<T> fx)
		{
			for (int i = seg.Offset; i < seg.Offset + seg.Count; i++)
				seg.Array[i] = fx(seg.Array[i]);
		}

		public static void TransformEach<T>(T[] aTees, int iStart, int cTees, TransformElement<T> fx)
		{
			TransformEach(new ArraySegment<T>(aTees, iStart, cTees), fx);
		}

		public static void TransformEach<T>(T[] aTees, TransformElement<T> fx)
		{
			TransformEach(aTees, 0, aTees.Length, fx);
		}

		public static void Initialize<T>(T[] aTees, int iStart, int cTees, T value)
		{
			TransformEach(aTees, iStart, cTees, delegate(T elem) { return value; });
		}

		public static void Initialize<T>(T[] aTees, T value)
		{
			Initialize(aTees, 0, aTees.Length, value);
		}

		// init set last cTees members of array to supplied value
		public static void InitRight<T>(T[] aTees, int cTees, T value)
		{
			if (cTees > 0)
				Initialize(aTees, aTees.Length - cTees, cTees, value);
		}

		// init set first cTees members of array to supplied value
		public static void InitLeft<T>(T[] aTees, int cTees, T value)
		{
			if (cTees > 0)
				Initialize(aTees, 0, cTees, value);
		}

		// Ensure an array has a specified length; if not, recreate and copy existing elements; pad with padVal
		// or truncate existing element as necessary
		public static T[] FixLength<T>(T[] aTees, int length, T padVal)
		{
			if (length == aTees.Length)
				return aTees;

			T[] newBuffer = new T[length];
			Array.Copy(aTees, 0, newBuffer, 0, Math.Min(aTees.Length, newBuffer.Length));    // Matching portion of old buffer
			InitRight(newBuffer, newBuffer.Length - aTees.Length, padVal);	  // pad remainder of new buffer
			return newBuffer;
		}
	}
}

/*
 * Internal mutable value type holding four integer edges of a rectangle.
 */
namespace CYRIVO.DataGate.Common
{
	internal struct Rectangle
	{
		public int Top;
		public int Bottom;
		public int Left;
		public int Right;
	}
}

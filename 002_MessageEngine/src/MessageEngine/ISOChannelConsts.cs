using System.Runtime.CompilerServices;

namespace MessageEngine
{
	/// <summary>
	/// Simple english definition of consts used for ISOChannel
	/// </summary>
	public class ISOChannelConsts
	{
		/// <summary>
		/// Index into the per-channel counter array; SIZEOF_CNT is the array length, so a new index
		/// must stay below it.
		/// </summary>
		public const int CONNECT = 0;

		public const int TX = 1;

		public const int RX = 2;

		public const int SIZEOF_CNT = 3;
	}
}

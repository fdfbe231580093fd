using System;
using System.IO;

namespace MessageEngine
{
    /// <summary>
    /// implemented by Objects capable of dumping its contents
    /// </summary>
	public interface Loggeable 
    {
        /// <summary>
		/// dump this Object contents
		/// </summary>
		/// <param name="p">PrintStream</param>
		/// <param name="indent">line prefix (indentation)</param>
		void dump(StreamWriter p, String indent);
	}
}

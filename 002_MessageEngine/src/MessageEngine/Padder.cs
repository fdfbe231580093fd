using System;

namespace MessageEngine
{
    /// <summary>
    /// implements ALPHA field left and right padding
    /// </summary>
    public interface Padder
    {
        /// <summary>
        /// pad data
        /// </summary>
        /// <param name="data">string to be padded</param>
        /// <param name="maxLength"> of resulting string</param>
        /// <returns>the padded string</returns>
        String Pad(String data, int maxLength);
        /// <summary>
        /// remove padding
        /// </summary>
        /// <returns>the unpadded string</returns>
        String unpad(String paddedData);
    }
}

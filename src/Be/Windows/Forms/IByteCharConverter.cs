namespace Be.Windows.Forms {
    /// <summary>
    /// Provides methods to convert bytes to chars and backwards.
    /// </summary>
    public interface IByteCharConverter {

        /// <summary>
        /// Converts the given byte to a char.
        /// </summary>
        /// <param name="b">the byte</param>
        /// <returns>a char</returns>
        char ToChar(byte b);

        /// <summary>
        /// Converts the given char to a byte.
        /// </summary>
        /// <param name="c">the char</param>
        /// <returns>a byte</returns>
        byte ToByte(char c);
    }
}

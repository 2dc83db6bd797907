namespace UtilitiesLib.Format
{
    /// <summary>
    /// Interface that represents a class for splitting phone numbers.
    /// </summary>
    public interface ITelNoSplitter
    {
        /// <summary>
        /// Returns the phone number string after splitting the input phone number string with a hyphen.
        /// </summary>
        string Split(string telNo);
    }
}

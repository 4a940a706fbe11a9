// Stand-in: StatusAPI keeps its own strings (trace formats and default names) in a string
// table that is not part of this source. Those strings are not decoded here; every id answers
// an empty string, so the library runs and traces without them.
namespace ALVIRIO.SDK.SlpRt
{
    /// <summary>
    /// Stand-in for the library's string table: every id gives an empty string.
    /// </summary>
    internal static class StringTable
    {
        /// <summary>
        /// Gets the string of an id.
        /// </summary>
        /// <param name="id">String id.</param>
        /// <returns>Always an empty string.</returns>
        internal static string Get(int id)
        {
            return string.Empty;
        }
    }
}

// Stand-in for the maker's path utility, which is not here.
namespace IXVEVO.Displays.Utilities
{
    using System;
    using System.IO;

    public static class StringOperator
    {
        /// <summary>
        /// Combines the parts into one path, or gives empty where they can't be combined (a null
        /// part, invalid characters).
        /// </summary>
        public static string CreatePath(string[] parts)
        {
            try
            {
                return Path.Combine(parts);
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }
    }
}

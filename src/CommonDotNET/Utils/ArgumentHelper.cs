using System;

namespace MellaTor.CommonDotNET.Utils
{
    /// <summary>
    /// Checks the arguments handed to a method.
    /// </summary>
    public static class ArgumentHelper
    {
        /// <summary>
        /// Throws ArgumentNullException when value is null.
        /// </summary>
        public static void CheckNotNull(string argumentName, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        /// <summary>
        /// Throws ArgumentNullException when value is null, ArgumentException when it is empty.
        /// </summary>
        public static void CheckNotNullOrEmpty(string argumentName, string value)
        {
            CheckNotNull(argumentName, value);
            if (value.Length == 0)
            {
                throw new ArgumentException("The argument must not be empty.", argumentName);
            }
        }
    }
}

/*
 * Shared helpers: a string-to-type conversion that names the parameter when it fails, and a Logger
 * built from the Debug setting.
 */
using Lordalix.Config;
using Lordalix.Logging;
using System;
using System.Globalization;

namespace NetAppUtils
{
    public static class Utils
    {
        public const string ExceptionAuthenticationError = "Authentication failed";

        public static T Convert<T>(string value, string name)
        {
            try
            {
                // Uses the invariant culture, so Convert<double>("1.5", name) parses the same on
                // every machine; any failure is rethrown as a FormatException that names the
                // parameter.
                return (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                throw new FormatException($"{name} is not a {typeof(T).Name}: {value}", e);
            }
        }

        /// <summary>
        /// A missing or non-string Debug value gives a null path, so this Logger writes nothing.
        /// </summary>
        public static Logger CreateLogger(Config config) => new Logger(config["Debug"] as string);
    }
}

/*
 * Converts values of any type to int, long, float, DateTime, bool, string or a chosen type through
 * System.Convert. A conversion that throws yields the default value of the target type instead of
 * an exception. Every converter wraps its Convert call in a lambda and hands it to ParseValue,
 * which runs it inside a try block.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace LorvoRia.API.Common
{
    public class TypeParse
    {
        public static TResult ParseValue<T, TResult>(Func<TResult> convert, T expression)
        {
            return ParseValue(convert, expression, default(TResult));
        }

        /// <summary>
        /// Any exception from convert, of any type, is replaced by defaultval.
        /// </summary>
        public static TResult ParseValue<T, TResult>(Func<TResult> convert, T expression, TResult defaultval)
        {
            try
            {
                return convert();
            }
            catch
            {
                return defaultval;
            }
        }

        public static int ToInt<T>(T expression)
        {
            // For example "12" gives 12, while "abc" or DBNull make Convert throw and give 0. Null
            // also gives 0, because Convert.ToInt32 of a null object returns zero.
            return ParseValue(() => { return Convert.ToInt32(expression); }, expression);
        }

        public static long ToLong<T>(T expression)
        {
            return ParseValue(() => { return Convert.ToInt64(expression); }, expression);
        }

        public static float ToSingle<T>(T expression)
        {
            return ParseValue(() => { return Convert.ToSingle(expression); }, expression);

        }

        public static DateTime ToDateTime<T>(T expression)
        {
            // DBNull or unparsable text gives DateTime.MinValue, the default value.
            return ParseValue(() => { return Convert.ToDateTime(expression); }, expression);
        }

        public static bool ToBool<T>(T expression)
        {
            // For string input only "1" counts as true. "true" gives false, and Convert.ToBoolean
            // is not used for strings.
            if (typeof(T) == typeof(string))
            {
                if (expression.ToString() == "1") return true;

                else return false;
            }
            return ParseValue(() => { return Convert.ToBoolean(expression); }, expression);
        }

        public static string ToString<T>(T expression)
        {
            // DBNull and null both map to null rather than to an empty string.
            return ParseValue(() => { return Convert.IsDBNull(expression) || expression == null ? null : expression.ToString(); }, expression);
        }

        public static TResult ToType<T, TResult>(T expression)
        {
            // ChangeType needs a value that implements IConvertible. Otherwise, or on a failed
            // conversion, the default of TResult is returned.
            return ParseValue(() => { return (TResult)Convert.ChangeType(expression, typeof(TResult)); }, expression);
        }
    }
}

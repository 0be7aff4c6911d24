/*
 * Exposes .NET regular-expression matching to SQLite as the scalar function REGEXP, and adds an
 * extension method that registers a function on a single connection by reading its SQLiteFunction
 * attribute.
 */
using System;
using System.Data.SQLite;
using System.Text.RegularExpressions;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    [SQLiteFunction(Name = "REGEXP", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class RegExSQLiteFunction : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            // SQLite turns "X REGEXP Y" into REGEXP(Y, X), so args[0] is the pattern and args[1]
            // the text being tested; for example, name REGEXP '^ab' checks name against ^ab.
            return Regex.IsMatch(Convert.ToString(args[1]), Convert.ToString(args[0]));
        }
    }

    public static class SQLiteBindExtension
    {
        /// <summary>
        /// RegExp расширение
        /// </summary>
        public static void BindFunction(this SQLiteConnection connection, SQLiteFunction function)
        {
            var functionAttributes = new System.Collections.Generic.List<SQLiteFunctionAttribute>(
                (SQLiteFunctionAttribute[])function.GetType().GetCustomAttributes(typeof(SQLiteFunctionAttribute), true));
            if (functionAttributes.Count == 0)
            {
                throw new InvalidOperationException("SQLiteFunction doesn't have SQLiteFunctionAttribute");
            }
            connection.BindFunction(functionAttributes[0], function);
        }
    }

}

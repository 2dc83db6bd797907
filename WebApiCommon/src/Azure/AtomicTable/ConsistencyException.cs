/*
 * Exception that TableContext.Consist throws when a condition checked by the caller is false;
 * ProcessTable catches it, logs it as not abnormal and retries. Its message names the file and
 * line of the failed check.
 */
namespace WebApiCommon.Azure.AtomicTable
{
    using System;
    using System.IO;

    internal class ConsistencyException : Exception
    {
        public TableContext Context
        {
            get;
        }

        public ConsistencyException(TableContext context, string filePath, int line) : base(GetMessage(filePath, line))
        {
            Context = context;
        }

        /// <summary>
        /// Falls back to "---" when Path.GetFileName rejects the path with an ArgumentException.
        /// </summary>
        private static string GetMessage(string filePath, int line)
        {
            string fileName = "---";
            try
            {
                fileName = Path.GetFileName(filePath);
            }
            catch (ArgumentException)
            {
                // do nothing
            }

            return string.Format("条件不整合: {0} (L.{1})", fileName, line);
        }
    }

}

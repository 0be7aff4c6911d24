using System;

namespace Setup
{
    static class Log
    {
        /// <summary>
        /// Записывает ошибку в поток ошибок: полностью (со стеком) или только сообщение.
        /// </summary>
        public static void Fail(Exception ex, bool details)
        {
            Console.Error.WriteLine(details ? ex.ToString() : ex.Message);
        }
    }
}

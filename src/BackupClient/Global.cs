/*
 * Builds log error text: the message alone, or followed by a colon and the exception's Message.
 */
using System;

namespace BackupClient
{
    public static class Global
    {
        public static string returnError(string message)
        {
            return message;
        }

        public static string returnError(string message, Exception e)
        {
            return message + ": " + e.Message;
        }
    }
}

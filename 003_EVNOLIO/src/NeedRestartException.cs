/*
 * Thrown by ExceptionFilter.Filter when a message matches a configured restart entry.
 */
using System;

namespace EVNOLIO
{
    public class NeedRestartException : Exception
    {
        public NeedRestartException(string message)
            : base(message)
        {

        }
    }
}

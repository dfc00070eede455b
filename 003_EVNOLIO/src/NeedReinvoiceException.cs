/*
 * Thrown by ExceptionFilter.Filter when a message matches a configured reinvoice entry.
 */
using System;

namespace EVNOLIO
{
    public class NeedReinvoiceException : Exception
    {
        public NeedReinvoiceException(string message)
            : base(message)
        {

        }
    }
}

/*
 * An exception that carries an Fpxx alongside its message; the constructor sets it once and Fp
 * exposes it read-only.
 */
using System;

namespace EVNOLIO
{
    public class DataBaseException : Exception
    {
        EVNOLIO.Print.Fpxx fp;
        public EVNOLIO.Print.Fpxx Fp
        {
            get
            {
                return fp;
            }
        }

        public DataBaseException(string message, EVNOLIO.Print.Fpxx fp)
            : base(message)
        {
            this.fp = fp;
        }

    }
}

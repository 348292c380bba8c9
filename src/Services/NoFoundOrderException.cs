using System;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services
{
    /// <summary>
    /// Represents NoFoundOrderException Exception
    /// </summary>
    public class NoFoundOrderException : Exception
    {
        /// <summary>
        /// Create an instance of a NoFoundOrderException Exception
        /// </summary>
        public NoFoundOrderException()
            : base()
        {
        }

        /// <summary>
        /// Create an instance of a NoFoundOrderException Exception
        /// </summary>
        public NoFoundOrderException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Create an instance of a NoFoundOrderException Exception
        /// </summary>
        public NoFoundOrderException(string message, Exception err)
            : base(message, err)
        {
        }
    }
}

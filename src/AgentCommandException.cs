/*
 * An exception that carries a caller-chosen error code string next to its message, optionally
 * wrapping the exception that caused it.
 */
using System;

namespace PptWinAgent
{
    public sealed class AgentCommandException : Exception
    {
        /// <summary>
        /// Set only by the constructors and fixed afterwards.
        /// </summary>
        public string ErrorCode { get; private set; }

        public AgentCommandException(string code, string message, Exception inner)
            : base(message, inner)
        {
            ErrorCode = code;
        }

        public AgentCommandException(string code, string message)
            : base(message)
        {
            ErrorCode = code;
        }
    }
}

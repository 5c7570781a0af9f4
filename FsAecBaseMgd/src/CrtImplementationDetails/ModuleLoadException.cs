/*
 * Exceptions that report a failed C++ module load: the base type carries a message and the primary
 * cause, and the derived type adds a second exception raised after the primary one. The derived
 * type keeps that nested exception across serialization under the key "NestedException". Its
 * ToString prints the message, then the primary and nested exceptions in separate delimited
 * blocks.
 */
using System;
using System.Runtime.Serialization;

namespace CrtImplementationDetails
{
    [Serializable()]
    internal class ModuleLoadException : Exception
    {
        protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        public ModuleLoadException(String message, Exception innerException) : base(message, innerException) { }
        public ModuleLoadException(String message) : base(message) { }

        /// <summary>
        /// Message text for the case where a further exception follows the primary load failure.
        /// </summary>
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";
    }

    [Serializable()]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Reads back the value GetObjectData stored under this same key, so the two key
            // strings must stay identical.
            exception = (Exception)info.GetValue("NestedException", typeof(Exception));
            GC.KeepAlive(this);
        }

        public ModuleLoadExceptionHandlerException(String message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            this.NestedException = nestedException;
        }

        public Exception NestedException
        {
            get { return exception; }
            set { exception = value; }
        }

        private Exception exception;

        public override String ToString()
        {
            // A null InnerException or NestedException becomes an empty string, so with no inner
            // exception {2} prints as nothing between its start and end markers.
            String @string = InnerException != null ? InnerException.ToString() : String.Empty;
            String nestedString = NestedException != null ? NestedException.ToString() : String.Empty;

            String rtnString = String.Format(formatString,
                GetType(),
                Message != null ? Message : String.Empty,
                @string != null ? @string : String.Empty,
                nestedString != null ? nestedString : String.Empty);
            GC.KeepAlive(this);
            return rtnString;
        }

        [System.Security.SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("NestedException", NestedException, typeof(Exception));
            GC.KeepAlive(this);
        }

        /// <summary>
        /// {0} is the runtime type, {1} the message, {2} the primary exception text and {3} the
        /// nested exception text.
        /// </summary>
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
    }
}

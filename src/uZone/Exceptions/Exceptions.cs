/*
 * Defines the exception types the uZone client can raise: callback errors, serialization errors
 * and server errors, with request-level subtypes built on ServerException. Every constructor is
 * internal, so only this assembly creates these exceptions, while callers can still catch them.
 * ServerException keeps the wrapped exception itself and rebuilds StackTrace so that the inner
 * exception's trace comes before its own.
 */
using System;

namespace uZone.Exceptions {
    // Exceptions raised when there is an error in a user-defined callback.
    public class CallbackException : Exception {
        private readonly Exception _previous;
        internal CallbackException(string message = "", Exception previous = null) : base(message) {
            _previous = previous;
        }
    }

    public class ObjectCallbackException : CallbackException {
        internal ObjectCallbackException(string message = "", Exception previous = null) : base($"Exception raised in object's callback: {message}", previous) { }
    }

    // Exceptions raised when encoding or decoding XML messages.
    public class SerializationException : Exception {
        internal SerializationException(string message = "", Exception previous = null) : base(message, previous) { }
    }

    // Base exception class for uZone Server exceptions
    public class ServerException : Exception {
        private readonly Exception _previous;

        internal ServerException (string message = "", Exception previous = null) : base(message) {
            _previous = previous;
        }

        /// <summary>
        /// Every ServerException message, subclasses included, ends with a newline; StackTrace
        /// below uses base.Message, which has no trailing newline.
        /// </summary>
        public override string Message => base.Message + "\n";
        
        // Throwing an exception between threads messes up stack traces. Hence, we print our own stack trace containing both the current
        // 	stack and that of the previous exception.
        public override string StackTrace {
            get {
                string prevStack = "";
                if (_previous != null) {
                    // When the inner exception is also a ServerException, its own StackTrace
                    // already opens with a "--> Type: message" line, so the header is skipped here
                    // to avoid printing it twice.
                    if (!(_previous is ServerException)) {
                        prevStack += $"--> {_previous.GetType().Name}: {_previous.Message}\n";
                    }
                    prevStack += _previous.StackTrace + "\n--> Rethrown as ";
                } else {
                    prevStack += $"--> ";
                }
                // Example: a ServerRequestException "bad" wrapping an IOException "disk" yields
                // "--> IOException: disk", the IO stack, then "--> Rethrown as
                // ServerRequestException: bad" and its own stack.
                return prevStack + GetType().Name + $": {base.Message}\n{base.StackTrace}";
            }
        }

    }
    
    public class ServerRequestException : ServerException {
        internal ServerRequestException(string message= "", Exception previous = null) : base(message, previous) {}
    }

    public class ServerUnknownException : ServerException {
        internal ServerUnknownException(Exception previous = null) : base ("Something went wrong while sending data to uZone. If you see this message, please contact support.", previous) { }
            
    }
    
    public class ServerWrongMessageTypeException : ServerRequestException {
        /// <summary>
        /// With expected Node and actual String this reads "Expected to decode message to type
        /// 'Node', but received message of type 'String'."
        /// </summary>
        internal ServerWrongMessageTypeException(Type expected, Type actual, Exception previous = null) : base($"Expected to decode message to type '{expected.Name}', but received message of type '{actual.Name}'.", previous) {}
    }
                                                                 
    public class ServerUnknownMessageException : ServerRequestException {
        internal ServerUnknownMessageException(string message, Exception previous = null) : base(message, previous) { }
    }
}

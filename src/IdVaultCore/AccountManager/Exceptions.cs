/*
 * Declares the exception types that the account manager code throws, so callers can tell failures
 * apart by catching a specific type rather than by reading messages. Every type deriving directly
 * from Exception follows the same pattern: it is marked Serializable and has a parameterless
 * constructor, a message constructor, a message-plus-inner-exception constructor, and a protected
 * constructor for deserialization. None of them adds state beyond the base Exception, except
 * FavoriteFormatException, which carries a boolean flag. AccountIdNotFoundException is the one
 * outlier: it derives from ApplicationException and has neither the Serializable attribute nor a
 * deserialization constructor.
 */
using System;
using System.Runtime.Serialization;

namespace MellaTor.IdVaultCore.AccountManager 
{
    /// <summary>
    /// The Serializable attribute together with the protected (SerializationInfo, StreamingContext)
    /// constructor lets these exceptions be serialized and rebuilt by the runtime serializer.
    /// </summary>
    [Serializable]
    public class BackupFailedEraseFailedException : Exception
    {
        public BackupFailedEraseFailedException() : base() { }

        public BackupFailedEraseFailedException(string msg) : base(msg) { }

        public BackupFailedEraseFailedException(string msg, System.Exception innerException) : base(msg, innerException) { }

        /// <summary>
        /// Called only by the serialization machinery; it rebuilds just the base Exception data
        /// such as the message and inner exception.
        /// </summary>
        protected BackupFailedEraseFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class BackupFailedSameTokenException : Exception
    {
        public BackupFailedSameTokenException() : base() { }

        public BackupFailedSameTokenException(string msg) : base(msg) { }

        public BackupFailedSameTokenException(string msg, System.Exception innerException) : base(msg, innerException) { }

        protected BackupFailedSameTokenException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }


    [Serializable]
    public class SaveTokenCurrencyWrongTokenException : Exception
    {
        public SaveTokenCurrencyWrongTokenException() : base() { }

        public SaveTokenCurrencyWrongTokenException(string msg) : base(msg) { }

        public SaveTokenCurrencyWrongTokenException(string msg, System.Exception innerException) : base(msg, innerException) { }

        protected SaveTokenCurrencyWrongTokenException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class BackupFailedTokenNotEmptyException : Exception
    {
        public BackupFailedTokenNotEmptyException() : base() { }

        public BackupFailedTokenNotEmptyException(string msg) : base(msg) { }

        public BackupFailedTokenNotEmptyException(string msg, System.Exception innerException) : base(msg, innerException) { }

        protected BackupFailedTokenNotEmptyException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class BackupFailedInsufficientMemoryException : Exception
    {
        public BackupFailedInsufficientMemoryException() : base() { }

        public BackupFailedInsufficientMemoryException(string msg) : base(msg) { }

        public BackupFailedInsufficientMemoryException(string msg, System.Exception innerException) : base(msg, innerException) { }

        protected BackupFailedInsufficientMemoryException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class FavoriteNameExistsException : Exception
    {
        public FavoriteNameExistsException() : base() { }

        public FavoriteNameExistsException(string msg) : base(msg) { }

        public FavoriteNameExistsException(string msg, System.Exception innerException) : base(msg, innerException) { }

        protected FavoriteNameExistsException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class FavoriteFormatException : Exception
    {
        /// <summary>
        /// Flag for the caller to inspect; it is true only when the (bool, string) constructor was
        /// given true.
        /// </summary>
        public bool oldFormat;

        public FavoriteFormatException() : base() { }

        /// <summary>
        /// This is the only constructor that assigns oldFormat, and its parameter order (flag
        /// first, then message) differs from the other exception types.
        /// </summary>
        public FavoriteFormatException(bool oldFormat, string msg) : base(msg) { this.oldFormat = oldFormat; }

        /// <summary>
        /// Leaves oldFormat at its default of false.
        /// </summary>
        public FavoriteFormatException(string msg, System.Exception innerException) : base(msg, innerException) { }

        /// <summary>
        /// No GetObjectData override writes oldFormat, so an instance rebuilt here has oldFormat
        /// set to false whatever the original held.
        /// </summary>
        protected FavoriteFormatException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class MultipleFavoritesMaxReachedException : Exception
    {
        public MultipleFavoritesMaxReachedException() : base() { }

        public MultipleFavoritesMaxReachedException(string msg) : base(msg) { }

        public MultipleFavoritesMaxReachedException(string msg, System.Exception innerException) : base(msg, innerException) { }

        protected MultipleFavoritesMaxReachedException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class AccountManagerCreateFailedException : Exception
    {
        public AccountManagerCreateFailedException() : base() { }

        public AccountManagerCreateFailedException(string msg) : base(msg) { }

        public AccountManagerCreateFailedException(string msg, System.Exception innerException) : base(msg, innerException) { }

        protected AccountManagerCreateFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// Because the base is ApplicationException, a catch of Exception still catches this type, but
    /// a catch of one of the sibling types above does not.
    /// </summary>
    public class AccountIdNotFoundException : ApplicationException
    {
        public AccountIdNotFoundException() { }
        /// <summary>
        /// The parameterless constructor above gets the default message from the base class.
        /// </summary>
        public AccountIdNotFoundException(string msg) : base(msg) { }
        public AccountIdNotFoundException(string msg, System.Exception innerException) : base(msg, innerException) { }
    }
}

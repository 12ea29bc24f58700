/*
 * Defines the exception types that token device code throws for specific failures: Cryptoki
 * initialization, missing, unpersonalized or uninitialized tokens, sign-in and sign-out, data
 * operations, reboot requests and write-once data that already exists. Each derives from
 * ApplicationException and offers parameterless, message and message-plus-inner-exception
 * constructors, so callers can catch one failure kind by type. For example, DeviceHelper catches
 * only SignOutFailedException around sign-out. DataFailedException also carries a secondary text
 * in MoreInfo.
 */
using System;

namespace MellaTor.IdVaultCore.TokenModel.Devices
{

    public class CryptokiInitializationException : ApplicationException
    {

        public CryptokiInitializationException() : base() { }
        public CryptokiInitializationException(string msg) : base(msg) { }
        public CryptokiInitializationException( string msg, Exception innerException) : base( msg, innerException) { }
    }

    public class TokenNotPersonalizedException : ApplicationException
    {

        public TokenNotPersonalizedException() : base() { }
        public TokenNotPersonalizedException( string msg) : base( msg) { }
        public TokenNotPersonalizedException( string msg, Exception innerException) : base( msg, innerException) { }
    }

    public class DataFailedException : ApplicationException
    {

        /// <summary>
        /// Starts as an empty string, so MoreInfo returns empty rather than null unless the
        /// two-string constructor is given null.
        /// </summary>
        private string m_addInfo = String.Empty;

        /// <summary>
        /// Read-only; it can be set only through the (msg, moreInfo) constructor.
        /// </summary>
        public string MoreInfo
        {
            get
            {
                return m_addInfo;
            }
        }

        public DataFailedException() : base() { }
        public DataFailedException( string msg) : base( msg) { }

        /// <summary>
        /// Keeps msg as the exception Message and moreInfo apart in MoreInfo. For example, new
        /// DataFailedException("write failed", "slot 3") has Message "write failed" and MoreInfo
        /// "slot 3".
        /// </summary>
        public DataFailedException(string msg, string moreInfo)
            : base(msg)
        {
            m_addInfo = moreInfo;
        }

        public DataFailedException( string msg, Exception innerException) : base( msg, innerException) { }
    }

    public class DataFileRestoredException : ApplicationException
    {
        public DataFileRestoredException() : base() { }
        public DataFileRestoredException(string msg) : base(msg) { }
        public DataFileRestoredException(string msg, string moreInfo) : base(msg) { }
        public DataFileRestoredException(string msg, Exception innerException) : base(msg, innerException) { }
    }

    public class RebootTokenException : ApplicationException
    {

        public RebootTokenException() : base() { }
        public RebootTokenException( string msg) : base( msg) { }
        public RebootTokenException( string msg, Exception innerException) : base( msg, innerException) { }
    }

    public class SignInFailedException : ApplicationException
    {

        public SignInFailedException() : base() { }
        public SignInFailedException( string msg) : base( msg) { }
        public SignInFailedException( string msg, Exception innerException) : base( msg, innerException) { }
    }

    /// <summary>
    /// DeviceHelper catches only this type around each SignOut call, so any other exception type
    /// from SignOut is not absorbed by those handlers.
    /// </summary>
    public class SignOutFailedException : ApplicationException
    {

        public SignOutFailedException() : base() { }
        public SignOutFailedException( string msg) : base( msg) { }
        public SignOutFailedException( string msg, Exception innerException) : base( msg, innerException) { }
    }

    /// <summary>
    /// TokenManager.CheckTokenPresence throws this, with the message "Token not present", when no
    /// token is stored.
    /// </summary>
    public class TokenNotPresentException : ApplicationException
    {

        public TokenNotPresentException() : base() { }
        public TokenNotPresentException( string msg) : base( msg) { }
        public TokenNotPresentException( string msg, Exception innerException) : base( msg, innerException) { }
    }

    public class TokenNotSignedInException : ApplicationException
    {

        public TokenNotSignedInException() : base() { }
        public TokenNotSignedInException( string msg) : base( msg) { }
        public TokenNotSignedInException( string msg, Exception innerException) : base( msg, innerException) { }
    }

    public class UninitializedTokenException : ApplicationException
    {

        public UninitializedTokenException() : base() { }
        public UninitializedTokenException( string msg) : base( msg) { }
        public UninitializedTokenException( string msg, Exception innerException) : base( msg, innerException) { }
    }

    public class WriteOnceDataAlreadyExistsException : ApplicationException
    {

        public WriteOnceDataAlreadyExistsException() : base() { }
        public WriteOnceDataAlreadyExistsException( string msg) : base( msg) { }
        public WriteOnceDataAlreadyExistsException( string msg, Exception innerException) : base( msg, innerException) { }
    }

}

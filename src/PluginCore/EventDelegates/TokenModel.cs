/*
 * Lets a plug-in query the core's token manager through static events, one per query, which the
 * core answers by attaching a handler; each Fire method calls that handler. With no handler
 * attached the boolean queries answer false, the token GUID is null and the product type is an
 * empty string. With several handlers attached, the multicast call returns the last handler's
 * result.
 */
using System;

namespace MellaTor.PluginCore.EventDelegates.TokenModel
{
    /// <summary>
    /// Token queries a plug-in asks of the core's token manager.
    /// </summary>
    public static class TokenManager
    {
        public static event Delegates.Func<bool> CheckWhetherTokenIsInitialized;
        public static event Delegates.Func<Guid?> GetTokenGuid;
        public static event Delegates.Func<string> GetIdentityProductType;
        public static event Delegates.Func<bool> CheckWhetherIdentityProductTypeIsComplete;
        public static event Delegates.Func<bool> CheckWhetherIdentityProductTypeIsNone;

        public static bool FireCheckWhetherTokenIsInitialized()
        {
            return CheckWhetherTokenIsInitialized != null && CheckWhetherTokenIsInitialized();
        }

        public static Guid? FireGetTokenGuid()
        {
            // Null, not Guid.Empty, is what tells a caller that nobody answered.
            return GetTokenGuid == null ? null : GetTokenGuid();
        }

        public static string FireGetIdentityProductType()
        {
            return GetIdentityProductType == null ? string.Empty : GetIdentityProductType();
        }

        public static bool FireCheckWhetherIdentityProductTypeIsComplete()
        {
            return CheckWhetherIdentityProductTypeIsComplete != null && CheckWhetherIdentityProductTypeIsComplete();
        }

        public static bool FireCheckWhetherIdentityProductTypeIsNone()
        {
            return CheckWhetherIdentityProductTypeIsNone != null && CheckWhetherIdentityProductTypeIsNone();
        }
    }
}

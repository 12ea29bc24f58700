/*
 * Static events through which plug-ins ask the core for registry data, toolbar presence and cookie
 * data, and through which tracking requests reach the core's tracking service. Each Fire method
 * calls the attached handler, or answers a default when none is attached: a zero handle, the
 * caller's own default value, an empty array or string, false, or for tracking categories true.
 * With several handlers attached, a query returns the last handler's result.
 */
using System;
using MellaTor.PluginCore.Tracking;

namespace MellaTor.PluginCore.EventDelegates.Utils
{
    /// <summary>
    /// Registry queries a plug-in asks of the core. With no handler attached each answers its default.
    /// </summary>
    public static class Registry
    {
        public static event Delegates.Func<string, IntPtr> GetKeyHandle;
        public static event Delegates.Func<string, string, object, object> GetValue;
        public static event Delegates.Func<IntPtr, string[]> GetSubKeyNames;
        public static event Delegates.Func<IntPtr, string, string, bool> DoesValueExist;

        /// <summary>
        /// IntPtr.Zero with no handler; that is the handle a caller would then pass on to
        /// FireGetSubKeyNames and FireDoesValueExist.
        /// </summary>
        public static IntPtr FireGetKeyHandle(string keyPath)
        {
            return GetKeyHandle == null ? IntPtr.Zero : GetKeyHandle(keyPath);
        }

        public static object FireGetValue(string keyName, string valueName, object defaultValue)
        {
            // The caller's defaultValue comes back unchanged when no handler is attached, so its
            // fallback still applies.
            return GetValue == null ? defaultValue : GetValue(keyName, valueName, defaultValue);
        }

        public static string[] FireGetSubKeyNames(IntPtr keyHandle)
        {
            // A new empty array rather than null, so callers can enumerate the result without a
            // check.
            return GetSubKeyNames == null ? new string[0] : GetSubKeyNames(keyHandle);
        }

        public static bool FireDoesValueExist(IntPtr keyHandle, string valueName, string valueData)
        {
            // False unless a handler finds the value with the given data.
            return DoesValueExist != null && DoesValueExist(keyHandle, valueName, valueData);
        }
    }

    public static class Toolbar
    {
        public static event Delegates.Func<Guid, bool> CheckWhetherToolbarIsInstalled;

        public static bool FireCheckWhetherToolbarIsInstalled(Guid toolbarGuid)
        {
            return CheckWhetherToolbarIsInstalled != null && CheckWhetherToolbarIsInstalled(toolbarGuid);
        }
    }

    public static class CookieData
    {
        public static event Delegates.Func<string> Get;

        public static string FireGet()
        {
            return Get == null ? string.Empty : Get();
        }
    }

    /// <summary>
    /// Tracking requests between the plug-ins and the core's tracking service.
    /// </summary>
    public static class Tracking
    {
        public static event Delegates.Action SetToUseOriginalTrackingService;
        public static event Delegates.Action<ITracker> Submit;
        public static event Delegates.Func<string, bool> CheckWhetherTrackingCategoryIsAllowed;

        public static void FireSetToUseOriginalTrackingService()
        {
            // With no handler attached the request does nothing.
            if (SetToUseOriginalTrackingService != null)
                SetToUseOriginalTrackingService();
        }

        public static void FireSubmit(ITracker tracker)
        {
            // With no handler attached the tracker is dropped without an error.
            if (Submit != null)
                Submit(tracker);
        }

        /// <summary>
        /// A category is tracked unless the plug-in that decides says otherwise.
        /// </summary>
        public static bool FireCheckWhetherTrackingCategoryIsAllowed(string trackingCategoryName)
        {
            // The default here is the opposite of the other checks: with no handler every
            // category, for example "ScanAccounts", is allowed, and only a handler returning false
            // blocks one.
            return CheckWhetherTrackingCategoryIsAllowed == null || CheckWhetherTrackingCategoryIsAllowed(trackingCategoryName);
        }
    }
}

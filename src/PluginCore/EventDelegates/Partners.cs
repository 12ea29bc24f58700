namespace MellaTor.PluginCore.EventDelegates
{
    public static class Partners
    {
        /// <summary>
        /// The partner id of this installation, answered by the plug-in that knows it; 0 when none
        /// does.
        /// </summary>
        public static class PartnerId
        {
            public static event Delegates.Func<int> Get;

            public static int FireGet()
            {
                return Get == null ? 0 : Get();
            }
        }
    }
}

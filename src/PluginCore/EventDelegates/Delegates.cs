namespace MellaTor.PluginCore.EventDelegates
{
    /// <summary>
    /// The delegate types of the events that the plug-ins and the core exchange.
    /// </summary>
    public static class Delegates
    {
        public delegate TResult Func<TResult>();
        public delegate TResult Func<T, TResult>(T arg);
        public delegate TResult Func<T1, T2, TResult>(T1 arg1, T2 arg2);
        public delegate TResult Func<T1, T2, T3, TResult>(T1 arg1, T2 arg2, T3 arg3);
        public delegate void Action();
        public delegate void Action<T>(T arg);
    }
}

using System;

namespace MellaTor.PluginCore.Tracking
{
    /// <summary>
    /// A tracker: an event to track. Its type is named after its tracking category with the
    /// "Tracker" suffix; it has an int TrackingCategoryId property, and each value it tracks is a
    /// public TrackingColumn field.
    /// </summary>
    public interface ITracker
    {
    }

    /// <summary>
    /// Sends trackers to the maker's tracking service.
    /// </summary>
    public interface ITrackingService : IDisposable
    {
        void Submit(ITracker tracker);

        void StartTrackingHeartbeats(object state);
    }

    /// <summary>
    /// One tracked value and the id of its column at the tracking service.
    /// </summary>
    public class TrackingColumn<T>
    {
        public TrackingColumn(int id)
        {
            Id = id;
        }

        public TrackingColumn(int id, T value) : this(id)
        {
            Value = value;
        }

        public int Id { get; private set; }

        public T Value { get; set; }
    }
}

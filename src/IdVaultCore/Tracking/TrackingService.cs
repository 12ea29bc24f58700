using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using MellaTor.CommonDotNET.Tracking;
using MellaTor.IdVaultCore.MessageQueue;
using MellaTor.IdVaultCore.MessageQueue.Tracking;
using MellaTor.IdVaultCore.Properties;
using MellaTor.IdVaultCore.Tracking.Trackers;
using MellaTor.IdVaultCore.Utils;
using MellaTor.IdVaultCore.WebServiceWrappers;
using MellaTor.PluginCore.EventDelegates;
using MellaTor.PluginCore.Tracking;
using TrackingEvents = MellaTor.PluginCore.EventDelegates.Utils.Tracking;

namespace MellaTor.IdVaultCore.Tracking
{
    /// <summary>
    /// Handles submission of tracking information to MellaTor server web services.
    /// </summary>
    public static class TrackingService
    {
        /// <summary>
        /// Creates the default tracking service and attaches it to the tracking events.
        /// </summary>
        static TrackingService()
        {
            // Swapping services follows a fixed order: detach the old handler so no further
            // trackers reach it, dispose it so its heartbeat timers stop, then attach the new one.
            // Attaching first would briefly deliver every tracker to both services.
            TrackingEvents.SetToUseOriginalTrackingService += () =>
            {
                // This removal must come before Current is reassigned. The delegate is matched by
                // its target instance and method, so after reassignment Current.Submit would name
                // the new instance and the old handler would stay subscribed.
                TrackingEvents.Submit -= Current.Submit;
                // Dispose stops the generic service's one-shot and periodic heartbeat timers
                // before the replacement starts its own.
                Current.Dispose();
                Current = new OriginalTrackingService();
                TrackingEvents.Submit += Current.Submit;
            };

            // The switch handler is attached first, so the swap is available from the moment the
            // class is initialized. The generic service starts as the default.
            Current = new GenericTrackingService();
            TrackingEvents.Submit += Current.Submit;
        }

        /// <summary>
        /// THIS METHOD IS REQUIRED TO ENFORCE CLASS EAGER-LOADING
        /// </summary>
        public static void Initialize()
        {
        }

        /// <summary>
        /// Get (or set) the current instance of the tracking service.
        /// </summary>
        public static ITrackingService Current { get; private set; }

        //*******************************************************

        /// <summary>
        /// Wraps all generic tracker comcepts into a format which can be tracked (either actively or via anonymous APIs).
        /// </summary>
        private class GenericTrackingService : ITrackingService, IDisposable
        {
            /// <summary>
            /// Flag which indicates whether the resources held by this object have been destroyed.
            /// </summary>
            private bool _hasBeenDisposed;

            /// <summary>
            /// The timer which handles sending of the standard tracking hearteats to the server.
            /// </summary>
            private System.Threading.Timer _heartbeatTimer;

            /// <summary>
            /// Lock for _startHeartbeatTimerLock.
            /// </summary>
            private readonly object _startHeartbeatTimerLock;

            /// <summary>
            /// Tracking heartbeat must be sent within 60 mins of start time. This timer makes sure this happens. 
            /// </summary>
            private readonly System.Threading.Timer _forcefulHeartbeatStartTimer;

            /// <summary>
            /// Constructor
            /// </summary>
            public GenericTrackingService()
            {
                // The lock object must exist before the timer is created. The timer callback locks
                // on it and runs on a thread-pool thread as soon as the configured delay elapses,
                // which may be at once.
                _startHeartbeatTimerLock = new object();
                Trace.WriteLine("Instantiating GenericTrackingService...");
                // One-shot timer: the period is Infinite, so StartTrackingHeartbeats runs once
                // after the delay, unless it is called earlier and disposes this timer.
                _forcefulHeartbeatStartTimer = new Timer
                    (
                    StartTrackingHeartbeats,
                    null,
                    Settings.Default.TrackingServiceForcefulHeartbeatStartDelay,
                    System.Threading.Timeout.Infinite
                    );
            }

            /// <summary>
            /// Creates a new tracking entity based on the supplied tracking implementation, "enqueues" the result, and allows the relatyed framework piecej to process it.
            /// PLEASE NOTE: Syncrhonous execution can have serious performance implications.
            /// </summary>
            /// <param name="tracker">Must be an instance of an object which implements the Tracker interface.</param>
            public void Submit(ITracker tracker)
            {
                // Each submission runs on its own new thread, so callers never wait on reflection,
                // XML building or the queue. Every exception has to be caught inside, since an
                // unhandled exception on a thread ends the process. The threads run independently,
                // so queue order may differ from the order of Submit calls.
                new Thread(() =>
                {
                    try
                    {

                        //First, we check whether this category is allowed:
                        if (!CheckWhetherTrackingCategoryIsAllowed(tracker))
                        {
                            // A disallowed category is dropped silently and nothing is enqueued.
                            return;
                        }

                        int trackingCategoryId;
                        IDictionary<int, object> columnIdsAndValues;

                        GetTrackingCategoryIdAndColumnIdsAndValues(tracker, out trackingCategoryId, out columnIdsAndValues);

                        //We also add the activity tracker to the category entity for building purposes
                        CategoryEntity categoryEntity = BuildCategoryEntity(trackingCategoryId, columnIdsAndValues);

                        //Now we need to manually create the HeaderTracker, and convert it into a category entity:
                        ITracker headerTracker = GenerateHeaderTracker(false);

                        // The header travels with every regular message. Built with false, it
                        // carries the machine GUID.
                        int headerTrackingCategoryId;
                        IDictionary<int, object> headerColumnIdsAndValues;

                        GetTrackingCategoryIdAndColumnIdsAndValues
                            (
                            headerTracker,
                            out headerTrackingCategoryId,
                            out headerColumnIdsAndValues
                            );

                        CategoryEntity headerCategoryEntity = BuildCategoryEntity(headerTrackingCategoryId, headerColumnIdsAndValues);

                        // The order is fixed: tracked category first, header second. False lets
                        // the token GUID serve as device key when a token is initialized.
                        LogValueEntity logValueEntity = BuildLogValueEntity(new List<CategoryEntity> { categoryEntity, headerCategoryEntity }, false);

                        string xmlMessage = new TrackingEntity(logValueEntity).GetXmlString();

                        // Regular messages pass no token id and false; heartbeats pass a token id
                        // and true. Each item gets a fresh GUID as its id.
                        var transmissionMessageContainer = new TrackingClientMessageQueueItem(Settings.Default.TrackingServiceXmlLogType, null, Guid.NewGuid().ToString(), xmlMessage, false);

                        LoggingHelper.HttpMessageQueue(LoggingHelper.HttpMessageQueueFilePath).Enqueue(transmissionMessageContainer);
                    }
                    catch (QueueSizeLimitReachedException queueSizeLimitReachedException)
                    {
                        // When the queue is full the message is lost. For a debug message, its
                        // text and details go into the trace so the content survives there. The
                        // exact type test does not match subclasses of DebugMessageTracker.
                        Trace.TraceError(tracker.GetType().FullName + ": " + queueSizeLimitReachedException
                                         + (tracker.GetType() == typeof(DebugMessageTracker)
                                                ? ": " + (tracker as DebugMessageTracker).Message.Value + ": " +
                                                  (tracker as DebugMessageTracker).Details.Value
                                                : string.Empty));
                    }
                    catch (Exception exception)
                    {
                        // Any other failure, including a TrackingServiceException from a malformed
                        // tracker, is only traced, and the tracker is dropped.
                        Trace.TraceError(exception.ToString());
                    }
                }).Start();
            }

            /// <summary>
            /// Starts sending the tracking heartbeats, if that task is outstanding.
            /// </summary>
            /// <remarks>This mwthod is required if we need to forcefully cause heartbeat transmission. Example: lock-yo-pc which runs Wednesday noon.</remarks>
            /// <param name="state"></param>
            public void StartTrackingHeartbeats(object state)
            {
                // The lock serializes the one-shot timer callback with direct calls, so at most
                // one periodic timer is ever created. Passing true to SubmitHeartbeat skips the
                // threshold check, so each call here enqueues a heartbeat whenever the last one
                // was sent, unless the service is the entry assembly.
                lock (_startHeartbeatTimerLock)
                {
                    //Send the header, but only if the heartbeat hasn't been sent yet in the allowed period. We use literal TRUE so we don't ignore the HB threshhold.
                    SubmitHeartbeat(true);

                    // Disposing cancels a pending one-shot fire when this method is called early,
                    // so the start logic does not run again from the timer. Timer.Dispose may be
                    // called more than once.
                    if (_forcefulHeartbeatStartTimer != null)
                    {
                        _forcefulHeartbeatStartTimer.Dispose();
                    }
                    //Only begin the Timer if it hasn't been instantiated yet:
                    if (_heartbeatTimer == null)
                    {
                        // Only the first call creates the periodic timer; later calls still force
                        // a heartbeat but keep the existing schedule. The due time equals the
                        // period, so the first periodic tick comes one interval after start, and
                        // the forced heartbeat above covers time zero. Periodic ticks pass null
                        // state, so they obey the threshold.
                        _heartbeatTimer = new System.Threading.Timer
                            (
                            SubmitHeartbeat,
                            null,
                            Settings.Default.TrackingServiceHeartbeatTimerInterval,
                            Settings.Default.TrackingServiceHeartbeatTimerInterval
                            );
                    }
                }
            }

            /// <summary>
            /// Submits a header tracker to the heartbeat queue.
            /// </summary>
            /// <param name="state">Can be null, or true/false.</param>
            private void SubmitHeartbeat(object state)
            {
                new Thread(() =>
                {
                    try
                    {
                        // In the service process no heartbeat is sent at all, not even a forced
                        // one, and the last-sent time stays unchanged.
                        if (ServiceHelper.IsIdvaultServiceTheEntryAssembly == true)
                        {
                            return;
                        }

                        // Only a boxed true forces sending. Null from the periodic timer and false
                        // both apply the threshold.
                        var forceout = state != null && state is bool && (bool)state;

                        // if havne't met our threshold, forceout
                        if (!forceout)
                        {
                            // With a threshold of 60 minutes, a heartbeat last sent 45 minutes ago
                            // is skipped, and one last sent 61 minutes ago is followed by a new
                            // one.
                            if (
                                (DateTime.Now - Settings.Default.TrackingServiceLastTimeHeartbeatWasSent).TotalMinutes
                                < Settings.Default.TrackingServiceHeartbeatThresholdInMinutes)
                            {
                                return;
                            }
                        }

                        //If we've gotten here, it means the OriginalTrackingService did not send it within the past x hours. So we go ahead and send it anyway, then update the date/time of the last heartbeat.
                        Settings.Default.TrackingServiceLastTimeHeartbeatWasSent = DateTime.Now;
                        // The timestamp is saved before the heartbeat is built and enqueued. A
                        // later failure in this thread still counts as a sent heartbeat, and the
                        // next attempt waits a full threshold. Saving it also keeps the threshold
                        // across process restarts.
                        Settings.Default.Save();

                        // The settings placeholder is used when no token is initialized. The token
                        // id goes only on the queue item; the heartbeat XML uses the machine GUID
                        // as device key, since BuildLogValueEntity gets true.
                        string tokenId = Settings.Default.TrackingServiceHeartbeatTokenIdNotAvailableValue;
                        if (TokenModel.TokenManager.TokenManager.Instance != null && TokenModel.TokenManager.TokenManager.Instance.IDVaultToken != null && TokenModel.TokenManager.TokenManager.Instance.IDVaultToken.IsTokenInitialized())
                        {
                            //PLEASE NOTE: We use a different use case for grabbing the Token GUID. This is because the use case here is a lot lighter than the TokenGuid() method fire.
                            // Major speed gains are perceived.
                            tokenId = TokenModel.TokenManager.TokenManager.Instance.TokenGuid.ToString();
                        }

                        //Now we need to manually create the HeaderTracker, and convert it into a category entity:
                        ITracker headerTracker = GenerateHeaderTracker(true);

                        int headerTrackingCategoryId;
                        IDictionary<int, object> headerColumnIdsAndValues;

                        GetTrackingCategoryIdAndColumnIdsAndValues
                            (
                            headerTracker,
                            out headerTrackingCategoryId,
                            out headerColumnIdsAndValues
                            );

                        CategoryEntity headerCategoryEntity = BuildCategoryEntity(headerTrackingCategoryId, headerColumnIdsAndValues);

                        //Don't forget: ALL heartbeats are null-tokenized:
                        string xmlMessage = new TrackingEntity(BuildLogValueEntity(new List<CategoryEntity> { headerCategoryEntity }, true)).GetXmlString();

                        //Finally, we enqueue this item:
                        var transmissionMessageContainer = new TrackingClientMessageQueueItem
                            (
                            Settings.Default.TrackingServiceXmlLogType,
                            tokenId,
                            Guid.NewGuid().ToString(),
                            xmlMessage,
                            true
                            );

                        LoggingHelper.HttpMessageQueue(LoggingHelper.HttpMessageQueueFilePath).Enqueue(transmissionMessageContainer);
                    }
                    catch (Exception exception)
                    {
                        Trace.TraceError(exception.ToString());
                    }
                    // A return inside the try leaves the thread's lambda. So this line is reached
                    // only after an enqueue or after a caught exception, never after the
                    // entry-assembly or threshold early exits.
                    Trace.WriteLine("Finished SubmitHeartbeat...");
                }).Start();
            }

            /// <summary>
            /// Checks whether the tracking category of the supplied tracker is an allowed category.
            /// </summary>
            /// <param name="tracker">The tracker to check.</param>
            /// <returns>True if the category is allowed (we want to track it), false otherwise.</returns>
            /// <exception cref="TrackingServiceException">Thrown when tracker type name is invalid.</exception>
            private static bool CheckWhetherTrackingCategoryIsAllowed(ITracker tracker)
            {
                Type trackerType = tracker.GetType();

                string trackerName;

                try
                {
                    // The tracker name is the type name cut before the first occurrence of the
                    // configured suffix. If the suffix were "Tracker", DebugMessageTracker would
                    // give DebugMessage. A type name without the suffix makes IndexOf return -1
                    // and Substring throw ArgumentOutOfRangeException, an ArgumentException that
                    // is caught below.
                    trackerName = trackerType.Name.Substring(0, trackerType.Name.IndexOf(Settings.Default.TrackingServiceTrackerTypeNameSuffix, StringComparison.Ordinal));
                }
                catch (ArgumentException exception)
                {
                    throw new TrackingServiceException(trackerType.FullName + Resources.TrackingServiceInvalidTrackerTypeNameMessage, exception);
                }

                //NOTE: DebugMessages are special; we always want to track them
                if (trackerName == Settings.Default.TrackingServiceDebugMessageTrackerName)
                {
                    // Debug messages bypass the category filter; every other name is decided by
                    // the handlers of the tracking events.
                    return true;
                }

                //Ok, now we're ready to check if we wanna track the tracker!
                return TrackingEvents.FireCheckWhetherTrackingCategoryIsAllowed(trackerName);
            }

            /// <summary>
            /// Fetches the supplied tracker parameters.
            /// </summary>
            /// <param name="tracker">The tracker to check.</param>
            /// <param name="trackingCategoryId">The tracking category ID of the supplied tracker.</param>
            /// <param name="columnIdsAndValues">Dictionary of column IDs and values for the supplied tracker.</param>
            /// <exception cref="TrackingServiceException">Thrown when supplied tracker fails reflection logic.</exception>
            private static void GetTrackingCategoryIdAndColumnIdsAndValues(ITracker tracker, out int trackingCategoryId, out IDictionary<int, object> columnIdsAndValues)
            {
                Type trackerType = tracker.GetType();

                // -1 is only a placeholder. If no category id property is found the method throws,
                // so callers never receive it.
                trackingCategoryId = -1;
                columnIdsAndValues = new Dictionary<int, object>();

                var foundTrackingCategoryId = false;

                try
                {
                    //We reflect the concrete implementation of the tracker to determine the tracking category ID and column IDs + values:
                    PropertyInfo[] properties = trackerType.GetProperties();

                    foreach (PropertyInfo property in properties)
                    {
                        // Only a public property with the configured name and exact type int
                        // counts, and the first match wins.
                        if (property.Name != Settings.Default.TrackingCategoryIdPropertyName || property.PropertyType != typeof(int))
                        {
                            continue;
                        }

                        foundTrackingCategoryId = true;

                        trackingCategoryId = (int) property.GetValue(tracker, null);

                        break;
                    }

                    if (!foundTrackingCategoryId)
                    {
                        throw new TrackingServiceException(trackerType.FullName + Resources.TrackingServiceTrackingCategoryIdNotFoundMessage);
                    }

                    // Columns are public fields whose type is a constructed TrackingColumn<T>.
                    // Properties of that type and all other fields are ignored.
                    FieldInfo[] fields = trackerType.GetFields();

                    foreach (FieldInfo field in fields)
                    {
                        //We don't treat the tracking category as a tracking column
                        if (!field.FieldType.IsGenericType || field.FieldType.GetGenericTypeDefinition() != typeof(TrackingColumn<>))
                        {
                            continue;
                        }

                        int? columnId = null;
                        object columnValue = null;
                        var foundColumnValue = false;

                        //We can reflect this field; it's the right type
                        PropertyInfo[] columnProperties = field.FieldType.GetProperties();

                        // A column field left null makes the reflective read throw
                        // TargetException. That surfaces as a TrackingServiceException and drops
                        // the whole tracker.
                        foreach (PropertyInfo columnProperty in columnProperties)
                        {
                            if (columnProperty.PropertyType == typeof(int) && columnProperty.Name == Settings.Default.TrackingColumnIdPropertyName)
                            {
                                columnId = (int) columnProperty.GetValue(field.GetValue(tracker), null);
                            }
                            else if (columnProperty.Name == Settings.Default.TrackingColumnValuePropertyName)
                            {
                                columnValue = columnProperty.GetValue(field.GetValue(tracker), null);
                                foundColumnValue = true;
                            }
                        }

                        //We don't add the "Software Version" column, because it appears in the HeaderTracker:
                        if (columnId.HasValue && columnId.Value == Settings.Default.TrackingSoftwareVersionCategoryId && !(tracker is HeaderTracker))
                        {
                            // The software version column is sent only from the HeaderTracker, so
                            // a message never carries it twice. This check runs before the
                            // validity check, so such a column is skipped even when its value
                            // property is missing.
                            continue;
                        }

                        // Both an int id property and a value property must exist. A value that
                        // exists but is null is valid.
                        if (!columnId.HasValue || !foundColumnValue)
                        {
                            throw new TrackingServiceException(trackerType.FullName + Resources.TrackingServiceInvalidTrackingColumnData);
                        }

                        //We'd like strings to be cleaned for illegal XML characters:
                        if (columnValue != null)
                        {
                            if (columnValue is string)
                            {
                                columnValue = (columnValue as string).RemoveInvalidXmlChars();
                            }
                            // Null values are omitted rather than sent empty. A duplicate column
                            // id makes Add throw ArgumentException, which is wrapped below, so the
                            // tracker is rejected.
                            columnIdsAndValues.Add(columnId.Value, columnValue);
                        }
                    }
                }
                catch (InvalidOperationException invalidOperationException)
                {
                    //The trackerType has no parameterless constructor
                    throw new TrackingServiceException(
                        trackerType.FullName + Resources.TrackingServiceErrorWhileParsingTracker,
                        invalidOperationException);
                }
                catch (NotSupportedException notSupportedException)
                {
                    //The trackerType is an open generic type - which we don't expect to ever be the case
                    throw new TrackingServiceException(trackerType.FullName + Resources.TrackingServiceErrorWhileParsingTracker,
                                                       notSupportedException);
                }
                catch (ArgumentException argumentException)
                {
                    //The tracker object is not an instance of trackerType
                    //OR, the method's parameter type is incorrect
                    throw new TrackingServiceException(trackerType.FullName + Resources.TrackingServiceErrorWhileParsingTracker,
                                                       argumentException);
                }
                catch (TargetException targetException)
                {
                    //Type of logic for non-static methods is wrong
                    throw new TrackingServiceException(trackerType.FullName + Resources.TrackingServiceErrorWhileParsingTracker, targetException);
                }
                catch (TargetInvocationException targetInvocationException)
                {
                    //- The Value property for a tracking column variable is not readable
                    //- A tracking category's ID is not readable
                    throw new TrackingServiceException(trackerType.FullName + Resources.TrackingServiceErrorWhileParsingTracker, targetInvocationException);
                }
                catch (TargetParameterCountException targetParameterCountException)
                {
                    //Wrong number of parameters for a method - which we don't expect to ever be the case
                    throw new TrackingServiceException(trackerType.FullName + Resources.TrackingServiceErrorWhileParsingTracker, targetParameterCountException);
                }
                catch (FieldAccessException fieldAccessException)
                {
                    //Implementing tracker has field that can't be accessed - which we don't expect to ever be the case
                    throw new TrackingServiceException(trackerType.FullName + Resources.TrackingServiceErrorWhileParsingTracker, fieldAccessException);
                }
                catch (MethodAccessException methodAccessException)
                {
                    //The caller doesn't have permission to execute the method - which we don't expect to ever be the case
                    throw new TrackingServiceException(trackerType.FullName + Resources.TrackingServiceErrorWhileParsingTracker, methodAccessException);
                }
            }

            /// <summary>
            /// Builds a new CategoryEntity object from supplied arguments.
            /// </summary>
            /// <param name="trackingCategoryId">The tracking category ID for the CategoryEntity object.</param>
            /// <param name="columnIdsAndValues">The column IDs and values for the CategoryEntity object.</param>
            /// <returns>The created CategoryEntity object.</returns>
            private static CategoryEntity BuildCategoryEntity(int trackingCategoryId, IDictionary<int, object> columnIdsAndValues)
            {
                // One LogValue per column, in the dictionary's enumeration order. Nulls were left
                // out when collecting, so ToString has a value to call on.
                var logValueArray = new LogValue[columnIdsAndValues.Count];

                int i = 0;
                foreach (KeyValuePair<int, object> kvp in columnIdsAndValues)
                {
                    var newLogValue = new LogValue
                    {
                        ColumnId = kvp.Key,
                        TrackValue = kvp.Value.ToString()
                    };

                    logValueArray[i] = newLogValue;
                    i++;
                }

                return new CategoryEntity
                {
                    CategoryId = trackingCategoryId,
                    LogValueList = logValueArray
                };
            }

            /// <summary>
            /// Builds a new LogValueEntity object from supplied arguments.
            /// </summary>
            /// <param name="categoryEntities">The list of categorieis for this log entity to include.</param>
            /// <param name="isHeartbeat">Inidcates whether this is a heartbeat tracker.</param>
            /// <returns></returns>
            private static LogValueEntity BuildLogValueEntity(List<CategoryEntity> categoryEntities, bool isHeartbeat)
            {
                string deviceKey;
                int deviceKeyTypeId;

                // Heartbeats always use the machine GUID. Other messages use the token GUID only
                // when a token is initialized. The type id tells the receiver which kind of key it
                // gets.
                if (!isHeartbeat && TokenModel.TokenManager.TokenManager.Instance != null && TokenModel.TokenManager.TokenManager.Instance.IDVaultToken != null && TokenModel.TokenManager.TokenManager.Instance.IDVaultToken.IsTokenInitialized())
                {
                    deviceKey = TokenModel.TokenManager.TokenManager.Instance.TokenGuid.ToString();
                    deviceKeyTypeId = Settings.Default.TrackingServiceTokenDeviceKeyTypeId;
                }
                else
                {
                    deviceKey = TrackingIDs.GetMachineGUID();
                    deviceKeyTypeId = Settings.Default.TrackingServiceMachineGuidDeviceKeyTypeId;
                }

                // Only the Starter result maps to the netbook id; any other result yields the PC
                // id.
                int deviceTypeId = Versions.GetWindows7Version() == Win7VersioType.Starter ? Settings.Default.TrackingServiceNetbookDeviceTypeId : Settings.Default.TrackingServicePcDeviceTypeId;

                var logValueEntity = new LogValueEntity
                {
                    DeviceKeyTypeId = deviceKeyTypeId,
                    DeviceKey = deviceKey,
                    DeviceTypeId = deviceTypeId,
                    PartnerId = Partners.PartnerId.FireGet(),
                    CategoryList = new CategoryEntity[categoryEntities.Count],
                };

                // The array keeps the caller's list order.
                for (int i = 0; i < categoryEntities.Count; i++)
                {
                    logValueEntity.CategoryList[i] = categoryEntities[i];
                }

                return logValueEntity;
            }

            /// <summary>
            /// Builds a header tracker (complete with a tracking header) based on current machine status
            /// </summary>
            /// <param name="isHeartbeat">Set to true if this is a heartbeat tracker; false otherwise.</param>
            /// <returns></returns>
            private static ITracker GenerateHeaderTracker(bool isHeartbeat)
            {
                // The entry assembly's version is reported, that is the hosting executable, not
                // this library.
                string softwareVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();

                // Five parts joined by the configured separator: OS version, total memory, latest
                // .NET version, default browser version and all browser versions.
                string machineInfo = Versions.GetShortOSVersion() + Settings.Default.TrackingServiceMachineInfoSeparatorChar +
                          Misc.GetTotalMemory() + Settings.Default.TrackingServiceMachineInfoSeparatorChar +
                          NetVersion.GetLatestDotNetVersion() + Settings.Default.TrackingServiceMachineInfoSeparatorChar +
                          Browser.BrowserLauncher.GetBrowserVersionShort() + Settings.Default.TrackingServiceMachineInfoSeparatorChar +
                          Browser.BrowserLauncher.GetAllBrowserVersionsShort();

                if (isHeartbeat)
                {
                    // A heartbeat header carries no machine GUID; a regular header does.
                    return new HeaderTracker(softwareVersion, null, machineInfo);
                }
                return new HeaderTracker(softwareVersion, TrackingIDs.GetMachineGUID(), machineInfo);
            }

            /// <summary>
            /// Disposes the current object
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Disposes the current object.
            /// </summary>
            /// <param name="shouldManagedResourcesBeFreed"></param>
            private void Dispose(bool shouldManagedResourcesBeFreed)
            {
                // The flag makes repeated Dispose calls do nothing.
                if (!_hasBeenDisposed)
                {
                    if (shouldManagedResourcesBeFreed)
                    {
                        // Disposing the timers stops future callbacks. A callback already running
                        // or queued may still complete.
                        if (_forcefulHeartbeatStartTimer != null)
                        {
                            _forcefulHeartbeatStartTimer.Dispose();
                        }

                        if (_heartbeatTimer != null)
                        {
                            _heartbeatTimer.Dispose();
                        }
                    }
                    _hasBeenDisposed = true;
                }
            }
        }

        /// <summary>
        /// Wraps all "original" tracker comcepts into a format which can be tracked (either actively or via anonymous APIs).
        /// </summary>
        private class OriginalTrackingService : ITrackingService, IDisposable
        {
            /// <summary>
            /// Flag which indicates whether the resources held by this object have been destroyed.
            /// </summary>
            private bool _hasBeenDisposed;

            /// <summary>
            /// Responsible for sending certain trackers directly; in reality this is just a container for <see cref="GenericTrackingService"/> items.
            /// </summary>
            private GenericTrackingService _genericTrackingService;

            /// <summary>
            /// Creates the generic tracking service, if the current partner uses it.
            /// </summary>
            public OriginalTrackingService()
            {
                Trace.WriteLine("In OriginalTrackingService -> about to instantiate GenericTrackingService -> EventDelegates.Partners.PartnerId.FireGet(): " + Partners.PartnerId.FireGet());
                // The generic service, and with it every heartbeat, exists only for this one
                // partner id. For other partners, StartTrackingHeartbeats does nothing.
                if (Partners.PartnerId.FireGet() == 21)
                {
                    _genericTrackingService = new GenericTrackingService();
                }
            }

            /// <summary>
            /// Performs actual action of sending out a tracking entity.
            /// PLEASE NOTE: since this is async, if the tracker needs a token, by the time the tracker gets processed the token may not be available.
            /// </summary>
            /// <param name="tracker">The tracker to submit.</param>
            public void Submit(ITracker tracker)
            {
                new Thread(() =>
                {
                    try
                    {
                        Type trackerType = tracker.GetType();

                        string trackerName;
                        try
                        {
                            // Same name derivation as in the generic service, with the same
                            // exception when the suffix is missing.
                            trackerName = trackerType.Name.Substring(0, trackerType.Name.IndexOf(Settings.Default.TrackingServiceTrackerTypeNameSuffix, StringComparison.Ordinal));
                        }
                        catch (ArgumentException exception)
                        {
                            throw new TrackingServiceException(trackerType.FullName + Resources.TrackingServiceInvalidTrackerTypeNameMessage, exception);
                        }

                        //NOTE: DebugMessages are special; we always want to track them
                        if (trackerName != Settings.Default.TrackingServiceDebugMessageTrackerName)
                        {
                            //Ok, now we're ready to check if we wanna track the tracker!
                            if (!TrackingEvents.FireCheckWhetherTrackingCategoryIsAllowed(trackerName))
                            {
                                return;
                            }
                        }

                        Guid? tokenGuid = null;

                        // Unlike the generic service, this takes the token GUID as soon as a token
                        // object exists, without checking IsTokenInitialized.
                        if (TokenModel.TokenManager.TokenManager.Instance != null && TokenModel.TokenManager.TokenManager.Instance.IDVaultToken != null)
                        {
                            tokenGuid = TokenModel.TokenManager.TokenManager.Instance.TokenGuid;
                        }

                        //Woohoo - it's time to send out an old style tracker!
                        try
                        {
                            // Dispatch compares the tracker name with the enum names, and each
                            // branch casts to its concrete type. A type whose name matches but
                            // whose class differs throws InvalidCastException, reported below.
                            // Names not listed are handed to the generic service, which checks the
                            // category again and posts on another thread.
                            if (trackerName == OriginalTrackingCategory.ServicePanelActivity.ToString())
                            {
                                // These two columns are read by field name through reflection, and
                                // the casts expect their values to be strings.
                                LoggingHelper.LogServicePanelActivity(tokenGuid.Value, (string)GetTrackingColumnValueForFieldName(tracker, Resources.ServicePanelServiceNameFieldName), (string)GetTrackingColumnValueForFieldName(tracker, Resources.ServicePanelActivityCodeFieldName));
                            }
                            else if (trackerName == OriginalTrackingCategory.NortonToolbarPrompt.ToString())
                            {
                                LoggingHelper.LogNortonToolbarPrompt((bool)GetTrackingColumnValueForFieldName(tracker, Settings.Default.NortonToolbarPromptResponseFieldName));
                            }
                            else if (trackerName == OriginalTrackingCategory.ClientRestart.ToString())
                            {
                                LoggingHelper.LogClientRestart(tokenGuid.Value, ((ClientRestartTracker)tracker).WasClientRestarted.Value);
                            }
                            else if (trackerName == OriginalTrackingCategory.PinActivity.ToString())
                            {
                                LoggingHelper.LogPINActivity(tokenGuid.Value);
                            }
                            else if (trackerName == OriginalTrackingCategory.ServiceState.ToString())
                            {
                                LoggingHelper.LogServiceState(tokenGuid.Value, ((ServiceStateTracker)tracker).ServiceName.Value, ((ServiceStateTracker)tracker).ServiceState.Value);
                            }
                            else if (trackerName == OriginalTrackingCategory.RegisterEmail.ToString())
                            {
                                LoggingHelper.LogRegisterEmail(tokenGuid.Value, ((RegisterEmailTracker)tracker).ReferenceId.Value);
                            }
                            else if (trackerName == OriginalTrackingCategory.TokenInsert.ToString())
                            {
                                LoggingHelper.LogTokenInsertMessage(tokenGuid.Value,
                                    ((TokenInsertTracker)tracker).TokenDescription.Value,
                                    ((TokenInsertTracker)tracker).TokenPartner.Value,
                                    ((TokenInsertTracker)tracker).ProductType.Value,
                                    ((TokenInsertTracker)tracker).UtcExpirationDate.Value,
                                    ((TokenInsertTracker)tracker).SoftwareVersion.Value,
                                    ((TokenInsertTracker)tracker).TnCount.Value,
                                    ((TokenInsertTracker)tracker).NonTnCount.Value,
                                    ((TokenInsertTracker)tracker).CreditCardCount.Value);
                            }
                            else if (trackerName == OriginalTrackingCategory.TokenAction.ToString())
                            {
                                LoggingHelper.LogTokenAction(tokenGuid.Value.ToString(),
                                                             ((TokenActionTracker)tracker).TnCount.Value,
                                                             ((TokenActionTracker)tracker).NonTnCount.Value,
                                                             ((TokenActionTracker)tracker).CreditCardCount.Value,
                                                             ((TokenActionTracker)tracker).Hash.Value);
                            }
                            else if (trackerName == OriginalTrackingCategory.TokenPartner.ToString())
                            {
                                LoggingHelper.LogTokenPartnerTracking(tokenGuid.Value.ToString(), ((TokenPartnerTracker)tracker).TokenCode.Value);
                            }
                            else if (trackerName == OriginalTrackingCategory.ScanAccounts.ToString())
                            {
                                LoggingHelper.LogScanAccounts(tokenGuid.Value.ToString(),
                                                              ((ScanAccountsTracker)tracker).TnCount.Value,
                                                              ((ScanAccountsTracker)tracker).NonTnCount.Value,
                                                              ((ScanAccountsTracker)tracker).ScanAccounts.Value);
                            }
                            else if (trackerName == OriginalTrackingCategory.OpenEvent.ToString())
                            {
                                LoggingHelper.LogOpenEvent(tokenGuid.Value, ((OpenEventTracker)tracker).AccountId.Value, ((OpenEventTracker)tracker).DatabaseVersion.Value);
                            }
                            else if (trackerName == OriginalTrackingCategory.AnonymousOpenEvent.ToString())
                            {
                                LoggingHelper.LogAnonymousOpenEvent(((AnonymousOpenEventTracker)tracker).Url.Value, ((AnonymousOpenEventTracker)tracker).Domain.Value);
                            }
                            else if (trackerName == OriginalTrackingCategory.SoftwareVersion.ToString())
                            {
                                LoggingHelper.LogSoftwareVersionEvent(((SoftwareVersionTracker)tracker).SoftwareVersion.Value);
                            }
                            else if (trackerName == OriginalTrackingCategory.CreditCardUsage.ToString())
                            {
                                LoggingHelper.LogCreditCardUsage(tokenGuid.Value, ((CreditCardUsageTracker)tracker).FillType.Value);
                            }
                            else if (trackerName == OriginalTrackingCategory.ProductFeatureUsage.ToString())
                            {
                                LoggingHelper.LogProductFeatureUsage(tokenGuid.Value, ((ProductFeatureUsageTracker)tracker).ProductFeature.Value);
                            }
                            else if (trackerName == OriginalTrackingCategory.RenewOrUpgradePathSource.ToString())
                            {
                                LoggingHelper.LogRenewOrUpgradePathSource(((RenewOrUpgradePathSourceTracker)tracker).UpgradeOrRenewPathSource.Value);
                            }
                            else if (trackerName == OriginalTrackingCategory.DisplayedProductMessage.ToString())
                            {
                                LoggingHelper.LogDisplayedProductMessage(tokenGuid.Value, ((DisplayedProductMessageTracker)tracker).MessageDestination.Value, ((DisplayedProductMessageTracker)tracker).MessageUrl.Value);
                            }
                            else if (trackerName == OriginalTrackingCategory.FraudEvent.ToString())
                            {
                                LoggingHelper.LogFraudEvent(((FraudEventTracker)tracker).FraudType.Value, ((FraudEventTracker)tracker).DatabaseVersion.Value, ((FraudEventTracker)tracker).DatabaseId.Value, ((FraudEventTracker)tracker).Details.Value, ((FraudEventTracker)tracker).WarningMessage.Value);
                            }
                            else if (trackerName == OriginalTrackingCategory.BackupEvent.ToString())
                            {
                                LoggingHelper.LogBackupEvent(tokenGuid.Value, ((BackupEventTracker)tracker).DestinationToken.Value);
                            }
                            else if (trackerName == OriginalTrackingCategory.DebugMessage.ToString())
                            {
                                LoggingHelper.LogDebugMessage(((DebugMessageTracker)tracker).LogLevelType.Value, ((DebugMessageTracker)tracker).Category.Value,
                                                    ((DebugMessageTracker)tracker).Message.Value, ((DebugMessageTracker)tracker).Details.Value,
                                                    ((DebugMessageTracker)tracker).DatabaseId.Value, ((DebugMessageTracker)tracker).MessageIdShownToUser.Value);
                            }
                            else if (trackerName == OriginalTrackingCategory.PsrData.ToString())
                            {
                                LoggingHelper.LogPSRData(((PsrDataTracker)tracker).LogLevelType.Value, ((PsrDataTracker)tracker).Category.Value,
                                     ((PsrDataTracker)tracker).Message.Value, ((PsrDataTracker)tracker).Details.Value,
                                     ((PsrDataTracker)tracker).DatabaseId.Value, ((PsrDataTracker)tracker).BrowserVersion.Value,
                                     ((PsrDataTracker)tracker).Url.Value, ((PsrDataTracker)tracker).ErrorInfo.Value,
                                     ((PsrDataTracker)tracker).AdditionalInfo.Value);
                            }
                            else if (trackerName == OriginalTrackingCategory.Uninstall.ToString())
                            {
                                // Uninstall ignores the tracker's columns and reads the token GUID
                                // from file rather than from the token manager.
                                LoggingHelper.LogUninstallIDVault(TrackingIDs.GetMachineGUID(), TokenModel.TokenSimulator.Utils.GetTokenGuidFromFile());
                            }
                            else if (trackerName == OriginalTrackingCategory.DnsSecAction.ToString())
                            {
                                LoggingHelper.LogDnssecAction(((DnsSecActionTracker)tracker).IsDnsSecOn.Value,
                                                    ((DnsSecActionTracker)tracker).Source.Value,
                                                    ((DnsSecActionTracker)tracker).Cause.Value);
                            }
                            else if (trackerName == OriginalTrackingCategory.DnsServerInfo.ToString())
                            {
                                LoggingHelper.LogDnsServerInfo(((DnsServerInfoTracker)tracker).DnsServerIpsFromWindows.Value,
                                                    ((DnsServerInfoTracker)tracker).ActualDnsServerIps.Value,
                                                    ((DnsServerInfoTracker)tracker).ActualDomain.Value,
                                                    ((DnsServerInfoTracker)tracker).GatewayIpsFromWindows.Value);
                            }
                            else
                            {
                                //This is a new tracker, which should be sent via the new tracking service framework
                                _genericTrackingService.Submit(tracker);
                            }
                        }
                        catch (InvalidOperationException invalidOperationException)
                        {
                            // Branches that read tokenGuid.Value throw InvalidOperationException
                            // when no token was available. That is reported as a
                            // token-not-available failure.
                            throw new TrackingServiceException(trackerType.FullName + Resources.TrackingServiceTokenGuidNotAvailable,
                                                               invalidOperationException);
                        }
                        catch (InvalidCastException invalidCastException)
                        {
                            throw new TrackingServiceException(trackerType.FullName +
                                                               Resources.TrackingServiceInvalidCastExceptionForOriginalTrackingServiceMessage,
                                                               invalidCastException);
                        }
                    }
                    catch (Exception exception)
                    {
                        // The outer catch only traces, so no exception, including the ones
                        // rethrown above, escapes the thread.
                        Trace.TraceError(exception.ToString());
                    }
                }).Start();
            }

            /// <summary>
            /// Starts the heartbeats of the generic tracking service, if there is one.
            /// </summary>
            /// <param name="state"></param>
            public void StartTrackingHeartbeats(object state)
            {
                Trace.WriteLine("In OriginalTrackingService -> StartTrackingHeartbeats()");
                if (_genericTrackingService != null)
                {
                    // The generic service ignores its state argument, so passing null changes
                    // nothing.
                    _genericTrackingService.StartTrackingHeartbeats(null);
                }
            }

            /// <summary>
            /// Gets the column value for a supplied field name.
            /// </summary>
            /// <param name="tracker">The tracker to check.</param>
            /// <param name="fieldName">The field name parameter.</param>
            /// <returns>The value for the supplied field name.</returns>
            private static object GetTrackingColumnValueForFieldName(ITracker tracker, string fieldName)
            {
                Type trackerType = tracker.GetType();

                // The field must be public; the column object's value property is then read by the
                // configured name.
                var trackingColumn = trackerType.GetField(fieldName).GetValue(tracker);

                return trackingColumn.GetType().GetProperty(Settings.Default.TrackingColumnValuePropertyName).GetValue(trackingColumn, null);
            }

            /// <summary>
            /// Disposes the current object.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool shouldManagedResourcesBeFreed)
            {
                if (!_hasBeenDisposed)
                {
                    _hasBeenDisposed = true;
                }
            }
        }
    }
}

// Stand-in for the Discord Game SDK's C# binding, which no package registry serves. It holds only
// the members that MainWindow calls: it keeps the activity it is given and runs the queued result
// callbacks from RunCallbacks, as the SDK does, but it talks to no Discord client.
using System;
using System.Collections.Generic;

namespace Discord
{
    public enum Result { Ok = 0 }

    public enum CreateFlags { Default = 0, NoRequireDiscord = 1 }

    public enum LogLevel { Error = 1, Warn, Info, Debug }

    public enum ActivityType { Playing = 0 }

    public class ResultException : Exception
    {
        public readonly Result Result;

        public ResultException(Result result) : base(result.ToString())
        {
            Result = result;
        }
    }

    public class ActivityAssets
    {
        public string LargeImage;
        public string LargeText;
        public string SmallImage;
        public string SmallText;
    }

    public class Activity
    {
        public ActivityType Type;
        public bool Instance;
        public string Details;
        public string State;
        public ActivityAssets Assets = new ActivityAssets();
    }

    public class Discord : IDisposable
    {
        public delegate void SetLogHookHandler(LogLevel level, string message);

        private readonly Queue<Action> _callbacks = new Queue<Action>();
        private readonly ActivityManager _activityManager;
        private SetLogHookHandler _logHook;
        private LogLevel _minLevel;

        public Discord(long clientId, ulong flags)
        {
            _activityManager = new ActivityManager(this);
        }

        public void SetLogHook(LogLevel minLevel, SetLogHookHandler callback)
        {
            _minLevel = minLevel;
            _logHook = callback;
        }

        public ActivityManager GetActivityManager()
        {
            return _activityManager;
        }

        /// <summary>
        /// Runs, on the calling thread, every callback queued since the last call.
        /// </summary>
        public void RunCallbacks()
        {
            while (true)
            {
                Action callback;
                lock (_callbacks)
                {
                    if (_callbacks.Count == 0)
                        return;
                    callback = _callbacks.Dequeue();
                }
                callback();
            }
        }

        public void Dispose()
        {
            lock (_callbacks)
                _callbacks.Clear();
        }

        internal void Queue(LogLevel level, string message, Action callback)
        {
            lock (_callbacks)
            {
                if (_logHook != null && level <= _minLevel)
                    _callbacks.Enqueue(() => _logHook(level, message));
                _callbacks.Enqueue(callback);
            }
        }
    }

    public class ActivityManager
    {
        public delegate void UpdateActivityHandler(Result result);
        public delegate void ClearActivityHandler(Result result);

        private readonly Discord _discord;

        /// <summary>
        /// The activity last set, or null once cleared.
        /// </summary>
        public Activity Activity { get; private set; }

        internal ActivityManager(Discord discord)
        {
            _discord = discord;
        }

        public void UpdateActivity(Activity activity, UpdateActivityHandler callback)
        {
            Activity = activity;
            _discord.Queue(LogLevel.Debug, "activity set: " + activity.State, () => callback(Result.Ok));
        }

        public void ClearActivity(ClearActivityHandler callback)
        {
            Activity = null;
            _discord.Queue(LogLevel.Debug, "activity cleared", () => callback(Result.Ok));
        }
    }
}

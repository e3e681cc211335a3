// Stand-in for the platform runtime's common services (VALRELIO.Runtime.Common, .Core): the base
// exception, trace logging, the cache factory, the session data context and the system settings.
// Only the members that the authorization library calls.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Threading;

namespace VALRELIO.Runtime.Common
{
    /// <summary>
    /// Base of the platform's coded exceptions; the message is the prefix, the code and the parameters.
    /// </summary>
    public class VALRELIOException : Exception
    {
        private readonly string code;
        private readonly object[] parameters;

        public VALRELIOException(string code, object[] parameters)
        {
            this.code = code;
            this.parameters = parameters;
        }

        public virtual string AssemblyName { get; set; }

        protected virtual string ErrorCodePrefix
        {
            get { return "VALRELIO"; }
        }

        public override string Message
        {
            get
            {
                string message = ErrorCodePrefix + "." + code;
                if (parameters != null && parameters.Length > 0)
                    message += ": " + string.Join(", ", parameters);
                return message;
            }
        }
    }
}

namespace VALRELIO.Runtime.Common.Logging
{
    public enum LogLevel
    {
        Trace
    }

    public delegate void LogMessage(string format, params object[] args);

    public delegate void LogCallback(LogMessage m);

    public interface IGTPLog
    {
        void WriteTraceLog(LogLevel level, string message);
        long BeginWriteTraceLog(LogLevel level, string message);
        long BeginWriteTraceLog(LogLevel level, LogCallback callback);
        void EndWriteTraceLog(long tracking, LogLevel level, LogCallback callback);
    }

    public static class VALRELIOLogManager
    {
        public static IGTPLog GetLogger<T>()
        {
            return new TraceLog(typeof(T).FullName);
        }

        /// <summary>
        /// Writes to System.Diagnostics.Trace; a begun entry and its end share one tracking number.
        /// </summary>
        private class TraceLog : IGTPLog
        {
            private static long lastTracking;
            private readonly string category;

            internal TraceLog(string category)
            {
                this.category = category;
            }

            public void WriteTraceLog(LogLevel level, string message)
            {
                Trace.WriteLine(message, level + " " + category);
            }

            public long BeginWriteTraceLog(LogLevel level, string message)
            {
                long tracking = Interlocked.Increment(ref lastTracking);
                WriteTraceLog(level, "[" + tracking + "] " + message);
                return tracking;
            }

            public long BeginWriteTraceLog(LogLevel level, LogCallback callback)
            {
                long tracking = Interlocked.Increment(ref lastTracking);
                EndWriteTraceLog(tracking, level, callback);
                return tracking;
            }

            /// <summary>
            /// Writes the callback's message under the tracking number, as BeginWriteTraceLog does.
            /// </summary>
            public void EndWriteTraceLog(long tracking, LogLevel level, LogCallback callback)
            {
                callback((format, args) => WriteTraceLog(level, "[" + tracking + "] " + string.Format(format, args)));
            }
        }
    }
}

namespace VALRELIO.Runtime.Common.Cache
{
    public interface ICache
    {
    }

    public static class CacheFactory
    {
        private static readonly ICache instance = new MemoryCache();

        public static ICache GetInstance()
        {
            return instance;
        }

        private class MemoryCache : ICache
        {
        }
    }
}

namespace VALRELIO.Runtime.Common.Context
{
    /// <summary>
    /// Values of one session, nested by path; the host sets it for the thread that serves the session.
    /// </summary>
    public class DataContextDictionary : Dictionary<string, object>
    {
        public string ContextKey { get; set; }

        public object GetValue(string key)
        {
            object value;
            return TryGetValue(key, out value) ? value : null;
        }

        public void SetValue(string key, object value)
        {
            this[key] = value;
        }

        public object GetValue(string[] path)
        {
            object value = this;
            foreach (string key in path)
            {
                IDictionary<string, object> dict = value as IDictionary<string, object>;
                if (dict == null || !dict.TryGetValue(key, out value))
                    return null;
            }
            return value;
        }
    }

    public static class DataContextManager
    {
        [ThreadStatic]
        private static DataContextDictionary sessionContext;

        public static DataContextDictionary SessionContext
        {
            get { return sessionContext; }
            set { sessionContext = value; }
        }
    }
}

namespace VALRELIO.Runtime.Core
{
    /// <summary>
    /// System settings, read from the appSettings of the application's configuration.
    /// </summary>
    public class SystemInfo
    {
        public static readonly SystemInfo Instance = new SystemInfo();

        public string GetDefine(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }
    }
}

namespace VALRELIO.Runtime.Core.Common
{
    // Imported by the library with nothing of it used; a namespace is seen only through a type.
    internal static class NamespaceDeclaration
    {
    }
}

namespace VALRELIO.Runtime.DataObject.Extensions
{
    internal static class NamespaceDeclaration
    {
    }
}

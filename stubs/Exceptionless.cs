// Stand-in for the Exceptionless client, which no registry here serves. Only the members that VelveNia
// calls. In place of sending events to an Exceptionless server it writes each one as a line to
// exceptionless.log in the program's base directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Exceptionless.Models;

namespace Exceptionless
{
    public class ExceptionlessClient
    {
        private static readonly object _logLock = new object();

        public static ExceptionlessClient Default { get; } = new ExceptionlessClient();

        /// <summary>
        /// Raised before an event is written; a handler that sets Cancel keeps it out of the log.
        /// </summary>
        public event EventHandler<EventSubmittingEventArgs> SubmittingEvent;

        /// <summary>
        /// Reports the AppDomain's unhandled exceptions; the key is only for a server, which this has none of.
        /// </summary>
        public void Startup(string apiKey)
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => (e.ExceptionObject as Exception)?.ToExceptionless().Submit();
        }

        public EventBuilder CreateLog(string source, string message, string level)
        {
            return new EventBuilder(new Event { Type = "log", Source = source, Message = message, Level = level });
        }

        internal void Submit(Event ev)
        {
            var args = new EventSubmittingEventArgs { Event = ev };
            SubmittingEvent?.Invoke(this, args);
            if (args.Cancel)
                return;
            lock (_logLock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "exceptionless.log"), ev + Environment.NewLine);
            }
        }
    }

    public class EventBuilder
    {
        private readonly Event _event;

        internal EventBuilder(Event ev)
        {
            _event = ev;
        }

        public EventBuilder AddObject(object value, string name)
        {
            _event.AddObject(value, name);
            return this;
        }

        public void Submit()
        {
            ExceptionlessClient.Default.Submit(_event);
        }
    }

    public static class ExceptionlessExtensions
    {
        public static EventBuilder ToExceptionless(this Exception exception)
        {
            var error = new Error { Type = exception.GetType().FullName, Message = exception.Message };
            return new EventBuilder(new Event { Type = "error", Source = exception.Source, Message = exception.Message, Error = error });
        }
    }
}

namespace Exceptionless.Models
{
    public class Event
    {
        private readonly List<KeyValuePair<string, object>> _data = new List<KeyValuePair<string, object>>();

        internal string Type, Source, Message, Level;
        internal Error Error;

        /// <summary>
        /// The error of an error event; null for a log event.
        /// </summary>
        public Error GetError()
        {
            return Error;
        }

        public void AddObject(object value, string name)
        {
            _data.Add(new KeyValuePair<string, object>(name, value));
        }

        /// <summary>
        /// One line: the event's fields, then each added object by name, a string as it is and any
        /// other object with the values of its public properties.
        /// </summary>
        public override string ToString()
        {
            var data = _data.Select(d => d.Key + "=" + (d.Value is string ? d.Value
                : "{" + string.Join(", ", d.Value.GetType().GetProperties().Select(p => p.Name + "=" + p.GetValue(d.Value))) + "}"));
            return string.Join("; ", new[] { "type=" + Type, "source=" + Source, "message=" + Message, "level=" + Level, "error=" + Error?.Type }.Concat(data));
        }
    }

    public class Error
    {
        public string Type { get; set; }
        public string Message { get; set; }
    }

    public class EventSubmittingEventArgs : EventArgs
    {
        public Event Event { get; internal set; }
        public bool Cancel { get; set; }
    }
}

// Stand-in for the report host's library ReflectionStudio.Core: the document base, the log panel,
// the status dispatcher, the tracer, the path helper and the wait cursor, as far as the report
// document calls them.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ReflectionStudio.Core.Events;

namespace ReflectionStudio.Components.UserControls
{
    /// <summary>
    /// Base of every report document: the host hands its parameters to SetUp, which the document
    /// overrides.
    /// </summary>
    public class DocumentBase : UserControl
    {
        public virtual void SetUp(Dictionary<string, object> dicParamater)
        {
        }
    }
}

namespace IntexReportStudio.UserControls
{
    /// <summary>
    /// The log panel: one line per status message. Workers raise messages too, so each one is
    /// handed to the panel's own thread.
    /// </summary>
    public class EventLog : ListBox
    {
        public void OnMessage(string message, StatusEventType type)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Items.Add(DateTime.Now.ToLongTimeString() + " " + type + ": " + message);
                ScrollIntoView(Items[Items.Count - 1]);
            }));
        }
    }
}

namespace ReflectionStudio.Core
{
    public static class PathHelper
    {
        /// <summary>
        /// The program's folder.
        /// </summary>
        public static string ApplicationPath
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }
    }
}

namespace ReflectionStudio.Core.Events
{
    public enum StatusEventType { Info, Debug, Working, Saving, BUSY }

    public class EventDispatcher
    {
        public static readonly EventDispatcher Instance = new EventDispatcher();

        public event Action<string, StatusEventType> OnMessage;

        public void RaiseStatus(string message, StatusEventType type)
        {
            var handler = OnMessage;
            if (handler != null) handler(message, type);
        }
    }

    public static class Tracer
    {
        /// <summary>
        /// Passes an error on to whoever listens to the dispatcher.
        /// </summary>
        public static void Error(string where, Exception ex)
        {
            EventDispatcher.Instance.RaiseStatus("错误:" + ex.Message + Environment.NewLine + where, StatusEventType.Debug);
        }
    }
}

namespace ReflectionStudio.Core.Helpers
{
    /// <summary>
    /// Shows the wait cursor on an element until disposed.
    /// </summary>
    public class LongOperation : IDisposable
    {
        private readonly FrameworkElement element;
        private readonly Cursor before;

        public LongOperation(FrameworkElement element, string message)
        {
            this.element = element;
            before = element.Cursor;
            element.Cursor = Cursors.Wait;
            EventDispatcher.Instance.RaiseStatus(message, StatusEventType.Working);
        }

        public void Dispose()
        {
            element.Cursor = before;
        }
    }
}

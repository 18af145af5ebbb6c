// Stand-in for the RUS2015 host SDK (BravaLor.Datasources.RUS2015): logging, written from the plug-in's calls.
using BravaLor.Datasources.RUS2015.Events;
using System;

namespace BravaLor.Datasources.RUS2015.Support
{
    public enum DatasourceLogLevel
    {
        DEBUG,
        INFO,
        ERROR
    }

    public abstract class LogBase
    {
        public event EventHandler<DatasourceLogEventArgs> OnLog;

        protected void fireLog(DatasourceLogLevel Level, string Message)
        {
            OnLog?.Invoke(this, new DatasourceLogEventArgs { Level = Level, Message = Message });
        }
    }
}

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceLogEventArgs : EventArgs
    {
        public BravaLor.Datasources.RUS2015.Support.DatasourceLogLevel Level { get; set; }
        public string Message { get; set; }
    }
}

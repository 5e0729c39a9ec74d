// Stands in for FENDALIO.Logging, the outside logging library: a logger over System.Diagnostics
// trace sources; warnings and errors go to the console's error stream.
using System;
using System.Diagnostics;

namespace FENDALIO.Logging
{
    public enum TraceCategory
    {
        ExcelFormulaBuilder
    }

    public enum TraceId
    {
        ExcelAddin_General
    }

    public class Logger
    {
        private static readonly Logger _default = new Logger("FENDALIO");
        private readonly TraceSource _source;

        public Logger(string name)
        {
            _source = new TraceSource(name, SourceLevels.Warning);
            _source.Listeners.Add(new ConsoleTraceListener(true));
        }

        public static Logger Default
        {
            get { return _default; }
        }

        public void Error(Exception ex)
        {
            _source.TraceEvent(TraceEventType.Error, 0, ex.ToString());
        }

        public void TraceEvent(TraceEventType eventType, int id, string message)
        {
            _source.TraceEvent(eventType, id, message);
        }
    }

    public class TraceLogger
    {
        private static readonly TraceLogger _instance = new TraceLogger();

        public static TraceLogger Instance
        {
            get { return _instance; }
        }

        public Logger Get(TraceCategory category)
        {
            return new Logger(category.ToString());
        }
    }
}

// Stand-in for the maker's logging interface, which is not here. The library's caller hands in
// the logger, so only the interface is written.
namespace IXVEVO.Displays.Log
{
    using System;
    using System.Diagnostics.Tracing;

    public interface ILogger
    {
        void WriteLog(EventLevel level, string message);

        void LogException(Exception ex);
    }
}

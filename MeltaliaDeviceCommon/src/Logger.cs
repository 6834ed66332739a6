using System;
using System.Diagnostics;
using Serilog;
using Serilog.Events;
using System.Reflection;
using System.IO;


namespace Meltalia.DeviceCommon
{
    public class Logger : IDisposable
    {
        private bool disposedValue;
        private Serilog.Core.Logger log;

        public Logger()
        {
            // Each file is capped at 1,024,000 bytes; on reaching it a new file is started, and
            // only the 10 newest are kept, so logs stay near 10 MB per program.
            this.log = new LoggerConfiguration().WriteTo.File(GetLogFilePath(),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024000,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 10).CreateLogger();
        }

        public void LogMessage(string message, LogEventLevel logLevel = LogEventLevel.Information)
        {
            // Frame 1 is the caller of LogMessage, so the trace points at the call site rather
            // than this method.
            StackFrame frame = new StackFrame(1, true);

            string trace = "";
            // Without source information, such as when no debug symbols are present, the trace
            // stays empty and the line starts with " > ".
            if (frame != null && frame.HasSource() && frame.HasMethod())
            {
                // The source file path seems to have a typo (currnetly it's GetCompililerPath()) so we workaround this by extracting 
                // just the filename and the line number.
                string fileName = System.IO.Path.GetFileName(frame.GetFileName());
                trace = string.Format("{0}:  line {1}", fileName, frame.GetFileLineNumber());
       }

            this.log.Write(logLevel, trace + " > " + message);
        }

        public string GetLogFilePath()
        {
            DirectoryInfo appDataDir = Util.GetAppDataPath();
            string logPath = $@"{appDataDir.FullName}/logs/";
            // use this to get the calling binary name to help differentiate logging files.
            string binaryName = System.IO.Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            // Each executable gets its own file named after the entry assembly, e.g. logs/Foo.log
            // for Foo.exe.
            return logPath + $@"{binaryName}.log";
        }

        // IDisposible support.
        protected virtual void Dispose(bool disposing)
        {
            // Calls after the first do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (log != null)
                    {
                        log.Dispose();
                        log = null;
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}

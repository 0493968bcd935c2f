// Stands in for Serilog.Sinks.TextWriter (not served): WriteTo.TextWriter(TextWriter), as SdkClass calls it.
using System.IO;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace Serilog
{
    public static class TextWriterSinkExtensions
    {
        private const string OutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

        public static LoggerConfiguration TextWriter(this LoggerSinkConfiguration sinkConfiguration, TextWriter textWriter)
        {
            return sinkConfiguration.Sink(new TextWriterSink(textWriter, new MessageTemplateTextFormatter(OutputTemplate)));
        }
    }

    internal class TextWriterSink : ILogEventSink
    {
        private readonly TextWriter writer;
        private readonly MessageTemplateTextFormatter formatter;
        private readonly object sync = new object();

        public TextWriterSink(TextWriter writer, MessageTemplateTextFormatter formatter)
        {
            this.writer = writer;
            this.formatter = formatter;
        }

        public void Emit(LogEvent logEvent)
        {
            lock (sync)
            {
                formatter.Format(logEvent, writer);
                writer.Flush();
            }
        }
    }
}

// Stand-in for the maker's logging helpers (Common.Tools): a Serilog logger behind Common.Logging.
using Common.Logging;
using Common.Logging.Factory;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Common.Tools
{
    /// <summary>Hands out loggers.</summary>
    public interface ILogProvider
    {
        ILog GetLogger<T>();
    }

    /// <summary>
    /// Owns one Serilog console logger whose level follows <see cref="LevelSwitch"/>, and makes it
    /// the target of every Common.Logging logger, those taken from LogManager included.
    /// </summary>
    public class SerilogProvider : ILogProvider, ILoggerFactoryAdapter
    {
        private readonly Logger _logger;

        public SerilogProvider()
        {
            _logger = new Serilog.LoggerConfiguration().MinimumLevel.ControlledBy(LevelSwitch)
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
            LogManager.Adapter = this;
        }

        public LoggingLevelSwitch LevelSwitch { get; } = new LoggingLevelSwitch(LogEventLevel.Information);

        public ILog GetLogger<T>() => GetLogger(typeof(T).Name);

        public ILog GetLogger(Type type) => GetLogger(type.Name);

        public ILog GetLogger(string key) => new SerilogLog(_logger.ForContext(Constants.SourceContextPropertyName, key));

        /// <summary>One named Common.Logging logger writing to Serilog.</summary>
        private class SerilogLog : AbstractLogger
        {
            private readonly Serilog.ILogger _logger;

            public SerilogLog(Serilog.ILogger logger)
            {
                _logger = logger;
            }

            public override bool IsTraceEnabled => _logger.IsEnabled(LogEventLevel.Verbose);
            public override bool IsDebugEnabled => _logger.IsEnabled(LogEventLevel.Debug);
            public override bool IsInfoEnabled => _logger.IsEnabled(LogEventLevel.Information);
            public override bool IsWarnEnabled => _logger.IsEnabled(LogEventLevel.Warning);
            public override bool IsErrorEnabled => _logger.IsEnabled(LogEventLevel.Error);
            public override bool IsFatalEnabled => _logger.IsEnabled(LogEventLevel.Fatal);

            protected override void WriteInternal(LogLevel level, object message, Exception exception)
            {
                LogEventLevel serilogLevel = level switch
                {
                    LogLevel.Trace => LogEventLevel.Verbose,
                    LogLevel.Debug => LogEventLevel.Debug,
                    LogLevel.Info => LogEventLevel.Information,
                    LogLevel.Warn => LogEventLevel.Warning,
                    LogLevel.Error => LogEventLevel.Error,
                    _ => LogEventLevel.Fatal,
                };
                _logger.Write(serilogLevel, exception, "{Message:l}", message?.ToString());
            }
        }
    }
}

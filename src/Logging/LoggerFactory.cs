/*
 * Holds one process-wide logger factory that writes to the console; the tests add a recording
 * provider to this same instance.
 */
using Microsoft.Extensions.Logging;

namespace Garretor.Logging
{
    /// <summary>
    /// 日志工厂，日志输出到控制台
    /// </summary>
    public static class LoggerFactory
    {
        public static ILoggerFactory Instance { get; } = Microsoft.Extensions.Logging.LoggerFactory.Create(builder => builder.AddConsole());
    }
}

// Stand-in for the instrument framework's utility layer (Core.Utility, Utility.Log, the
// Utility.Description helper): exceptions, the error log, property limits, timers and the
// version/format helpers that src calls. Plain implementations written from src's call sites.
// Choices: FPGA versions are "[prefix_]a.b.c.d" with hexadecimal parts; a compatibility list is
// comma separated patterns where "*" matches any remaining parts; FormatArray prints hex words,
// the second argument being the number of words per line; LogLevel order Trace < Debug <
// Framework < Info < Error < Exception.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Keysight.ModularInstruments.Core.Utility.Log;

namespace Keysight.ModularInstruments.Core.Utility
{
    public class InternalApplicationException : Exception
    {
        public InternalApplicationException(string message) : base(message) { }
        public InternalApplicationException(string message, Exception inner) : base(message, inner) { }
    }

    public class InvalidParameterException : Exception
    {
        public InvalidParameterException(string message) : base(message) { }
    }

    public class HardwareResourceException : Exception
    {
        public HardwareResourceException(string message) : base(message) { }
    }

    public class HardwareTimeoutException : Exception
    {
        public HardwareTimeoutException(string message) : base(message) { }
    }

    public class SoftwareTimeoutException : Exception
    {
        public SoftwareTimeoutException(string message) : base(message) { }
    }

    public class ThermalShutdownException : Exception
    {
        public ThermalShutdownException(string message) : base(message) { }
    }

    public class ThermalWarningException : Exception
    {
        public ThermalWarningException(string message) : base(message) { }
    }

    public class BitFileProgrammingException : Exception
    {
        public BitFileProgrammingException(string message) : base(message) { }
    }

    public class FirmwareUpdateRequiredException : Exception
    {
        public FirmwareUpdateRequiredException(string message) : base(message) { }
    }

    public class SoftwareVersionIncompatibilityException : Exception
    {
        public SoftwareVersionIncompatibilityException(string message) : base(message) { }
    }

    public class HardwareInitializationException : Exception
    {
        public HardwareInitializationException(string message) : base(message) { }
    }

    public enum ModularErrorEnums
    {
        [Description("Module thermal shutdown")]
        ModuleThermalShutdown,
        [Description("Module thermal warning")]
        ModuleThermalWarning,
    }

    public enum Units
    {
        None,
        Second,
        Volts,
    }

    public enum ErrorLogPriority
    {
        Error,
        Warning,
        Internal,
    }

    public class ErrorLogItem
    {
        public ErrorLogPriority Priority { get; set; }
        public string Message { get; set; }
        public Exception Exception { get; set; }
    }

    public class ErrorLogItemAddedArgs : EventArgs
    {
        public ErrorLogItemAddedArgs(ErrorLogItem item) { Item = item; }
        public ErrorLogItem Item { get; private set; }
    }

    public interface IErrorLog
    {
        event EventHandler<ErrorLogItemAddedArgs> ErrorLogItemAdded;
        IList<ErrorLogItem> Items { get; }
        void AddError(Exception ex);
        void AddInternalError(string message);
        void AddWarning(string message);
        void ThrowException(Exception ex);
    }

    /// <summary>Keeps every item added; ThrowException records the error and throws it.</summary>
    public class ErrorLog : IErrorLog
    {
        private readonly List<ErrorLogItem> mItems = new List<ErrorLogItem>();

        public event EventHandler<ErrorLogItemAddedArgs> ErrorLogItemAdded;

        public IList<ErrorLogItem> Items { get { lock (mItems) { return mItems.ToList(); } } }

        private void Add(ErrorLogPriority priority, string message, Exception ex)
        {
            var item = new ErrorLogItem { Priority = priority, Message = message, Exception = ex };
            lock (mItems) { mItems.Add(item); }
            ErrorLogItemAdded?.Invoke(this, new ErrorLogItemAddedArgs(item));
        }

        public void AddError(Exception ex) { Add(ErrorLogPriority.Error, ex.Message, ex); }
        public void AddInternalError(string message) { Add(ErrorLogPriority.Internal, message, null); }
        public void AddWarning(string message) { Add(ErrorLogPriority.Warning, message, null); }

        public void ThrowException(Exception ex)
        {
            AddError(ex);
            throw ex;
        }
    }

    public class PropertyLimits<T> where T : IComparable<T>
    {
        public PropertyLimits(T minimum, T maximum) : this(minimum, maximum, Units.None) { }

        public PropertyLimits(T minimum, T maximum, Units units)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        public T Minimum { get; private set; }
        public T Maximum { get; private set; }

        /// <summary>Refuses a value outside Minimum..Maximum through the error log.</summary>
        public void CheckValidity(T value, string name, IErrorLog errorLog)
        {
            if (value.CompareTo(Minimum) >= 0 && value.CompareTo(Maximum) <= 0)
            {
                return;
            }
            var ex = new InvalidParameterException(string.Format(CultureInfo.InvariantCulture,
                "{0} ({1}) must be within {2} and {3}", name, value, Minimum, Maximum));
            if (errorLog == null)
            {
                throw ex;
            }
            errorLog.ThrowException(ex);
        }
    }

    public static class HiPerfTimer
    {
        public static long TimeStamp { get { return Stopwatch.GetTimestamp(); } }

        public static double ElapsedTime(long timeStamp)
        {
            return (double)(Stopwatch.GetTimestamp() - timeStamp) / Stopwatch.Frequency;
        }

        public static void BusyWait(double seconds)
        {
            long start = TimeStamp;
            while (ElapsedTime(start) < seconds)
            {
            }
        }
    }

    public static class Timer
    {
        public static void SpinDelay(double seconds)
        {
            HiPerfTimer.BusyWait(seconds);
        }
    }

    public static class BitReverse
    {
        public static byte ReverseBits(this byte value)
        {
            int result = 0;
            for (int i = 0; i < 8; i++)
            {
                result = (result << 1) | ((value >> i) & 1);
            }
            return (byte)result;
        }
    }

    public interface ISimpleAdc
    {
        double ClockRate { get; }
        double[] ReadVoltage(short pin, double samplePeriod, int averages, int samples);
    }

    public static class Support
    {
        /// <summary>Removes everything up to the last '_' ("M9xxxx_C01_1.0.0.0" gives "1.0.0.0").</summary>
        public static string RemoveFpgaPrefix(string version)
        {
            if (version == null)
            {
                return string.Empty;
            }
            int index = version.LastIndexOf('_');
            return index < 0 ? version : version.Substring(index + 1);
        }

        private static int[] ParseVersion(string version)
        {
            return RemoveFpgaPrefix(version).Split('.')
                .Select(part => int.Parse(part, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>Negative, zero or positive as version a is below, equal to or above b.</summary>
        public static int CompareFpgaVersion(string a, string b)
        {
            int[] first = ParseVersion(a);
            int[] second = ParseVersion(b);
            for (int i = 0; i < Math.Max(first.Length, second.Length); i++)
            {
                int x = i < first.Length ? first[i] : 0;
                int y = i < second.Length ? second[i] : 0;
                if (x != y)
                {
                    return x.CompareTo(y);
                }
            }
            return 0;
        }

        /// <summary>True when the version matches one of the comma separated patterns.</summary>
        public static bool IsCompatibleVersion(string version, string compatibleVersions)
        {
            string[] parts = RemoveFpgaPrefix(version).Split('.');
            foreach (string pattern in compatibleVersions.Split(','))
            {
                string[] patternParts = RemoveFpgaPrefix(pattern.Trim()).Split('.');
                bool match = true;
                for (int i = 0; i < patternParts.Length && match; i++)
                {
                    if (patternParts[i] == "*")
                    {
                        break;
                    }
                    match = i < parts.Length && string.Equals(patternParts[i], parts[i], StringComparison.OrdinalIgnoreCase);
                }
                if (match)
                {
                    return true;
                }
            }
            return false;
        }

        public static string FormatArray(int[] data, int wordsPerLine)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(i % wordsPerLine == 0 ? Environment.NewLine : " ");
                }
                sb.AppendFormat(CultureInfo.InvariantCulture, "0x{0:x8}", data[i]);
            }
            return sb.ToString();
        }

        public static bool ParseBoolean(string value, bool defaultValue)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "1":
                case "true":
                case "on":
                case "yes":
                    return true;
                case "0":
                case "false":
                case "off":
                case "no":
                    return false;
                default:
                    return defaultValue;
            }
        }
    }
}

namespace Keysight.ModularInstruments.Core.Utility.Log
{
    public enum LogLevel
    {
        Trace,
        Debug,
        DEBUG = Debug,
        Framework,
        Info,
        INFO = Info,
        Error,
        Exception,
    }

    public class LoggingEvent
    {
        public LoggingEvent(LogLevel level, string message)
        {
            Level = level;
            Message = message;
        }

        public LoggingEvent(LogLevel level, string format, params object[] args)
            : this(level, string.Format(CultureInfo.InvariantCulture, format, args))
        {
        }

        public LogLevel Level { get; private set; }
        public string Message { get; private set; }
    }

    public class RegisterLoggingEvent : LoggingEvent
    {
        public enum OperationType
        {
            DriverRead,
            DriverWrite,
        }

        public RegisterLoggingEvent(LogLevel level, string message) : base(level, message) { }

        public RegisterLoggingEvent(LogLevel level, int value, object register)
            : base(level, string.Format(CultureInfo.InvariantCulture, "{0}: 0x{1:x8}", register, value))
        {
        }

        public OperationType Operation { get; set; }
    }

    public interface ILogger
    {
        LogLevel LoggingLevel { get; set; }
        bool IsLoggingEnabledFor(LogLevel level);
        void LogAppend(LoggingEvent loggingEvent);
    }

    /// <summary>Writes the events at or above its level to the trace listeners.</summary>
    public class Logger : ILogger
    {
        public LogLevel LoggingLevel { get; set; } = LogLevel.Info;

        public bool IsLoggingEnabledFor(LogLevel level)
        {
            return level >= LoggingLevel;
        }

        public void LogAppend(LoggingEvent loggingEvent)
        {
            if (IsLoggingEnabledFor(loggingEvent.Level))
            {
                Trace.WriteLine(loggingEvent.Message, loggingEvent.Level.ToString());
            }
        }
    }

    public static class LogManager
    {
        public static ILogger RootLogger { get; } = new Logger();
    }
}

namespace Keysight.ModularInstruments.Utility
{
    public static class Description
    {
        /// <summary>The [Description] text of an enum value, or its name when it has none.</summary>
        public static string GetAttribute(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            var attribute = field?.GetCustomAttribute<DescriptionAttribute>();
            return attribute != null ? attribute.Description : value.ToString();
        }
    }
}

// Stand-in for the instrument framework's internal-test layer (Core.InternalTest and
// InternalTest): a module test base that records named results against limits, and a test
// manager that runs a module's test and reports code, message and log from the records.
// Choices: the argument string is "Name=value,Name=value"; in the ten-argument AddTestRecord the
// first limit is a tolerance around the second when 'isTolerance' is set, else the two are the
// low and high limits; the five-argument form passes when the value is not 0; the result code is
// the first failed record's error code and its description the message (0 and "Passed" when all
// pass); a test that throws gives ModuleSelfTestErrorCodes.Other and the exception's message.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.InternalTest;

namespace Keysight.ModularInstruments.InternalTest
{
    public enum InternalTestType
    {
        SelfTest,
    }

    public enum TestStatus
    {
        Running,
        Complete,
    }
}

namespace Keysight.ModularInstruments.Core.InternalTest
{
    public enum TestSets
    {
        Fast,
        Exhaustive,
    }

    public interface IInstrument
    {
    }

    public class SelfTestFailedException : Exception
    {
        public SelfTestFailedException(string message) : base(message) { }
    }

    public class TestRecord
    {
        public string Name { get; set; }
        public double Value { get; set; }
        public bool Passed { get; set; }
        public int ErrorCode { get; set; }
        public string Description { get; set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}: {1} {2} {3}", Name, Value, Passed ? "Passed" : "Failed", Description);
        }
    }

    public abstract class CoreModuleTest
    {
        private readonly List<TestRecord> mRecords = new List<TestRecord>();

        protected TestSets mTestSet;

        protected CoreModuleTest(IInstrument instrument, string name, IErrorLog errorLog)
        {
            Name = name;
            ErrorLog = errorLog;
        }

        public string Name { get; private set; }
        public IErrorLog ErrorLog { get; private set; }
        public object TestScope { get; private set; }
        public bool IsAddingTestRecord { get; protected set; }
        public IList<TestRecord> Records { get { return mRecords; } }

        /// <summary>Runs the test on resources[0]: parameters, initialize, execute, finalize.</summary>
        public void Run(object[] resources, object args)
        {
            ValidateInputParameters(resources, args);
            TestInitialize();
            try
            {
                Execute();
            }
            finally
            {
                TestFinalize();
            }
        }

        protected virtual void ValidateInputParameters(object[] resources, object args)
        {
            TestScope = resources != null && resources.Length > 0 ? resources[0] : null;
            string testSet = Setting(args, "TestSet");
            mTestSet = testSet == null ? TestSets.Fast : (TestSets)Enum.Parse(typeof(TestSets), testSet, true);
        }

        private static string Setting(object args, string name)
        {
            foreach (var pair in (args as string ?? string.Empty).Split(','))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                if (parts.Length == 2 && string.Equals(parts[0].Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return parts[1].Trim();
                }
            }
            return null;
        }

        protected void ParseSetting(object args, string name, bool defaultValue, out bool value)
        {
            value = Support.ParseBoolean(Setting(args, name), defaultValue);
        }

        protected virtual void TestInitialize()
        {
        }

        protected virtual void Execute()
        {
        }

        protected virtual void TestFinalize()
        {
        }

        /// <summary>The IO library check of a host installation; there is none to check here.</summary>
        protected void TestKeysightIo(string minimumVersion)
        {
        }

        protected void AddTestRecord(string name, double value, double limit1, double limit2, string units, bool checkLimits, bool isTolerance,
            int errorCode, string description, bool highPrecision)
        {
            bool passed = !checkLimits || (isTolerance ? Math.Abs(value - limit2) <= limit1 : value >= limit1 && value <= limit2);
            mRecords.Add(new TestRecord { Name = name, Value = value, Passed = passed, ErrorCode = errorCode, Description = description });
        }

        protected void AddTestRecord(string name, double value, int errorCode, string description, bool highPrecision)
        {
            mRecords.Add(new TestRecord { Name = name, Value = value, Passed = value != 0, ErrorCode = errorCode, Description = description });
        }
    }

    public interface ITestManager
    {
        bool AbortRequest { get; set; }
        void Start(InternalTestType testType, string parameters);
        TestStatus WaitUntilComplete(int timeoutMilliseconds, out int statusCode, out string statusMessage);
        void GetResults(out int code, out string message, out string log);
        void SaveTestLog(string modelNumber, string serialNumber);
    }

    /// <summary>Runs a new test from the factory on the scope in a worker thread.</summary>
    public class TestManager : ITestManager
    {
        private readonly object mScope;
        private readonly Func<CoreModuleTest> mCreateTest;
        private Thread mThread;
        private CoreModuleTest mTest;
        private Exception mError;

        public TestManager(object scope, Func<CoreModuleTest> createTest)
        {
            mScope = scope;
            mCreateTest = createTest;
        }

        public bool AbortRequest { get; set; }
        public string SavedLog { get; private set; }

        public void Start(InternalTestType testType, string parameters)
        {
            mTest = mCreateTest();
            mError = null;
            mThread = new Thread(() =>
            {
                try
                {
                    mTest.Run(new[] { mScope }, parameters);
                }
                catch (Exception ex)
                {
                    mError = ex;
                }
            });
            mThread.Start();
        }

        public TestStatus WaitUntilComplete(int timeoutMilliseconds, out int statusCode, out string statusMessage)
        {
            bool done = mThread.Join(timeoutMilliseconds);
            GetResults(out statusCode, out statusMessage, out _);
            return done ? TestStatus.Complete : TestStatus.Running;
        }

        public void GetResults(out int code, out string message, out string log)
        {
            var failed = mTest.Records.FirstOrDefault(r => !r.Passed);
            code = mError != null ? (int)Interfaces.ModuleSelfTestErrorCodes.Other : failed?.ErrorCode ?? 0;
            message = mError != null ? mError.Message : failed != null ? failed.Description : "Passed";
            var sb = new StringBuilder();
            foreach (var record in mTest.Records)
            {
                sb.AppendLine(record.ToString());
            }
            log = sb.ToString();
        }

        public void SaveTestLog(string modelNumber, string serialNumber)
        {
            GetResults(out _, out _, out var log);
            SavedLog = string.Format("{0} {1}{2}{3}", modelNumber, serialNumber, Environment.NewLine, log);
        }
    }
}

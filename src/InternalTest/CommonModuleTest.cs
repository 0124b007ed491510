using Keysight.ModularInstruments.Core.Settings;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Core.Utility.Log;
using Keysight.ModularInstruments.Core.InternalTest;
using System;
using System.Globalization;
using System.IO;

namespace Keysight.ModularInstruments.Core.Breckenridge.InternalTest
{
    /// <summary>
    /// Common external self test functions used by most/all modules
    /// </summary>
    public abstract class CommonModuleTest : CoreModuleTest
    {
        /// <summary>
        /// The Module object being tested
        /// </summary>
        protected Keysight.ModularInstruments.Core.Breckenridge.Module.CommonModule mCommonModule;

        /// <summary>
        /// Captures errors from loading factory data corrections
        /// </summary>
        /// <remarks>
        /// Used to append factory corrections errors to overall test result to pass/fail of self test.
        /// </remarks>
        protected string mCorrectionErrors = null;

        /// <summary>
        /// Module minimum required IOLS version
        /// </summary>
        protected readonly string mMinimumIolsVersion;

        /// <summary>
        /// True if the test is run for a Single Module Instrument
        /// </summary>
        private bool mIsSingleModuleInstrument;

        /// <summary>
        /// Initial constructor
        /// </summary>
        /// <param name="instrument">IIC backplane</param>
        /// <param name="name">Self test name (i.e. "SelfTestM8192A")</param>
        /// <param name="errorLog">Board or module's error log item</param>
        protected CommonModuleTest(IInstrument instrument, string name, IErrorLog errorLog)
            : this(instrument, name, errorLog, "16.3.17914.4")
        { }

        /// <summary>
        /// Initial constructor
        /// </summary>
        /// <param name="instrument">IIC backplane</param>
        /// <param name="name">Self test name (i.e. "SelfTestM8192A")</param>
        /// <param name="errorLog">Board or module's error log item</param>
        /// <param name="minimumIolsVersion">Module minimum required IOLS version</param>
        protected CommonModuleTest(IInstrument instrument, string name, IErrorLog errorLog, string minimumIolsVersion) 
            : base(instrument, name, errorLog)
        {
            // Stores the version string unchanged; this class never parses or compares it, and
            // only passes it to TestKeysightIo during exhaustive single module runs.
            mMinimumIolsVersion = minimumIolsVersion;
        }

        /// <summary>
        /// Validates module type
        /// </summary>
        private void ValidateHardware()
        {
            // The cast yields null when the test scope is not a CommonModule, so a mismatch is
            // caught here rather than as a null reference later in a test step.
            mCommonModule = TestScope as Module.CommonModule;

            if (mCommonModule == null)
            {
                // ThrowException goes through the error log, so the failure is recorded as well as
                // ending validation.
                ErrorLog.ThrowException(new InternalApplicationException(String.Format("{0} requires a CommonModule.", Name)));
            }
        }

        /// <summary>
        /// Validates input parameters to self test
        /// </summary>
        /// <param name="resources">IIC backplane, board, module, and communication Id for test setup</param>
        /// <param name="args">Self test navigation (i.e. Exhaustive/Quick/Relative) and variable argument list (if specified)</param>
        protected override void ValidateInputParameters(object[] resources, object args)
        {
            // The base class must run first because it sets up the test scope that
            // ValidateHardware reads.
            base.ValidateInputParameters(resources, args);

            // IsSMI is optional and defaults to false, which leaves the IO library version check
            // out of the exhaustive test.
            ParseSetting(args, "IsSMI", false, out mIsSingleModuleInstrument);

            // Runs last, after the base has set the scope, so mCommonModule is set before Execute
            // uses it.
            ValidateHardware();
        }

        /// <summary>
        /// Executes common self test responsibilities
        /// </summary>
        protected override void Execute()
        {
            // Common Exhaustive test
            if (mTestSet == TestSets.Exhaustive)
            {
                // The IO library version is checked only for a single module instrument; other
                // setups skip this check.
                if (mIsSingleModuleInstrument)
                {
                    TestKeysightIo(mMinimumIolsVersion);
                }
                // Quick and other test sets do nothing at this level; only Exhaustive runs the
                // module tests.
                TestModule();
            }
        }
        
        /// <summary>
        /// Common Module test responsibilities
        /// </summary>
        protected virtual void TestModule()
        {
            // Order matters: the event test generates and then clears events, and the Abus test
            // resets the module, so the version and image checks read the hardware before either
            // of these changes it.
            TestFpgaVersion();

            TestFpgaImage();

            TestSupportedEvents();

            TestAbusnodes();
        }

        /// <summary>
        /// Test that all Abus test points are correct
        /// </summary>
        protected virtual void TestAbusnodes()
        {
            // Reset followed by Apply puts the module in a known state, so the Abus readings do
            // not depend on earlier settings.
            mCommonModule.Reset();
            mCommonModule.Apply();
            // Test all abus nodes
            Stream testConfiguration = mCommonModule.AbusTestConfiguration;
            // A module with no Abus configuration stream skips this test without adding any
            // records.
            if (testConfiguration != null)
            {
                // The reader is not disposed here, so the stream stays open and the caller keeps
                // ownership of it.
                StreamReader sr = new StreamReader(testConfiguration);
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    // Ignore comments
                    if (!String.IsNullOrEmpty(line)
                        && !line.StartsWith("//")
                        && !line.StartsWith("#"))
                    {
                        // Reset for every line so that a comment or precision flag from one test
                        // point never carries over to the next.
                        string comment = "";
                        bool highPrecision = false;
                        // Commas and semicolons both separate fields, so a line such as
                        // "N1,node;x;2.5;0.1" gives five fields.
                        string[] parms = line.Split(new char[] { ',', ';' });
                        // Abus name is first field
                        if (parms.Length < 5)
                        {
                            // Fewer than five fields stops the whole test with an exception
                            // instead of skipping the line, so one bad line aborts every later
                            // test point.
                            throw new InvalidParameterException(string.Format("Abus test point configuration must contain at least 5 fields. {0}", line));
                        }
                        string abusname = parms[0].Trim();
                        // Field 2 is not read here, so its contents never reach the test record.
                        string nodeName = parms[1].Trim();
                        // parm 2, letter representing why test is bypassed, this is handled elsewhere in the code
                        double expected;
                        double abser;

                        try
                        {
                            // Invariant culture keeps "2.5" working on machines whose locale uses
                            // a comma as the decimal separator.
                            expected = Double.Parse(parms[3].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture);
                            // Field 4 is the allowed absolute error; with an expected value of 2.5
                            // and a tolerance of 0.1, readings from 2.4 to 2.6 fall inside the
                            // band.
                            abser = Double.Parse(parms[4].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture);
                            // Field 5 holds either the high precision flag or the comment; any
                            // value that is not a boolean is taken as the comment.
                            if (parms.Length >= 6)
                            {
                                bool hp;
                                // The raw text is tested, so " true" with a leading space fails to
                                // parse and becomes the comment instead.
                                if (bool.TryParse(parms[5], out hp))
                                {
                                    highPrecision = hp;
                                }
                                else
                                {
                                    comment = parms[5].Trim();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any error from parsing the numbers or the optional field is reported
                            // as a parameter error that includes the offending line.
                            throw new InvalidParameterException(string.Format("The expected, min, and max values of configuration ({0}) must be numeric. {1}", line, ex.Message));
                        }
                        // A seventh field always wins as the comment, even over text already taken
                        // from field 5.
                        if (parms.Length >= 7)
                        {
                            comment = parms[6].Trim();
                        }
                        try
                        {
                            // Element 4 of the returned array is used as the measured value, and
                            // the expected value is also passed to the measurement.
                            double actual = mCommonModule.MeasureABus(abusname, 800, 1, 1, 5, expected)[4];
                            AddTestRecord(abusname, actual, abser, expected, nodeName, true, true, -2147205102, comment, highPrecision);
                        }
                        catch (Exception ex)
                        {
                            // A point that fails to measure is logged at Info level only and adds
                            // no record, so it neither passes nor fails the test.
                            LogManager.RootLogger.LogAppend(new RegisterLoggingEvent(LogLevel.Info, string.Format("CommonModuleTest.TestAbusnodes() Parameter={0} Error={1}", abusname, ex.Message)));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Validates Fpga versions exceed their minimum version
        /// </summary>
        /// <remarks>
        /// This covers the Plugin and Carrier Fpgas
        /// </remarks>
        protected virtual void TestFpgaVersion()
        {
            // Guards against a null module if a derived class calls this before validation has
            // run.
            if ((mCommonModule != null))
            {
                string testName;
                string description;
                string minVersion;
                double value;
                string fpgaVersion;
                
                // Is there a plugin - if so - that has an Fpga
                if (mCommonModule.PlugInPresent)
                {
                    testName = "PluginFPGAVersion";
                    // Index 1 is used for the plug-in FPGA and index 0 for the carrier FPGA in
                    // both the minimum and actual version calls.
                    minVersion = mCommonModule.GetMinimumFpgaVersion(1);
                    fpgaVersion = mCommonModule.GetFpgaVersion(1);
                    description = string.Format("Plugin FPGA Version, {0}, is earlier than minimum required, {1}.", fpgaVersion, Support.RemoveFpgaPrefix(minVersion));
                    // Records 1 when the running version is at or above the minimum, and 0 when it
                    // is older.
                    value = (Support.CompareFpgaVersion(fpgaVersion, minVersion) < 0) ? 0 : 1;
                    AddTestRecord(testName, value, -2147205101, description, false);
                }

                // The carrier FPGA is always checked, whether or not a plug-in is fitted.
                testName = "CarrierFPGAVersion";
                minVersion = mCommonModule.GetMinimumFpgaVersion(0);
                fpgaVersion = mCommonModule.GetFpgaVersion(0);
                description = string.Format("Carrier FPGA Version, {0}, is earlier than minimum required, {1}.", fpgaVersion, Support.RemoveFpgaPrefix(minVersion));
                value = (Support.CompareFpgaVersion(fpgaVersion, minVersion) < 0) ? 0 : 1;
                AddTestRecord(testName, value, -2147205101, description, false);
            }
        }

        /// <summary>
        /// Verifies that the module is not running either of the factory images
        /// </summary>
        protected virtual void TestFpgaImage()
        {
            if ((mCommonModule != null))
            {
                // Reads the common board info register, which holds the bit that shows which flash
                // image the FPGA loaded from.
                var fpgaAppImageStatus = mCommonModule.CommonReg.GetRegCommon(Keysight.ModularInstruments.Core.Module.eCommonReg.CommonBoardInfo);

                // Make sure this register is available to interrogate
                if (fpgaAppImageStatus != null)
                {
                    // Fetch the "ReloadFwImg" bit field so we can examine the image location
                    var reloadFwField = fpgaAppImageStatus.GetField((int)Breckenridge.Module.CommonBoardInfoBF.ReloadFwImg);

                    if (reloadFwField != null)
                    {
                        // The record passes only when the ReloadFwImg field reads 0; a non-zero
                        // value fails against the 0 to 0 limits.
                        double value = reloadFwField.Read();
                        string description = string.Format("{0} carrier FPGA application image is running in factory " +
                            "image location. This will prevent FPGA updates. Please re-program the factory image.", mCommonModule.ModelNumber);

                        // Report if the factory image is loaded
                        AddTestRecord("FPGA Image Location", value, 0, 0, string.Empty, true, false, -2147205112, description, false);
                    }
                }
            }
        }
        
        /// <summary>
        /// Validates that the supported events do not throw an exception when requested
        /// </summary>
        protected void TestSupportedEvents()
        {
            // Starts in the failed state; value becomes 1 only after every event has been
            // generated without an unexpected exception.
            string description = string.Empty;
            int value = 0;
            try
            {
                foreach (ModuleEvent moduleEvent in mCommonModule.SupportedEvents)
                {
                    try
                    {
                        // Every supported event is really raised on the hardware, which is why the
                        // finally block has to clear them afterwards.
                        mCommonModule.GenerateEvent(moduleEvent, 0);
                    }
                    catch (InvalidParameterException)
                    {
                    } // Ignore events that user does not have a software license for
                }
                // Reached only when the loop finishes; any exception other than
                // InvalidParameterException leaves value at 0.
                value = 1;
            }
            catch (Exception ex)
            {
                description = "Supported Events Test - " + ex.Message;
            }
            finally
            {
                // Runs even on failure, so a half-finished loop does not leave raised events
                // behind for later tests.
                mCommonModule.ClearEvent(ModuleEvent.None);
                AddTestRecord("SupportedEvents", value, -2147205102, description, false);
            }
        }

        /// <summary>
        /// Subscribe to error log events
        /// </summary>
        protected override void TestInitialize()
        {
            base.TestInitialize();

            // Added after base initialization and removed in TestFinalize, so errors logged during
            // the test become failed test records.
            ErrorLog.ErrorLogItemAdded += OnErrorLogItemAdded;
        }


        /// <summary>
        /// Unsubscribe from error log events
        /// </summary>
        protected override void TestFinalize()
        {
            base.TestFinalize();

            // Must undo the subscription made in TestInitialize, otherwise the handler would keep
            // adding records after the test ends.
            ErrorLog.ErrorLogItemAdded -= OnErrorLogItemAdded;
        }

        /// <summary>
        /// Event is fired when an error is added to the error log. This is called from
        /// all modules and can be called from software while it is creating a test record. 
        /// Check for the IsAddingTestRecord flag to avoid reentrance.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="errorLogItemAddedArgs"></param>
        protected virtual void OnErrorLogItemAdded(object sender, ErrorLogItemAddedArgs errorLogItemAddedArgs)
        {
            // Adding a record can itself log an error, which would call this handler again; the
            // flag stops that loop.
            if (! IsAddingTestRecord)
            {
                try
                {
                    // Set before the record is added and cleared in finally, so an exception
                    // cannot leave the handler disabled for good.
                    IsAddingTestRecord = true;
                    // The record name includes the priority, for example "ErrorLogError", so
                    // errors of different levels stay apart.
                    string testName = "ErrorLog" + errorLogItemAddedArgs.Item.Priority.ToString();
                    AddTestRecord(testName, 0, -2147205102, errorLogItemAddedArgs.Item.Message, false);
                }
                finally
                {
                    IsAddingTestRecord = false;
                }
            }
        }

        /// <summary>
        /// Reports any factory correction or calibration errors
        /// </summary>
        public void ReportCorrectionValidationErrors()
        {
            // Null or empty means no correction errors were collected, so nothing is reported.
            if (!String.IsNullOrEmpty(mCorrectionErrors))
            {
                // The errors are stored as a single string separated by semicolons; empty entries
                // from a trailing ";" are skipped below.
                string[] errors = mCorrectionErrors.Split(';');
                foreach (var e in errors)
                {
                    if (!String.IsNullOrEmpty(e))
                    {
                        // This is correct behavior according to the definitions of the test levels
                        //     Verification: ensures module specifications are met
                        //     Diagnostic: diagnoses a failed verification test
                        ErrorLog.AddError(new SelfTestFailedException(e));
                    }
                }
            }
        }
    }
}

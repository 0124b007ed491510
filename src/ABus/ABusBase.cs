using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Core.Utility.Log;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Events;
using Keysight.ModularInstruments.Core.Breckenridge.Events;
using Keysight.ModularInstruments.Core.ABus;
namespace Keysight.ModularInstruments.Core.Breckenridge.ABus
{
    /// <summary>
    /// Contains the base functionality commonly used to work with modular and 
    /// non-modular ABus versions of Breckenridge modules. 
    /// </summary>
    public class ABusBase : Keysight.ModularInstruments.Core.Settings.SettingsBase, IABusAccess, IDisposable
    {
        #region Delegates & Enums
        /// <summary>
        /// Implement this delegate inside your module to convert the node's units to something
        /// with meaning to the modules.  
        /// </summary>
        /// <param name="reading"></param>
        /// <returns></returns>
        public delegate double ConversionRoutine(double reading);

        private SingleSampleCompleteDelegate mSingleSampleCompleteDelegate;
        private MultipleSamplesCompleteDelegate mMultipleSamplesCompleteDelegate;

        /// <summary>
        /// Adc behavior when converting the analog input voltage to an 
        /// integer.
        /// </summary>
        public enum ADCType
        {
            /// <summary>
            /// CLK is 200 -0x8000.  
            /// </summary>
            Bipolar16Bit,
            /// <summary>
            /// CLK is 200 till 0xFFFF
            /// </summary>
            Unipolar16Bit, //in legacy modules this is bipolar 15 and an extra single bit

        }
        #endregion

        public const int ABUS_OFFSET_SLUG_001 = 0;
        public const int ABUS_OFFSET_SLUG_002 = 64;
        public const int ABUS_OFFSET_SLUG_003 = 128;
        public const int ABUS_OFFSET_SLUG_004 = 192;
        public const int ABUS_OFFSET_EXTENDER = 256;
        public const int ABUS_OFFSET_CUSTOM = 448;
        protected const int ABUS_OFFSET_MASK = 448;
        protected const uint MINIMUM_SAMPLE_PERIOD = 800;
        protected const uint MAXIMUM_SAMPLE_PERIOD = 65535;
        protected const ushort MAX_NUM_SAMPLES = 2048;

        /// <summary>
        /// Node information regarding an ABus node.
        /// </summary>
        public class NodeInfo
        {
            /// <summary>
            /// The category of the ABus node. (Slug, Extender, Custom)
            /// </summary>
            public ABusNodeCategory Category { get; set; }

            /// <summary>
            /// The name of the ABus node. (SuAdcRef50MO, SuAdcVg0M, etc.).  VXI modules 
            /// not listed here pull this name from the enum's straight name mapping.
            /// </summary>
            public string Name { get; set; }
            
            /// <summary>
            /// The enum type of the Abus node;
            /// </summary>
            public Type EnumType { get; set; }
            /// <summary>
            /// The enum value of the ABus node.
            /// </summary>
            public int EnumValue { get; set; }

            /// <summary>
            /// The scaling of the ABus node.  This is generally expected to be controlled
            /// by the ConversionRoutine.
            /// </summary>
            public float Scaling { get; set; }

            /// <summary>
            /// The offset of the ABus node.
            /// </summary>
            public float Offset { get; set; }

            /// <summary>
            /// The units of the ABus node.  For Breckenridge, this is expected to be Volts
            /// </summary>
            public string Units { get; set; }
            
            /// <summary>
            /// Delegate of the method to convert the volts from the ABus to something more meaningful.
            /// </summary>
            public ConversionRoutine Convert { get; set; }

            /// <summary>
            /// True if the select reg should use the alternate ADC input.
            /// </summary>
            public bool UseAlternateADC { get; set; }
        }

        /// <summary>
        /// The base implementation of the ABus routines for a module.
        /// </summary>
        /// <param name="modulebase"></param>
        /// <param name="slugAbusSelectBF"></param>
        /// <param name="slugAbusSelectReg"></param>
        /// <param name="adcInputVoltsAtFullScale"></param>
        /// <param name="adcType"></param>
        protected ABusBase(ICoreModule modulebase, IBitField slugAbusSelectBF, IRegister slugAbusSelectReg, double adcInputVoltsAtFullScale, ADCType adcType)
            : this(modulebase, slugAbusSelectBF, slugAbusSelectReg, adcInputVoltsAtFullScale, adcType, null)
        {

        }

        /// <summary>
        /// The base implementation of the ABus routines for a module with a custom ADC.
        /// </summary>
        /// <param name="modulebase"></param>
        /// <param name="slugAbusSelectBF"></param>
        /// <param name="slugAbusSelectReg"></param>
        /// <param name="adcInputVoltsAtFullScale"></param>
        /// <param name="adcType"></param>
        /// <param name="customAdc"></param>
        protected ABusBase(ICoreModule modulebase, IBitField slugAbusSelectBF, IRegister slugAbusSelectReg, double adcInputVoltsAtFullScale, ADCType adcType, ISimpleAdc customAdc)
        {
            // The slug select register and field may be null for modules without a slug; every
            // later slug step checks mRegSlugNode before it touches them.
            mBfSlugNode = slugAbusSelectBF;
            mRegSlugNode = slugAbusSelectReg;

            mAdcInputVoltsAtFullScale = adcInputVoltsAtFullScale;
            mCustomAdc = customAdc;

            mModule = modulebase;
            mCommonReg = mModule.CommonReg;
            // CommonReg supplies the ABus control, sample period, status, command and buffer
            // registers, so nothing here can work without it; failing in the constructor keeps the
            // failure out of the first capture.
            if (mCommonReg == null)
            {
                throw new InternalApplicationException("registers must be created before ABus is created");
            }

            mADCType = adcType;

            // Reset with true marks every property as pending, so the first UpdateRegValues writes
            // all ABus fields to the registers instead of relying on whatever the hardware already
            // holds.
            Reset(true);
        }


        /// <summary>
        /// Serializes configure, update, apply and start. It is a Monitor lock, so one thread can
        /// reenter it, as ReadABusNode does when it calls the property setters and StartCapture
        /// while already holding it.
        /// </summary>
        private readonly object mAbusTransactionLock = new object();

        /// <summary>
        /// The public ranges are one-based, but the registers hold the value minus one: averages
        /// 1..65536 are stored as 0..65535, and samples 1..2048 are stored as 0..2047.
        /// </summary>
        private readonly PropertyLimits<uint> mAverageLimits = new PropertyLimits<uint>(1, 65536);
        private readonly PropertyLimits<uint> mSamplePeriodLimits = new PropertyLimits<uint>(MINIMUM_SAMPLE_PERIOD, MAXIMUM_SAMPLE_PERIOD);
        private readonly PropertyLimits<ushort> mSamplesLimits = new PropertyLimits<ushort>(1, MAX_NUM_SAMPLES);

        /// <summary>
        /// Stored as the register encoding (Averages - 1), so the value 0 means one average.
        /// </summary>
        private uint mNumAvgs;
        /// <summary>
        /// Stored as the register encoding (period - 1). The initializer keeps the raw value 800,
        /// so the getter reads 801 until the first set or ResetProperties.
        /// </summary>
        private uint mSamplePeriod200MhzClks = MINIMUM_SAMPLE_PERIOD;

        /// <summary>
        /// Stored as the register encoding (Samples - 1), so the value 0 means one sample.
        /// </summary>
        private ushort mNumSamples;

        /// <summary>
        /// Set by StartCapture, or by ApplyRegValuesToHw once it holds the semaphore. It is cleared
        /// just before the capture command is written, so one request triggers at most one capture.
        /// </summary>
        private bool mStartCapture;
        private bool mStartCaptureOnApply;

        protected IDictionary<int, NodeInfo> mNodeInfoArrayCarrier;
        protected IDictionary<int, NodeInfo> mNodeInfoArraySlug;


        #region Reg Values
        protected readonly Dictionary<string, NodeInfo> mNodeInfoMap = new Dictionary<string, NodeInfo>(StringComparer.CurrentCultureIgnoreCase);
        #endregion

        /// <summary>
        /// A common register instance for the module this channel/client instance is linked to
        /// </summary>
        protected readonly CommonReg mCommonReg;

        /// <summary>
        /// The module we're bolted onto
        /// </summary>
        protected ICoreModule mModule;



        /// <summary>
        /// Bit values for the pending-change tracking of SettingsBase. All covers the five
        /// register-backed settings and leaves out StartCaptureOnApply, which is tracked through
        /// mStartCaptureOnApply.
        /// </summary>
        protected enum PropertyChanged : uint
        {
            None = 0,
            NumAvgs = 0x01,
            SamplePeriod = 0x02,
            NumSamples = 0x04,
            CarrierNode = 0x08,
            SlugNode = 0x10,
            StartCaptureOnApply = 0x20,
            All = NumAvgs | SamplePeriod | NumSamples | CarrierNode | SlugNode,
        }
        [Flags]
        protected enum ExamplePropertyChanged : uint
        {
            All = 0xFFFFFFFF,
            NumAvgs = 0x01,
            SamplePeriod = 0x02,
            NumSamples = 0x04,
            CarrierNode = 0x08,
            SlugNode = 0x10,
            StartCaptureOnApply = 0x20,
        }
        /// <summary>
        /// The two dirty flags are kept separately because the carrier registers go out through
        /// RegApply, while the slug register is applied on its own.
        /// </summary>
        protected bool mABusRegSettingsDirtyCarrier = true;
        protected bool mABusRegSettingsDirtySlug = true;
        /// <summary>
        /// Set whenever a node selection changes, so the next capture waits an extra 0.5 ms for the
        /// analog path to settle.
        /// </summary>
        protected bool mIsSettlingNeeded = true;

        /// <summary>
        /// Holds a failure from the completion thread or the interrupt handler. The next result
        /// reader rethrows it once and then clears it.
        /// </summary>
        private Exception mCachedCaptureException;
        /// <summary>
        /// A snapshot taken in UpdateRegValues. Completion handling and result readers use it, so
        /// changing the properties after a start does not change how the current capture is read or
        /// scaled.
        /// </summary>
        protected CurrentCaptureInfo mCurrentCaptureInfo;

        protected double mLastSingleSampleResult;
        protected double[] mLastMultiSampleResult;
        protected double mLastMultiSampleResultMax;
        protected double mLastMultiSampleResultMin;
        private int[] mLastMultiSampleResultUnscaled;

        protected IBitField mBfSlugNode;
        private readonly IRegister mRegSlugNode;
        /// <summary>
        /// A binary semaphore held from the start of a capture until completion handling releases
        /// it. The result readers block on it, and this is what makes them wait for fresh data.
        /// </summary>
        protected readonly Semaphore mSemaphore = new Semaphore(1, 1);
        private readonly double mAdcInputVoltsAtFullScale;
        private readonly ADCType mADCType;
        protected readonly ISimpleAdc mCustomAdc;

        protected struct CurrentCaptureInfo
        {
            public double mDurationSecs;
            public int mTimeoutMillisecs;

            public UInt32 mSamplesCollected;
            public UInt32 mAveragesPerSample;
            public bool mIsPolling;
        }




        /// <summary>
        /// The base module will initalize all the things it sees possible into the class so that there's
        /// consistency across all of the modules.  Child classes should specify what is unique.
        /// </summary>
        public override void Reset(bool SetDefaultRegValues)
        {
            // When false, the pending flags are left as they are, so any edits not yet written
            // stay queued.
            if (SetDefaultRegValues)
            {
                SetPropertyChangePending(PropertyChanged.All);
            }

            base.Reset(SetDefaultRegValues);
        }


        public virtual void GetLimits(string name, out double clockRate,
                                      out int minClockDivisor,
                                      out int maxClockDivisor,
                                      out int maxSamples,
                                      out int maxAverages)
        {
            // 200 MHz is the sample clock, so a divisor of 800 gives a 4 µs sample period.
            clockRate = 200E6;
            minClockDivisor = (int)MINIMUM_SAMPLE_PERIOD;
            maxClockDivisor = (int)MAXIMUM_SAMPLE_PERIOD;
            maxSamples = MAX_NUM_SAMPLES;
            // The reported maximum is 32768, which is half of the 65536 that the Averages setter
            // accepts.
            maxAverages = 65536 / 2;
        }

        /// <summary>
        /// Set a method handle that is executed when the ADC capture is complete
        /// </summary>
        public SingleSampleCompleteDelegate SingleSampleCompleteDelegate
        {
            set { mSingleSampleCompleteDelegate = value; }
            get { return mSingleSampleCompleteDelegate; }
        }

        public MultipleSamplesCompleteDelegate MultipleSamplesCompleteDelegate 
        {
            set { mMultipleSamplesCompleteDelegate = value; }
            get { return mMultipleSamplesCompleteDelegate; }
        }

        protected virtual bool CarrierIsSelectingSlugNodes
        {
            // Derived modules must override this. It decides whether results are looked up in the
            // slug table or the carrier table.
            get { throw new NotSupportedException(); }
        }





        #region Reading the result
        /// <summary>
        /// Return the result of the most recently completed measurement when
        /// 1) either the async handler returns, and subsequently if you're polling
        /// 2) After ApplyRegValuesToHw returns if you're polling
        /// </summary>
        /// <returns></returns>
        public double LastSingleSampleResult(out string units)
        {
            // Blocks until completion handling releases the semaphore, or until the capture
            // timeout. The finally block releases again, so the semaphore is free for the next
            // capture whether the wait succeeds or throws.
            try
            {
                //this was discussed and agreed to wait for a long time -
                //what if there is a cushion and a single routine that did the delay and
                //gathering - however collecting pre delay is also important.
                //yes the cushion works if you only have one thread.
                WaitOnSemaphore(mCurrentCaptureInfo.mTimeoutMillisecs, "Timeout waiting for ABus capture results. ");

                // A completion that failed still releases the semaphore, so the stored exception
                // is checked here. Without this check, stale or partial data would be returned as
                // if the capture had succeeded.
                if (mCachedCaptureException != null)
                {
                    //unlikely the mutex is released w/o a result, but since this is an unlikely 
                    //state and sohuld be rarely called, put in for safety
                    Exception ex = mCachedCaptureException;
                    mCachedCaptureException = null;
                    throw ex;
                }

                double tmp = mLastSingleSampleResult;
                if (CarrierIsSelectingSlugNodes)
                {
                    // Units come from the node recorded at update time, not from the currently
                    // selected node, so selecting a new node after a start does not mislabel the
                    // result.
                    units = mNodeInfoArraySlug[GetCurrentCaptureNodeSlug].Units;
                }
                else
                {
                    units = mNodeInfoArrayCarrier[GetCurrentCaptureNodeCarrier].Units;
                }
                return tmp;

            }
            finally
            {
                ReleaseABus();
            }
        }

        /// <summary>
        /// Return the result of the most recently completed multi sample measurement when
        /// 1) either the async handler returns, and subsequently if you're polling
        /// 2) After ApplyRegValuesToHw returns if you're polling
        /// </summary>
        /// <returns></returns>
        public double[] LastMultipleSampleResult(out double min, out double max, out string units)
        {
            // Same wait, error and release sequence as LastSingleSampleResult, applied to the full
            // sample array.
            try
            {
                //this was discussed and agreed to wait for a long time -
                //what if and extra second is added to the wait, and a single routine that did the delay and
                //gathering.
                WaitOnSemaphore(mCurrentCaptureInfo.mTimeoutMillisecs, "Timeout waiting for ABus capture results. ");

                if (mCachedCaptureException != null)
                {
                    //unlikely the mutex is released w/o a result, but since this is an unlikely 
                    //state and sohuld be rarely called, put in for safety
                    Exception ex = mCachedCaptureException;
                    mCachedCaptureException = null;
                    throw ex;
                }

                // Returns a copy, because every completion replaces mLastMultiSampleResult.
                double[] data = CreateCopyOfDataArray();
                min = mLastMultiSampleResultMin;
                max = mLastMultiSampleResultMax;
                if (CarrierIsSelectingSlugNodes)
                {
                    units = mNodeInfoArraySlug[GetCurrentCaptureNodeSlug].Units;
                }
                else
                {
                    units = mNodeInfoArrayCarrier[GetCurrentCaptureNodeCarrier].Units;
                }
                return data;
            }
            finally
            {
                ReleaseABus();
            }

        }

        /// <summary>
        /// Throws if no multi-sample capture has completed yet, because the array is still null.
        /// </summary>
        protected double[] CreateCopyOfDataArray()
        {

            int dataLength = mLastMultiSampleResult.Length;

            //HACK: don't return a reference to our array -- simplifying overkill
            //returning a copy, since 
            //Selecting the node can come at any time, and we allocate new arrays -
            //Therefore you would be handed references that were changed by a later measurment =-(
            double[] data = new double[dataLength];
            // BlockCopy counts in bytes, so the element count is multiplied by sizeof(double). For
            // example, 2048 samples copy 16384 bytes.
            Buffer.BlockCopy(mLastMultiSampleResult, 0, data, 0, dataLength * sizeof(double));
            return data;
        }
        #endregion

        #region Starting Captures and Buffer IO
        /// <summary>
        /// User is first expected to select a node and perhaps set desired configuration.
        /// Start capture triggers the ABUS Capture-- via the registers.
        /// It may apply a delay, but ultimately it starts the process of overwriting the 
        /// buffer with new results.
        /// </summary>
        public virtual void StartCapture()
        {
            // Pending property edits are written into the register images before the semaphore is
            // taken. Otherwise the capture would run with the previous settings and the previous
            // timeout.
            lock (mAbusTransactionLock)
            {
                if (AnyPropertyChangePending)
                {
                    UpdateRegValues(false);
                }
                // Waits at most 1 s for an earlier capture to finish releasing the bus.
                if (!AcquireABus(1000))
                {
                    throw new Utility.SoftwareTimeoutException("Failed to get Mutex to start ABus Capture after 1000 mS");
                }

                //in case apply throws
                try
                {
                    mStartCapture = true;
                    ApplyRegValuesToHw(false);
                }
                catch
                {
                    ReleaseABus();
                    throw;
                }

            }
        }
        #endregion

        #region Specialized
        /// <summary>
        /// Allows the code to capture when doing a base apply, this will release the sustained
        /// ability to have a wait on start capture property, which would be satisfied
        /// </summary>
        public bool StartCaptureOnApply {
            // When set, the next ApplyRegValuesToHw starts a capture if it can take the semaphore
            // without waiting. The flag is cleared in either case.
            get { return mStartCaptureOnApply; }
            set { mStartCaptureOnApply = value; }
        }
        #endregion

        #region Common Properties
        /// <summary>
        /// Capture time is samples × averages × period in 5 ns clocks. For example, 1 × 1 × 800 × 5
        /// ns = 4 µs, and 2048 × 100 × 800 × 5 ns ≈ 0.82 s.
        /// </summary>
        public double MeasDuration
        {
            //N=200 Mhz * num avg * num samples * sample period 
            //5 ns per count of 200 mhz
            get { return (double)Samples * Averages * ADCSamplePeriod * 5E-9; }
        }

        public uint Averages
        {
            //configurable as 1 to 65536
            //filled as 0 to 65535
            get { return mNumAvgs + 1; }
            set {
                // Validation runs before the subtraction, so a value of 0 is rejected rather than
                // wrapping to uint.MaxValue.
                mAverageLimits.CheckValidity(value, "Averages", ErrorLog);
                // 65536 passes validation and is stored as 65535, the largest value the field can
                // hold.
                SetIfPropertyChanged(ref mNumAvgs, value - 1, PropertyChanged.NumAvgs);
            }
        }

        public uint ADCSamplePeriod
        {
            //configurable as 800 to 0xffff
            //filled as 799 to 0xfffe
            get { return (ushort)(mSamplePeriod200MhzClks + 1); }
            set
            {
                mSamplePeriodLimits.CheckValidity(value, "ADC Sample Period", ErrorLog);
                // Validated to 800–65535 first, so value - 1 always fits in a ushort.
                SetIfPropertyChanged(ref mSamplePeriod200MhzClks, (ushort)(value - 1), PropertyChanged.SamplePeriod);
            }
        }

        public uint MaxSamples
        {
            get { return MAX_NUM_SAMPLES; }
        }

        public ushort Samples //ushort is not CLS compliant -
        {
            // Adds one to the stored value. For example, a stored 2047 reads as 2048 samples.
            get { return (ushort)(mNumSamples + 1); }
            set
            {
                mSamplesLimits.CheckValidity(value, "Samples", ErrorLog);
                // Validated to 1–2048 first, so subtracting one never underflows.
                SetIfPropertyChanged(ref mNumSamples, (ushort)(value - 1), PropertyChanged.NumSamples);
            }
        }

        /// <summary>
        /// Mimic NiDab Common, but use the typeless ushorts.    
        /// Currently this routine is not polling, instead it waits for the interrupt handler
        ///   and will throw if enough time passes that the data would be stale
        /// </summary>
        /// <param name="averages"></param>
        /// <param name="units"></param>
        /// <returns></returns>
        protected virtual double ReadABusNode(ushort averages, out string units)
        {
            lock (mAbusTransactionLock)
            {
                // A single-sample read always uses the minimum period, whatever was configured
                // before.
                ADCSamplePeriod = ABusBase.MINIMUM_SAMPLE_PERIOD; //this is the only value that is accurate for the 2
                Averages = averages;
                Samples = 1;
                StartCapture();
                // The lock is still held while this waits for the result, so no other thread can
                // reconfigure the bus between the start and the read.
                return LastSingleSampleResult(out units);
            }
        }

        protected virtual double[] ReadABusNode(ushort adcSamplePeriod, ushort averages, ushort samples,
                out double min, out double max, out string units)
        {
            lock (mAbusTransactionLock)
            {
                ADCSamplePeriod = adcSamplePeriod;
                Averages = averages;
                Samples = samples;
                StartCapture();
                return LastMultipleSampleResult(out min, out max, out units);
            }
        }


        protected void CreateAndInitializeNodeInfoArray(Type nodeEnum, out IDictionary<int, NodeInfo> nodeInfoArray)
        {
            CreateAndInitializeNodeInfoArray(nodeEnum, out nodeInfoArray, true);
        }

        protected void CreateAndInitializeNodeInfoArray(Type nodeEnum, out IDictionary<int, NodeInfo> nodeInfoArray, bool legacyModule)
        {
            Array values = Enum.GetValues(nodeEnum);

            // The dictionary is keyed by the enum's numeric value. Enum members that share a value
            // end up as a single entry, and the last one wins.
            nodeInfoArray = new Dictionary<int, NodeInfo>(values.Length + 1);


            // This fails with an invalid cast if the enum's underlying type is not int.
            foreach (int value in values)
            {
                var node = new NodeInfo()
                {
                    EnumType = nodeEnum,
                    EnumValue = value,
                    Name = Enum.GetName(nodeEnum, value) ?? string.Empty,
                    Scaling = 1.0f,
                    Offset = 0.0f,
                    Units = "V",
                };

                if (legacyModule)
                {
                    // At this point nodeInfoArray is a new local dictionary, so the comparison
                    // only matches when mNodeInfoArrayCarrier itself is being passed as the out
                    // argument.
                    node.Category = (nodeInfoArray == mNodeInfoArrayCarrier) ?
                        ABusNodeCategory.Carrier : ABusNodeCategory.Slug;
                }
                else switch (value & ABUS_OFFSET_MASK)
                    {
                        case ABUS_OFFSET_SLUG_001:
                            node.Category = ABusNodeCategory.Slug;
                            break;
                        case ABUS_OFFSET_SLUG_002:
                            node.Category = ABusNodeCategory.Slug1;
                            break;
                        case ABUS_OFFSET_SLUG_003:
                            node.Category = ABusNodeCategory.Slug2;
                            break;
                        case ABUS_OFFSET_SLUG_004:
                            node.Category = ABusNodeCategory.Slug3;
                            break;
                        case ABUS_OFFSET_EXTENDER:
                            node.Category = ABusNodeCategory.Extender;
                            break;
                        case ABUS_OFFSET_CUSTOM:
                            node.Category = ABusNodeCategory.Carrier;
                            break;
                        default:
                            node.Category = ABusNodeCategory.Slug;
                            break;
                    }
                // Nodes are stored by value in the per-table dictionary and by name in the shared
                // case-insensitive map. A name that appears again in a later table replaces the
                // earlier map entry.
                nodeInfoArray[node.EnumValue] = node;

                if (!string.IsNullOrEmpty(node.Name))
                {
                    mNodeInfoMap[node.Name] = node;
                }
            }

        }


        #region Access Mediation
        /// <summary>
        /// Thread safe semaphore access.
        /// </summary>
        /// <param name="timeoutMillis"></param>
        /// <returns></returns>
        protected bool AcquireABus(int timeoutMillis)
        {
            // Returns false on timeout; the caller decides whether that is an error.
            return mSemaphore.WaitOne(timeoutMillis);
        }


        /// <summary>
        /// Ends with the semaphore released whether or not it was held. A zero-wait take that
        /// succeeds is given back, and a second release follows only if Release reports a count
        /// above zero. A release that would exceed the maximum of one throws
        /// SemaphoreFullException, which the empty catch absorbs.
        /// </summary>
        protected void ReleaseABus()
        {
            try
            {
                if (mSemaphore.WaitOne(0))
                {
                    if (mSemaphore.Release() > 0)
                    {
                        mSemaphore.Release();
                    }
                }
                else
                {
                    //just release again
                    mSemaphore.Release();
                }
            }
            catch
            {

            }
        }

        protected void WaitOnSemaphore(int timeoutMillisecs, string errorString)
        {
            if (!AcquireABus(timeoutMillisecs))
            {
                // On timeout in interrupt mode, the handler is removed so that a late completion
                // does not run against a later capture.
                if (!mCurrentCaptureInfo.mIsPolling)
                {
                    ((CommonCoreEvents)mModule.CoreEvents).ABusCollectionComplete -= this.AbusCaptureCompleteInterruptHandler;
                }

                string msg = string.Format("{0} Waited:{1} mS", errorString, timeoutMillisecs);
                mLogger.LogAppend(new LoggingEvent(LogLevel.Exception, msg));
                throw new Utility.HardwareTimeoutException(msg);
            }
        }

        #endregion
        #endregion

        #region POND Methods
        public override bool AnyPropertyChangePending
        {
            get
            {
                //we check for start capture because while this is not a common 'property'
                //it must be satisfied during the Update and Apply functions-
                return base.AnyPropertyChangePending || mStartCapture || mStartCaptureOnApply || EnablePolling != mCurrentCaptureInfo.mIsPolling;
            }
        }

        /// <summary>
        /// Reset the properties of this class-- useful for parents.
        /// </summary>
        public override void ResetProperties()
        {
            Averages = 1;
            Samples = 1;
            ADCSamplePeriod = ABusBase.MINIMUM_SAMPLE_PERIOD;
            StartCaptureOnApply = false;
            
            // Frees the bus in case a capture was abandoned while it still held the semaphore.
            ReleaseABus();

            // Now set the property change pending flag so I know I need to write some
            // register values to affect the changes
            SetPropertyChangePending(PropertyChanged.All);
        }

        public override void ResetDefaultRegValues()
        {
        }

        public override void Validate()
        {
        }

        public override bool AnyRegSettingsDirty
        {
            // A pending capture makes the settings count as dirty, so the framework still calls
            // ApplyRegValuesToHw even when no register changed.
            get { return (mABusRegSettingsDirtyCarrier || mABusRegSettingsDirtySlug || mStartCapture || mStartCaptureOnApply); }
        }

        public override void ClearDirtyRegSettings()
        {
            base.ClearDirtyRegSettings();
            mABusRegSettingsDirtyCarrier = false; 
            mABusRegSettingsDirtySlug = false;
        }

        public override void UpdateRegValues(bool ForceApply)
        {
            lock (mAbusTransactionLock)
            {
                if(ForceApply)
                {
                    SetPropertyChangePending(PropertyChanged.All);
                }

                // Writes only into the register images here. The hardware is written later, in
                // ApplyRegValuesToHw.
                if (PropertyChangePending(PropertyChanged.CarrierNode))
                {
                    // Throws KeyNotFoundException if the carrier node value has no entry in the
                    // carrier table.
                    var nodeInfoCarrier = mNodeInfoArrayCarrier[NodeAsIntCarrier];
                    mCommonReg.ABusCntrl.Field((uint)CommonReg.ABusCtrlBitFields.NodeSelect).Value = NodeAsIntCarrier;
                    mCommonReg.ABusCntrl.Field((uint)CommonReg.ABusCtrlBitFields.AdcInput).Value = nodeInfoCarrier.UseAlternateADC ? 1 : 0;

                    ClearPropertyChangePending(PropertyChanged.CarrierNode);
                    mABusRegSettingsDirtyCarrier = true;
                    mIsSettlingNeeded = true;
                }

                if (PropertyChangePending(PropertyChanged.NumSamples))
                {
                    mCommonReg.ABusCntrl.Field((uint)CommonReg.ABusCtrlBitFields.NumSamples).Value = mNumSamples;
                    ClearPropertyChangePending(PropertyChanged.NumSamples);
                    mABusRegSettingsDirtyCarrier = true;
                }

                if (PropertyChangePending(PropertyChanged.NumAvgs))
                {
                    mCommonReg.ABusSmplPer.Field((uint)CommonReg.ABusSmplPerioBitFields.NumberOfAvgs).Value = (int)mNumAvgs;
                    ClearPropertyChangePending(PropertyChanged.NumAvgs);
                    mABusRegSettingsDirtyCarrier = true;
                }

                if (PropertyChangePending(PropertyChanged.SamplePeriod))
                {
                    mCommonReg.ABusSmplPer.Field((uint)CommonReg.ABusSmplPerioBitFields.SamplePeriod).Value = (int)mSamplePeriod200MhzClks;
                    ClearPropertyChangePending(PropertyChanged.SamplePeriod);
                    mABusRegSettingsDirtyCarrier = true;
                }

                // Modules without a slug register skip this step, and SlugNode then stays pending.
                if (PropertyChangePending(PropertyChanged.SlugNode) && (mRegSlugNode != null))
                {
                    mBfSlugNode.Value = NodeAsIntSlug;
                    ClearPropertyChangePending(PropertyChanged.SlugNode);
                    mABusRegSettingsDirtySlug = true;
                    mIsSettlingNeeded = true;
                }

                // store the current instrument state for the current capture so that it
                // doesn't mess with the Boundless user
                mCurrentCaptureInfo.mDurationSecs = MeasDuration;
                mCurrentCaptureInfo.mAveragesPerSample = Averages;
                mCurrentCaptureInfo.mSamplesCollected = Samples;
                mCurrentCaptureInfo.mIsPolling = EnablePolling;

                //The timeout need be no nore than several msec longer than measurement time
                int timeoutMS = (int)(1000 * mCurrentCaptureInfo.mDurationSecs);
                if (timeoutMS < 10000)
                {
                    timeoutMS += 2000;
                }
                else if (timeoutMS < 30000)
                {
                    //10% margin
                    timeoutMS += timeoutMS / 9;
                }
                else
                {
                    //20% margin up to 1 min collection
                    timeoutMS += 6000;
                }

                mCurrentCaptureInfo.mTimeoutMillisecs = timeoutMS;

                //Prepare the last data result to receive the soon to be available ADC data
                SetCurrentCaptureNodeCarrier();
                if (mRegSlugNode != null)
                {
                    SetCurrentCaptureNodeSlug();
                }  
            }

        }


        /// <summary>
        /// Store off the most recent setting of the node in some variable or queryable location
        /// </summary>
        protected virtual void SetCurrentCaptureNodeSlug()
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Store off the most recent setting of the node in some variable or queryable location
        /// </summary>
        protected virtual void SetCurrentCaptureNodeCarrier()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Return the Slug node's previous update cycle value so that the previous result
        /// can be converted properly.
        /// </summary>
        protected virtual int GetCurrentCaptureNodeSlug
        {
            get { throw new NotSupportedException(); }
        }
        protected virtual int GetCurrentCaptureNodeCarrier
        {
            get { throw new NotSupportedException(); }
        }


        protected virtual int NodeAsIntCarrier
        {
            get { throw new NotSupportedException(); }
        }
        protected virtual int NodeAsIntSlug
        {
            get { throw new NotSupportedException(); }
        }

        #region Node Methods
        /// <summary>
        /// Meant for end-user use if first set private, allows you to select a node 
        /// without taking a measurement afterward
        /// </summary>
        /// <param name="name"></param>
        public virtual void SelectNode(string name)
        {
            SelectNode(FindNode(name));
        }

        virtual protected void SelectNode(NodeInfo info)
        {
            throw new NotSupportedException();
        }
        #endregion

        public override void ApplyRegValuesToHw(bool ForceApply)
        {
            lock (mAbusTransactionLock)
            {
                // With no slug node table there is no node to scale against, so a requested
                // capture is dropped with an exception. An apply without a capture just returns.
                if (CarrierIsSelectingSlugNodes && mNodeInfoArraySlug == null)
                {
                    if (mStartCapture)
                    {
                        // Cleared before throwing, so the failed request is not retried on the
                        // next apply.
                        mStartCapture = false;
                        throw new Exception("ABus Node 'RfABus' not a valid capture node for this module. ABus capture not made.");
                    }
                    else
                    {

                        if (StartCaptureOnApply)
                        {
                            mModule.ErrorLog.AddWarning("ABus Node 'RfABus' not a valid capture node for this module. Captured data is meaningless");
                        }
                        //nothing more we can do 
                        return;
                    }
                }


                // Call ApplyRegValues for any registers that are not applied by
                // the the larger framework or core apply
                if (mRegSlugNode != null)
                {
                    // The slug register is applied directly because the common register apply
                    // below does not cover it.
                    mRegSlugNode.Apply(mModule.ActiveDriver, ForceApply);  //model this as the swrod register
                }
                mABusRegSettingsDirtySlug = false;

                if (mABusRegSettingsDirtyCarrier | ForceApply)
                {
                    // Applies the common register array with the arguments 1 and 2, which are
                    // passed through as they stand.
                    mModule.RegApply(mModule.ActiveDriver, mCommonReg.RegArrayCommon, 1, 2, ForceApply);
                    mABusRegSettingsDirtyCarrier = false;
                }
                //nothing from the bases is handling abus anymore.

                // The StartCaptureOnApply will set mStartCapture using proper mutex access
                if (StartCaptureOnApply && (mStartCapture == false))
                {
                    StartCaptureOnApply = false;
                    // A zero timeout keeps apply from blocking. If the bus is busy, the capture is
                    // skipped and a warning is logged.
                    if (AcquireABus(0))
                    {
                        mStartCapture = true;
                    }
                    else
                    {
                        mModule.ErrorLog.AddWarning("Unable to get mutex to make ABus capture on Apply. Measurement not made.");
                    }
                }

                if (mStartCapture)
                {
                    mCachedCaptureException = null;

                    // Now trigger the measurement if there is a pending ABUS
                    // measurement request
                    mStartCapture = false;
                    // Waits 0.5 ms after a node change, then 0.2 ms before every capture, so the
                    // input has settled before conversion starts.
                    if (mIsSettlingNeeded)
                    {
                        mIsSettlingNeeded = false;
                        HiPerfTimer.BusyWait(0.5e-3);
                    }
                    HiPerfTimer.BusyWait(0.2e-3);
                    // The handler is subscribed before the capture command is written. If it were
                    // added afterward, a fast completion could fire with no handler and the
                    // semaphore would never be released.
                    if (!mCurrentCaptureInfo.mIsPolling)
                    {
                        ((CommonCoreEvents)mModule.CoreEvents).ABusCollectionComplete += this.AbusCaptureCompleteInterruptHandler;
                    }
                    //in general, the race to start result could lose these first results. However,
                    //we are covered by the offset and settling waits applied to the measurement.

                    mCommonReg.Command.Field(CommonCommandBF.InstMeasCapture).Write(1); //avoid the weakly typed BF


                    if (mCurrentCaptureInfo.mIsPolling)
                    {

                        // Start the thread that will poll the status and update counters as necessary
                        ThreadPool.QueueUserWorkItem(this.PollForABusComplete);
                    }
                }
            }
        }


        //the async callback that forwards the handler that can be passed via the driver
        //this should only be called by an async event.
        //This is not a polling event
        private void ABusCaptureCompleteNotification()
        {
            //use the new node that applies next cycle becaues this goes out to users, this
            //is their understanding of the "result array"
            NodeInfo nodeInfo;
            // Runs on the interrupt or polling thread and scales the data with the node snapshot
            // taken at update time.
            if (CarrierIsSelectingSlugNodes)
            {
                nodeInfo = mNodeInfoArraySlug[GetCurrentCaptureNodeSlug];
            }
            else
            {
                nodeInfo = mNodeInfoArrayCarrier[GetCurrentCaptureNodeCarrier];
            }

            // Reads exactly as many words as the snapshot says were captured. ProcessData relies
            // on that length.
            mLastMultiSampleResultUnscaled = mCommonReg.ABusBuf.Read((int)mCurrentCaptureInfo.mSamplesCollected);
            mLastMultiSampleResult = ProcessData(mLastMultiSampleResultUnscaled, nodeInfo, out mLastMultiSampleResultMin, out mLastMultiSampleResultMax);

            if (mMultipleSamplesCompleteDelegate != null)
            {
                // Callbacks get their own copy, so they cannot alter the array that the readers
                // return.
                mMultipleSamplesCompleteDelegate(CreateCopyOfDataArray(), mLastMultiSampleResultMin, mLastMultiSampleResultMax, nodeInfo.Units);
            }

            // The single-sample result and callback are updated only for one-sample captures, so
            // after a multi-sample capture LastSingleSampleResult still holds an older value.
            if (mCurrentCaptureInfo.mSamplesCollected == 1)
            {
                mLastSingleSampleResult = mLastMultiSampleResult[0];

                if (mSingleSampleCompleteDelegate != null)
                {
                    mSingleSampleCompleteDelegate(mLastSingleSampleResult, nodeInfo.Units);
                }
            }

        }
        #endregion


        #region ADC Translate
        /// <summary>
        /// applies the sampling rules as well as teh node rules.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="nodeInfo"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        private double[] ProcessData(int[] data, NodeInfo nodeInfo, out double min, out double max)
        {
            if (data.Length != mCurrentCaptureInfo.mSamplesCollected)
            {
                throw new ApplicationException("Unexpected array size difference in ProcessData");
            }

            double maxVal = double.MinValue;
            double minVal = double.MaxValue;
            double[] retVal = new double[mCurrentCaptureInfo.mSamplesCollected];

            // Volts per count including the averaging sum. For example, with 10 V full scale,
            // Bipolar16Bit and 4 averages, each count is 10 / (32767 × 4) ≈ 76.3 µV.
            double globalScaler;
            switch (mADCType)
            {
                case ADCType.Bipolar16Bit:
                    //Equation should include sign extension CLK32767 - ClK -0x8000
                    //ADC Full Scale Input Range/ (CLK-0x8000 * number of averages)
                    globalScaler = mAdcInputVoltsAtFullScale / (32767 * mCurrentCaptureInfo.mAveragesPerSample);
                    break;
                case ADCType.Unipolar16Bit:
                    //Equation should include sign extension CLK65536-CLK0x0000
                    //ADC Full Scale Input Range/ (CLK-CLK * number of averages)
                    globalScaler = mAdcInputVoltsAtFullScale / (65536.0 * mCurrentCaptureInfo.mAveragesPerSample);
                    break;
                default:
                    throw new ApplicationException("Unhandled adc type");  //unlikely in practice
            }

            double nodeOffset = nodeInfo.Offset;
            // Taking the reciprocal once per capture replaces a division per sample. A Scaling of
            // 0 gives infinite results.
            double nodeScaleInverted = 1.0 / nodeInfo.Scaling;
            for (int idx = 0; idx < mCurrentCaptureInfo.mSamplesCollected; idx++)
            {
                // Each sample is computed as (raw × scaler − Offset) / Scaling. For example, raw
                // 16384 at 10 V bipolar with 1 average gives 5.0 V at the defaults.
                retVal[idx] = (data[idx] * globalScaler - nodeOffset) * nodeScaleInverted;

                // Convert runs after the linear scaling, and min and max are taken from the
                // converted values.
                if (nodeInfo.Convert != null)
                {
                    //override and node driven conversion
                    retVal[idx] = nodeInfo.Convert(retVal[idx]);
                }

                maxVal = Math.Max(retVal[idx], maxVal);
                minVal = Math.Min(retVal[idx], minVal);
            }

            // With zero samples, min stays double.MaxValue and max stays double.MinValue.
            min = minVal;
            max = maxVal;
            return retVal;

        }
        #endregion

        #region Async helpers
        private void PollForABusComplete(Object threadContext)
        {
            //With this handler there is no way to distinguish an error in the measurment from a good measurement.
            //It mlght tbe advantageous to do so.

            try
            {
                bool measurementTimedOut = false;
                long tic = HiPerfTimer.TimeStamp;

                //This will prevent hangs by exiting if the hardware / driver stop talking to us unexpectedly
                double maxWaitPoll = MeasDuration;
                if (maxWaitPoll < 10.0)
                {
                    maxWaitPoll += 1.5;
                }
                else if (maxWaitPoll < 30.0)
                {
                    //10% margin
                    maxWaitPoll *= 1.10;
                }
                else
                {
                    //20% margin up to 1 min collection
                    maxWaitPoll += 5.0;
                }


                // If the done bit already reads 0, no wait loop runs and the buffer is read right
                // away.
                if (mCommonReg.Status.Field(CommonStatusBF.AbusCaptueDone).Read() == 1)
                {
                    int abusCaptureDoneBit;
                    do
                    {
                        // Sleep(0) yields the rest of the time slice to other ready threads, so
                        // this loop does not starve them while it spins.
                        System.Threading.Thread.Sleep(0);
                        if (HiPerfTimer.ElapsedTime(tic) > maxWaitPoll)
                        {
                            string msg = "Time expired polling for 'ABus capture done' after {0:0.0} sec.  Expected meas duration {1:0.0} sec.";
                            msg = string.Format(msg, maxWaitPoll, MeasDuration);
                            mCachedCaptureException = new Utility.HardwareTimeoutException(msg);

                            measurementTimedOut = true;
                            break;
                        }

                        if (mLogger.IsLoggingEnabledFor(LogLevel.Trace))
                        {
                            // Logging is temporarily set to Info around the status read, so trace
                            // output is not flooded by every poll. The lock stops other threads
                            // from changing or observing the level in between.
                            lock(mLogger)
                            {
                                LogLevel tmpLoggingLevel = mLogger.LoggingLevel;
                                mLogger.LoggingLevel = LogLevel.Info;
                                abusCaptureDoneBit = mCommonReg.Status.Field(CommonStatusBF.AbusCaptueDone).Read(); 
                                mLogger.LoggingLevel = tmpLoggingLevel;
                            }
                        }
                        else
                        {
                            abusCaptureDoneBit = mCommonReg.Status.Field(CommonStatusBF.AbusCaptueDone).Read();    
                        }
                    } 
                    while (abusCaptureDoneBit == 1); 

                    //clear the interrupt BSY bit - 
                    //Not sure why this is required, unlike other Oscar modules, where a write to the 0x100 clears it (why?), we seem to have to read..
                    // see WaitUntilDoneCallBack -- it says : "The Done bit is auto-cleared by the device" -- see the Aug 24, 2012 SIG PXI
                    mCommonReg.Status.Field(CommonStatusBF.AbusCaptueDone).Read(); 

                }

                //presumably this thread will go through cheaper because its ultimately
                //destroyed after the user has called LastSingleSampleResult, which is stored
                //in some class variable
                if (!measurementTimedOut)
                {
                    // A timeout skips the buffer read, and the stored exception makes the reader
                    // throw instead of returning old data.
                    ABusCaptureCompleteNotification();
                }

            }
            catch (Exception ex)
            {
                mCachedCaptureException = ex;
            }
            finally
            {
                // Releases on every path, including errors and timeouts, so the reader always
                // wakes up.
                ReleaseABus();
            }
        }
        #endregion

        #region ABus Interrupt Callback
        /// <summary>
        /// Call internal method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void AbusCaptureCompleteInterruptHandler(object sender, EventArgs args)
        {
            try
            {
                // Errors are stored rather than thrown, because an exception on the event thread
                // would not reach the reader.
                ABusCaptureCompleteNotification();
            }
            catch (Exception ex)
            {
                mCachedCaptureException = ex;
            }
            finally
            {
                //this is a safety net - either the unsubscribe is here if
                //   something happened in the above ABus callback, and no exception was thrown
                //   OR, the above callback was never called because something
                //   caused the hardware not to call us back
                try
                {
                    // The handler is removed through the sender's event mask, which works with the
                    // locked configuration used by the event source.
                    CoreEventConfiguration config = sender as CoreEventConfiguration;
                    if (config == null)
                    {
                        mCachedCaptureException = new InternalApplicationException("AbusCaptureCompleteInterruptHandler could not unsubscribe");
                    }
                    else
                    {
                        mModule.CoreEvents.RemoveHandlerFromLockedConfiguration(config.EventMask, this.AbusCaptureCompleteInterruptHandler);
                    }
                }
                catch (Exception ex)
                {
                    // Keeps the first error, so a failure to unsubscribe does not hide a failure
                    // in the capture itself.
                    mCachedCaptureException = mCachedCaptureException ?? ex;
                }

                // This release runs last, after the result and any stored error are in place, so a
                // waiting reader sees them.
                ReleaseABus();
            }
        }

        #endregion

        #region Local Methods
        /// <summary>
        /// Locate and return the matching NodeInfo object, or throw an exception if not found.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        protected NodeInfo FindNode(string name)
        {
            // Name lookup ignores case and follows the current culture.
            if (mNodeInfoMap.ContainsKey(name))
            {
                return mNodeInfoMap[name];
            }
            throw new Exception(string.Format("ABus node '{0}' not found", name));
        }
        #endregion

        #region generic Common Routines
        public virtual string GetNodeNames()
        {
            return GetNodeNames(ABusNodeCategory.All);
        }

        public virtual string GetNodeNames(ABusNodeCategory category)
        {
            var nodeList = new StringBuilder();
            switch (category)
            {
                case ABusNodeCategory.All:
                    if (mNodeInfoMap != null)
                    {
                        foreach (var key in mNodeInfoMap.Keys)
                        {
                            nodeList.Append(key).Append(',');
                        }
                    }
                    break;
                case ABusNodeCategory.Carrier:
                    FilterAndAppendNodes(nodeList, mNodeInfoArrayCarrier, ABusNodeCategory.Carrier);
                    break;

                case ABusNodeCategory.Slug:
                    // Lists every node in the slug table, plus the carrier-table nodes whose
                    // category is Slug.
                    FilterAndAppendNodes(nodeList, mNodeInfoArraySlug, ABusNodeCategory.All);
                    FilterAndAppendNodes(nodeList, mNodeInfoArrayCarrier, ABusNodeCategory.Slug);
                    break;
                case ABusNodeCategory.Slug1:
                    FilterAndAppendNodes(nodeList, mNodeInfoArrayCarrier, ABusNodeCategory.Slug1);
                    break;
                case ABusNodeCategory.Slug2:
                    FilterAndAppendNodes(nodeList, mNodeInfoArrayCarrier, ABusNodeCategory.Slug2);
                    break;
                case ABusNodeCategory.Slug3:
                    FilterAndAppendNodes(nodeList, mNodeInfoArrayCarrier, ABusNodeCategory.Slug3);
                    break;

                case ABusNodeCategory.Extender:
                    FilterAndAppendNodes(nodeList, mNodeInfoArrayCarrier, ABusNodeCategory.Extender);
                    break;
                default: throw new Exception(string.Format("ABus category '{0}' not found", category));
            }
            //trim the last comma

            nodeList.Length -= nodeList.Length > 0 ? 1 : 0;
            return nodeList.ToString();
        }

        /// <summary>
        /// Filter the nodes by their associated category before adding to the nodeList variable.
        /// </summary>
        /// <param name="nodeList"></param>
        /// <param name="nodes"></param>
        /// <param name="filter"></param>
        private void FilterAndAppendNodes(StringBuilder nodeList, IDictionary<int, NodeInfo> nodes, ABusNodeCategory filter)
        {
            if (nodes != null)
            {
                foreach (NodeInfo node in nodes.Values)
                {
                    if (filter == node.Category || filter == ABusNodeCategory.All)
                    {
                        // Only nodes with a non-empty name have a map entry, so unnamed nodes are
                        // left out.
                        if (mNodeInfoMap.ContainsKey(node.Name))
                        {
                            nodeList.Append(node.Name).Append(',');
                        }
                    }
                }
            }
        }

        public virtual string GetNodeUnits(string Name)
        {
            return FindNode(Name).Units;
        }

        public bool EnablePolling { get; set; }

        /// <summary>
        /// Request a measurement from the module. Information stored to locale
        /// </summary>
        /// <param name="nodeName"></param>
        /// <param name="clockDivisor"></param>
        /// <param name="averages"></param>
        /// <param name="ignore"></param>
        /// <param name="points"></param>
        /// <returns></returns>
        public virtual double[] Measure(string nodeName, int clockDivisor, int averages, int ignore, int points)
        {
            SelectNode(FindNode(nodeName));
            double min;
            double max;
            string units;
            // A nonzero ignore count first runs a throwaway capture of that many samples, and its
            // results are discarded. The casts to ushort truncate any value above 65535.
            if (ignore > 0)
            {
                ReadABusNode((ushort)clockDivisor, (ushort)averages, (ushort)ignore, out min, out max, out units);
            }
            return ReadABusNode((ushort)clockDivisor, (ushort)averages, (ushort)points, out min, out max, out units);
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            if (mModule != null)
            {
                try
                {
                    CommonCoreEvents eventSource = mModule.CoreEvents as CommonCoreEvents;
                    if (eventSource != null)
                    {
                        // Removes a handler left subscribed by a capture that never completed, so
                        // the event source no longer points at this object.
                        eventSource.ABusCollectionComplete -= this.AbusCaptureCompleteInterruptHandler;
                    }
                }
                catch
                {
                }

                mModule= null;
            }
            mSemaphore.Dispose();
        }

        #endregion
    }

}

// Stand-in for the instrument framework's trigger layer (Trigger and Core.Module's
// AbstractCoreTrigger): the trigger interface and enums, and a base class whose setters raise
// the pending-change flag of each property so src's UpdateRegValues encodes it.
// Choices (values are written raw into bit fields): TriggerDirection In 0 / Out 1, TriggerMode
// Edge 0 / Level 1, TriggerPolarity ActiveHigh 0 / ActiveLow 1, TriggerTermination Low 0 /
// High 1, PxiTrigger Backplane0..7 = 0..7 (PxiLine0 = Backplane0), TriggerSource TTLTrg0..
// PxieDstarA = 0..6 in src's select order (so the default source is one every trigger supports;
// src's triggers reset with every field pending, the source too); LogicalTrigger
// CrowbarTrigger = Trig1, InternalTrigger = Trig2, PxieStar_Rear = Trig3, PxieStar_Front = Trig4
// (the only values src's constructors accept for those roles).
using System;
using System.ComponentModel;
using System.Linq;
using Keysight.ModularInstruments.Core.Settings;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Trigger;

namespace Keysight.ModularInstruments.Trigger
{
    public enum LogicalTrigger
    {
        Undefined,
        Trig1,
        Trig2,
        Trig3,
        Trig4,
        Trig5,
        Trig6,
        Trig7,
        Trig8,
        Trig9,
        Trig10,
        CrowbarTrigger = Trig1,
        InternalTrigger = Trig2,
        PxieStar_Rear = Trig3,
        PxieStar_Front = Trig4,
    }

    public enum PxiTrigger
    {
        [Description("PXI_TRIG0")] Backplane0,
        [Description("PXI_TRIG0")] PxiLine0 = Backplane0,
        [Description("PXI_TRIG1")] Backplane1,
        [Description("PXI_TRIG2")] Backplane2,
        [Description("PXI_TRIG3")] Backplane3,
        [Description("PXI_TRIG4")] Backplane4,
        [Description("PXI_TRIG5")] Backplane5,
        [Description("PXI_TRIG6")] Backplane6,
        [Description("PXI_TRIG7")] Backplane7,
    }

    public enum TriggerDirection
    {
        In,
        Out,
    }

    public enum TriggerMode
    {
        Edge,
        Level,
    }

    public enum TriggerPolarity
    {
        ActiveHigh,
        ActiveLow,
    }

    public enum TriggerTermination
    {
        Low,
        High,
    }

    public enum TriggerTimeoutMode
    {
        Disabled,
        Cooperative,
    }

    public enum TriggerSource
    {
        TTLTrg0,
        TTLTrg1,
        TTLTrg2,
        TTLTrg3,
        TTLTrg4,
        PxiTrigger0,
        PxieDstarA,
    }

    public interface ICoreTrigger
    {
        string Name { get; }
        LogicalTrigger TriggerId { get; }
        string TriggerType { get; }
        bool Enabled { get; set; }
        double Duration { get; set; }
        double[] DurationLimits { get; }
        bool Invert { get; set; }
        TriggerMode Mode { get; set; }
        TriggerDirection Direction { get; set; }
        TriggerPolarity Polarity { get; set; }
        TriggerTermination InputTermination { get; set; }
        double Threshold { get; set; }
        double[] ThresholdLimits { get; }
        bool OutputDriveEnabled { get; set; }
        PxiTrigger PxiTriggerSelect { get; set; }
        TriggerSource OutputPortSource { get; set; }
        TriggerSource[] SupportedOutputPortSource { get; }
        TriggerTimeoutMode TimeoutMode { get; set; }
        int Timeout { get; set; }
        bool AnyPropertyChangePending { get; }
        bool AnyRegSettingsDirty { get; }
        void Reset();
        void Reset(bool setDefaultRegValues);
        void ResetProperties();
        void ResetDefaultRegValues();
        void Validate();
        void ClearDirtyRegSettings();
        void UpdateRegValues(bool forceApply);
        void ApplyRegValuesToHw(bool forceApply);
        void Apply();
        void Apply(bool forceApply);
        void GenerateTrigger();
    }
}

namespace Keysight.ModularInstruments.Core.Module
{
    public abstract class AbstractCoreTrigger : SettingsBase, ICoreTrigger
    {
        private readonly PropertyLimits<double> mDurationLimits;
        private bool mEnabled;
        private TriggerDirection mDirection;
        private TriggerMode mMode;
        private TriggerPolarity mPolarity;
        private bool mInvert;
        private int mTimeout;

        protected readonly ICoreModule mModuleBase;
        protected double mDuration;
        protected TriggerSource mTrigSrc;
        protected TriggerTimeoutMode mTimeoutMode;

        protected AbstractCoreTrigger(LogicalTrigger whichTrigger, PropertyLimits<double> durationLimits, ICoreModule module)
        {
            TriggerId = whichTrigger;
            mDurationLimits = durationLimits;
            mModuleBase = module;
            ErrorLog = module.ErrorLog;
        }

        public LogicalTrigger TriggerId { get; private set; }
        public string Name { get { return TriggerId.ToString(); } }
        public abstract string TriggerType { get; }

        public bool Enabled
        {
            get { return mEnabled; }
            set { SetIfPropertyChanged(ref mEnabled, value, TriggerPropertyChanged.Enabled); }
        }

        public double Duration
        {
            get { return mDuration; }
            set
            {
                mDurationLimits.CheckValidity(value, nameof(Duration), ErrorLog);
                SetIfPropertyChanged(ref mDuration, value, TriggerPropertyChanged.Duration);
            }
        }

        public double[] DurationLimits { get { return new[] { mDurationLimits.Minimum, mDurationLimits.Maximum }; } }

        public bool Invert
        {
            get { return mInvert; }
            set { SetIfPropertyChanged(ref mInvert, value, TriggerPropertyChanged.Invert); }
        }

        public TriggerMode Mode
        {
            get { return mMode; }
            set { SetIfPropertyChanged(ref mMode, value, TriggerPropertyChanged.Mode); }
        }

        public TriggerDirection Direction
        {
            get { return mDirection; }
            set { SetIfPropertyChanged(ref mDirection, value, TriggerPropertyChanged.Direction); }
        }

        public TriggerPolarity Polarity
        {
            get { return mPolarity; }
            set { SetIfPropertyChanged(ref mPolarity, value, TriggerPropertyChanged.Polarity); }
        }

        public TriggerSource OutputPortSource
        {
            get { return mTrigSrc; }
            set { SetIfPropertyChanged(ref mTrigSrc, value, TriggerPropertyChanged.Source); }
        }

        public TriggerTimeoutMode TimeoutMode
        {
            get { return mTimeoutMode; }
            set { SetIfPropertyChanged(ref mTimeoutMode, value, TriggerPropertyChanged.TrigTimeoutMode); }
        }

        public int Timeout
        {
            get { return mTimeout; }
            set { SetIfPropertyChanged(ref mTimeout, value, TriggerPropertyChanged.Timeout); }
        }

        public virtual TriggerTermination InputTermination
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public virtual double Threshold
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public virtual double[] ThresholdLimits { get { throw new NotSupportedException(); } }

        public virtual bool OutputDriveEnabled
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public virtual PxiTrigger PxiTriggerSelect
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public virtual TriggerSource[] SupportedOutputPortSource { get { return new TriggerSource[0]; } }

        public abstract void GenerateTrigger();

        /// <summary>Refuses a source the trigger does not support.</summary>
        public override void Validate()
        {
            if (!SupportedOutputPortSource.Contains(mTrigSrc))
            {
                ErrorLog.ThrowException(new InvalidParameterException(string.Format("{0} does not support source {1}", Name, mTrigSrc)));
            }
        }

        /// <summary>Marks every property pending, so the next update writes all fields.</summary>
        public override void ResetProperties()
        {
            SetPropertyChangePending(TriggerPropertyChanged.PropAll);
        }

        public void Reset()
        {
            Reset(true);
        }

        public void Apply()
        {
            Apply(false);
        }

        public void Apply(bool forceApply)
        {
            Validate();
            UpdateRegValues(forceApply);
            ApplyRegValuesToHw(forceApply);
        }
    }
}

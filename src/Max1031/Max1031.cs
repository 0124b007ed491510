/*
 * Runs a 16-channel ADC with a temperature readout over an SPI session. It uses a register set
 * whose fields are staged in memory and sent to the chip by Apply. Initialize stages defaults,
 * then under the session lock pulses reset and loads the bipolar and unipolar mode registers
 * through the setup register. Every read path ends in ReadVoltageInternal, which writes the
 * conversion register, waits a time that grows with the Averaging setting, and clocks back
 * optional temperature bytes followed by voltage bytes. The Averaging property keeps its choice in
 * two fields, which drive the averaging register and also lengthen that wait.
 */
using System;
using Keysight.ModularInstruments.Core.Spi;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility.Log;
using System.Threading;
using Timer = Keysight.ModularInstruments.Core.Utility.Timer;

namespace Keysight.ModularInstruments.Core.Breckenridge.Max1031
{
    /// <summary>
    /// Values for the 2-bit ScanMode field of the conversion register; the shown code only ever
    /// writes Scan0to3 (3).
    /// </summary>
    public enum conversionModeEnum
    {
        SingleChannelConversion = 0,
        Scan0toN = 1,
        Scan0to7 = 2,
        Scan0to3 = 3
    }
    /// <summary>
    /// Channel numbers 0 to 15 for the 4-bit ChannelSelect field; SingleEnded0 is also the channel
    /// sent with every temperature read.
    /// </summary>
    public enum ArgumentPinChoices
    {
        SingleEnded0 = 0,
        SingleEnded1 = 1,
        SingleEnded2 = 2,
        SingleEnded3 = 3,
        SingleEnded4 = 4,
        SingleEnded5 = 5,
        SingleEnded6 = 6,
        SingleEnded7 = 7,
        SingleEnded8 = 8,
        SingleEnded9 = 9,
        SingleEnded10 = 10,
        SingleEnded11 = 11,
        SingleEnded12 = 12,
        SingleEnded13 = 13,
        SingleEnded14 = 14,
        SingleEnded15 = 15
    }

    public class Max1031Api : Peripherals.AbstractPeripheral, ISimpleAdc
    {
        /// <summary>
        /// Base wait handed to Timer.SpinDelay after each conversion request. TConv_Delta is added
        /// once per averaged conversion and once more for a temperature read, so Averaging 4 with
        /// temperature gives 9.5e-05 + 4 × 5e-05 + 5e-05 = 3.45e-04.
        /// </summary>
        private const double TConv = 9.5e-05;
        private const double TConv_Delta = 5e-05;

        //Class data members
        private readonly Max1031RegisterSet mRegisters;
        /// <summary>
        /// Lock holder for every hardware sequence here; each method takes and releases it around
        /// its own register traffic.
        /// </summary>
        private readonly ISpiSession mSession;
        /// <summary>
        /// Last averaging bucket chosen by the Averaging setter. It stays set when averaging is
        /// switched off, and mAveragingEnabled decides whether the getter reports it or 1.
        /// </summary>
        private SingleChannelAveragingCount mAveraging;
        private bool mAveragingEnabled;

        private readonly ILogger mLogger = LogManager.RootLogger;

        #region Constructors

        //Class Constructors (overloaded)
        public Max1031Api(Max1031RegisterSet registerSet, ISpiSession session)
            : this("MAX1031", registerSet, session)
        {
        }

        /// <summary>
        /// Only stores the register set and session; no hardware is touched until Initialize or a
        /// read.
        /// </summary>
        public Max1031Api(string name, Max1031RegisterSet registerSet, ISpiSession session)
            : base(name, registerSet)
        {
            mRegisters = registerSet;
            mSession = session;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Fields are first staged in memory, and nothing reaches the chip until the Apply calls
        /// inside the locked block. ClockModeSelect ends at 2 and AveragingRegisterSelect at 1
        /// because the later assignments win.
        /// </summary>
        public override void Initialize(bool IsPowerOn)
        {
            //Set some defaults
            mRegisters.Averaging.Field(AveragingBF.AveragingRegisterSelect).Value = 1;
            mRegisters.Conversion.Field(ConversionBF.ConversionRegisterSelect).Value = 1;
            mRegisters.Setup.Field(SetupBF.ClockModeSelect).Value = 1;
            mRegisters.Reset.Field(ResetBF.ResetRegisterSelect).Value = 1;

            //First set the settings and registers modes and store them
            mRegisters.Setup.Field(SetupBF.ClockModeSelect).Value = 2;
            mRegisters.Setup.Field(SetupBF.ReferenceModeConfiguration).Value = 2;
            mRegisters.Setup.Field(SetupBF.UnipolarBipolarWriteControl).Value = 0;
            mRegisters.Averaging.Field(AveragingBF.AveragingEnable).Value = 0;
            mRegisters.Averaging.Field(AveragingBF.AveragingRegisterSelect).Value = 1;
            mRegisters.Averaging.Field(AveragingBF.SingleChannelScanCount).Value = 0;
            // Both mode registers are zeroed here and sent whole further down, so the mode writes
            // in the locked block carry 0.
            mRegisters.BipolarMode.Value = 0;
            mRegisters.UnipolarMode.Value = 0;
            mRegisters.Conversion.Field(ConversionBF.ScanMode).Value = (int)conversionModeEnum.Scan0to3;
            mRegisters.Conversion.Field(ConversionBF.Temperature).Value = 0;

            // When Lock(1000) returns false, nothing is sent and IsInitialized is left unchanged.
            if (!mSession.Lock(1000))
                throw new SoftwareTimeoutException("Internal Error: Max1031 could not lock the SPI controller");
            try
            {
                //Now reset	the MAX1031
                mRegisters.Reset.Field(ResetBF.Reset).Value = 1;
                ((Reg32Enumerable)mRegisters.Reset).Apply(true);

                // Holds the reset field at 1 for about 10 ms before it is released.
                System.Threading.Thread.Sleep(10);

                //Now bring out of reset
                mRegisters.Reset.Field(ResetBF.Reset).Value = 0;
                ((Reg32Enumerable)mRegisters.Reset).Apply(true);

                // Each mode register is preceded by a setup write carrying its write-control code:
                // 3 before BipolarMode and 2 before UnipolarMode, so the setup byte goes out first
                // in each pair.
                mRegisters.Setup.Field(SetupBF.UnipolarBipolarWriteControl).Value = 3;
                ((Reg32Enumerable)mRegisters.Setup).Apply(true);

                // populate in internal register
                ((RegBase)mRegisters.BipolarMode).Apply(true);

                mRegisters.Setup.Field(SetupBF.UnipolarBipolarWriteControl).Value = 2;
                ((Reg32Enumerable)mRegisters.Setup).Apply(true);
                ((RegBase)mRegisters.UnipolarMode).Apply(true);

                //Return to no writes
                mRegisters.Setup.Field(SetupBF.UnipolarBipolarWriteControl).Value = 0;
                ((Reg32Enumerable)mRegisters.Averaging).Apply(true);

                //Register controller as initialized
                IsInitialized = true;
            }
            finally
            {
                // Runs even when an Apply throws, so a failed initialization does not leave the
                // session locked.
                mSession.Unlock();
            }
        }

        /// <summary>
        /// Reports true whenever ReadTemperature returns; any failure surfaces as an exception
        /// rather than a false result, and Description carries the degree value read.
        /// </summary>
        public override bool Test(out string Description)
        {
            double temperature;

            temperature = ReadTemperature();
            Description = string.Format("Read temperature = {0}", temperature);

            return true;
        }

        /// <summary>
        /// Returns the voltage of channel pin and, when temperatureMeasurement is set, also the
        /// temperature. ReadVoltage, ReadTemperature and the sampling overload all share this path,
        /// so its lock, conversion-register write, wait and byte order apply to every reading.
        /// </summary>
        double ReadVoltageInternal(short pin, bool temperatureMeasurement, out double temperature)
        {
            // Unlike Initialize, this calls Lock() with no argument, and a false result becomes
            // SoftwareTimeoutException before any register is touched.
            if (!mSession.Lock())
                throw new SoftwareTimeoutException("Internal Error: Max1031 Conversion routine could not get lock");

            try
            {
                if (mLogger.IsLoggingEnabledFor(LogLevel.Debug) == true)
                {
                    mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "Max1031.ReadVoltageInternal({0})", pin));
                }

                // ConversionRegisterSelect (bit 7) is set on every request, and pin goes into the
                // 4-bit ChannelSelect field without a range check.
                mRegisters.Conversion.Field(ConversionBF.ConversionRegisterSelect).Value = 1;
                mRegisters.Conversion.Field(ConversionBF.ChannelSelect).Value = pin;
                if (temperatureMeasurement)
                    mRegisters.Conversion.Field(ConversionBF.Temperature).Value = 1;
                else
                    mRegisters.Conversion.Field(ConversionBF.Temperature).Value = 0;
                ((Reg32Enumerable)mRegisters.Conversion).Apply(true);

                // Averaging is read through its getter, so it counts as 1 while averaging is
                // disabled.
                Timer.SpinDelay(TConv + (Averaging * TConv_Delta) + ((temperatureMeasurement) ? TConv_Delta : 0));

                // Temperature bytes come before the voltage bytes; when no temperature is
                // requested, -273.1 is returned as the temperature instead.
                if (temperatureMeasurement)
                {
                    byte Temperature_MSB = (byte)(mSession.ReceiveByteWithPrompt(0) & 0x0F);
                    byte Temperature_LSB = (byte)(mSession.ReceiveByteWithPrompt(0) & 0xFF);

                    Int32 itemp = (Temperature_MSB << 8) + Temperature_LSB;

                    // Twelve-bit two's complement at 0.125 per count. MSB 0x01 and LSB 0x90 give
                    // 0x190 = 400, or 50.0. MSB 0x0F and LSB 0xF8 give 4088, which is at least
                    // 0x800, so 4088 − 4096 = −8, or −1.0.
                    if (itemp >= 0x800)
                        itemp -= 0x1000;
                    temperature = itemp * 0.125;
                    if (mLogger.IsLoggingEnabledFor(LogLevel.Debug) == true)
                    {
                        mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "Max1031.ReadVoltageInternal: temperature = ({0:f2})", temperature));
                    }
                }
                else
                    temperature = -273.1;

                byte DataMSB = (byte)(mSession.ReceiveByteWithPrompt(0) & 0x0F);
                byte DataLSB = (byte)(mSession.ReceiveByteWithPrompt(0) & 0xFC);

                // The 0x0F and 0xFC masks leave a 10-bit code: (MSB << 6) + (LSB >> 2) spans 0 to
                // 1023 and is scaled by 2.5/1024. MSB 0x08 with LSB 0x00 gives 512 × 2.5/1024 =
                // 1.25, and the top code 1023 gives about 2.4976.
                double data = (((DataMSB << 6) + (DataLSB >> 2)) * (2.5 / 1024));

                if (mLogger.IsLoggingEnabledFor(LogLevel.Debug) == true)
                {
                    mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "Max1031.ReadVoltageInternal: voltage = ({0:f2})", data));
                }

                return data;
            }
            finally
            {
                mSession.Unlock();
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Single voltage read; the temperature output is discarded.
        /// </summary>
        public double ReadVoltage(short pin)
        {
            double temp;
            return ReadVoltageInternal(pin, false, out temp);
        }
        /// <summary>
        /// Requests a conversion on channel 0 with the temperature bit set and returns only the
        /// temperature, discarding the voltage that comes back with it.
        /// </summary>
        public double ReadTemperature()
        {
            double temperature;

            ReadVoltageInternal((short)ArgumentPinChoices.SingleEnded0, true, out temperature);
            return temperature;
        }
        #endregion
        /// <summary>
        /// Fixed value; the shown code never uses it for timing.
        /// </summary>
        public double ClockRate { get { return 100000; } }
        /// <summary>
        /// Sets Averaging first, so averages above 16 are capped at 16 while values below 1 make
        /// the setter throw before any sample. samplePeriod is rounded to whole milliseconds: 0.004
        /// gives 4 and a busy wait, 0.05 gives 50 and a Thread.Sleep, and 0.0004 rounds to 0 so
        /// samples run back to back. No wait precedes the first sample.
        /// </summary>
        public double[] ReadVoltage(short pin, double samplePeriod, int averages, int samples)
        {
            Averaging = Math.Min(averages, 16);
            int sampleMilliseconds = (int)Math.Round(1000 * samplePeriod);
            double[] voltages = new double[samples];
            for (int i = 0; i < samples; i++)
            {
                if ((i > 0) && sampleMilliseconds > 0)
                    if (sampleMilliseconds < 10)
                        HiPerfTimer.BusyWait(samplePeriod);
                    else
                        Thread.Sleep(sampleMilliseconds);
                // Only the low six bits of pin choose the kind of sample. Pin 3 reads channel 3,
                // while 16 or 0x3F store the temperature in degrees instead of a voltage. Pin 0x43
                // masks to 3 but is still passed unmasked to ReadVoltageInternal.
                if ((pin & 0x3F) < 16)
                {
                    double temperature;
                    voltages[i] = ReadVoltageInternal(pin, false, out temperature);
                }
                else
                {
                    double temperature;
                    ReadVoltageInternal((short)ArgumentPinChoices.SingleEnded0, true, out temperature);
                    voltages[i] = temperature;
                }
            }
            return voltages;
        }
        /// <summary>
        /// The getter reports 1 while averaging is disabled and the bucket size otherwise. The
        /// setter rounds up to a bucket: 2 becomes 4, 5 becomes 8 and 13 becomes 16, so the getter
        /// can return more than was set.
        /// </summary>
        public int Averaging
        {
            get
            {
                if (mAveragingEnabled)
                {
                    switch (mAveraging)
                    {
                        case SingleChannelAveragingCount.Average4:
                            return 4;
                        case SingleChannelAveragingCount.Average8:
                            return 8;
                        case SingleChannelAveragingCount.Average12:
                            return 12;
                        case SingleChannelAveragingCount.Average16:
                            return 16;
                    }
                }
                return 1;
            }
            set
            {
                // Anything outside 1 to 16 is rejected with a plain Exception before the lock is
                // taken.
                if (value > 16 | value < 1)
                    throw new Exception("Can only average up to 16");
                if (!mSession.Lock())
                    throw new SoftwareTimeoutException("Internal Error: Max1031 Averaging could not get lock");

                try
                {
                    mAveragingEnabled = true;
                    // Setting 1 disables averaging but keeps the previous bucket in mAveraging,
                    // which is still written into SingleChannelScanCount alongside AveragingEnable
                    // 0.
                    if (value == 1)
                        mAveragingEnabled = false;
                    else if (value <= 4)
                        mAveraging = SingleChannelAveragingCount.Average4;
                    else if (value <= 8)
                        mAveraging = SingleChannelAveragingCount.Average8;
                    else if (value <= 12)
                        mAveraging = SingleChannelAveragingCount.Average12;
                    else if (value <= 16)
                        mAveraging = SingleChannelAveragingCount.Average16;

                    mRegisters.Averaging.Field(AveragingBF.AveragingRegisterSelect).Value = 1; //Conversion register select
                    // The bucket is written raw into the 2-bit field, so Average4 to Average16
                    // become 0 to 3. This write uses Apply(false), unlike the Apply(true) calls
                    // elsewhere in this class.
                    mRegisters.Averaging.Field(AveragingBF.SingleChannelScanCount).Value = (int)mAveraging;
                    mRegisters.Averaging.Field(AveragingBF.AveragingEnable).Value = (mAveragingEnabled) ? 1 : 0;
                    ((Reg32Enumerable)mRegisters.Averaging).Apply(false);
                }
                finally
                {
                    mSession.Unlock();
                }
            }
        }
    }
}

/*
 * Describes the ADC's six registers: their index, address, bit field layout and default image. The
 * constructor builds them through RegFactory, which calls Max1031Register.ConstructReg for each
 * definition with the session array as args. It then attaches the bit fields, registers the group
 * and wraps each entry in a typed accessor. SetInitialValues stages defaults in memory only, while
 * Max1031Api performs the hardware writes.
 */
using System.Reflection;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Module;


namespace Keysight.ModularInstruments.Core.Breckenridge.Max1031
{
    public class Max1031RegisterSet : AbstractRegisterSet
    {
        /* This set has 6 registers indexed with the the following definition constants */
        [Obfuscation(Exclude = true)]
        public enum RegisterNames
        {
            /// <summary>
            /// Conversion fields, low bit to high: Temperature bit 0, ScanMode bits 1–2,
            /// ChannelSelect bits 3–6 and ConversionRegisterSelect bit 7. Channel 5 with ScanMode 3
            /// and select 1 packs to 0x80 | 0x28 | 0x06 = 0xAE.
            /// </summary>
            Conversion = 0,
            /// <summary>
            /// Setup fields: UnipolarBipolarWriteControl bits 0–1, ReferenceModeConfiguration 2–3,
            /// ClockModeSelect 4–5 and SetupRegisterSelect 6–7. The defaults below give 0x40 | 0x20
            /// | 0x08 = 0x68.
            /// </summary>
            Setup = 1,
            /// <summary>
            /// Averaging fields: SingleChannelScanCount bits 0–1, NumberOfAverages 2–3,
            /// AveragingEnable 4 and AveragingRegisterSelect 5–7. Averaging of 8 packs to 0x20 |
            /// 0x10 | 0x01 = 0x31.
            /// </summary>
            Averaging = 2,
            /// <summary>
            /// Reset fields: Reset bit 3 and ResetRegisterSelect bits 4–7, so asserting reset with
            /// select 1 gives 0x18 and releasing it gives 0x10.
            /// </summary>
            Reset = 3,
            /// <summary>
            /// The two mode registers have no bit fields and are written as whole values.
            /// </summary>
            UnipolarMode = 4,
            BipolarMode = 5,
        }

        /* Definition of registers: index, address, type */
        private static readonly RegDef[] mRegisterDefinitions = new RegDef[]
        {
            new RegDef((int)RegisterNames.Conversion, 0x01, typeof(ConversionBF)),
            new RegDef((int)RegisterNames.Setup, 0x02, typeof(SetupBF)),
            new RegDef((int)RegisterNames.Averaging, 0x03, typeof(AveragingBF)),
            new RegDef((int)RegisterNames.Reset, 0x04, typeof(ResetBF)),
            new RegDef((int)RegisterNames.UnipolarMode, 0x05, typeof(UnipolarModeBF)),
            new RegDef((int)RegisterNames.BipolarMode, 0x06, typeof(BipolarModeBF)),
        };

        /* Definition of BitFields */
        private static readonly BitFieldDef[] mBitFieldDefinitions = new BitFieldDef[]
        {
            //Conversion (place ONE)
            new BitFieldDef((int)RegisterNames.Conversion, (int)ConversionBF.Temperature,0,0),
            new BitFieldDef((int)RegisterNames.Conversion, (int)ConversionBF.ScanMode,1,2),
            new BitFieldDef((int)RegisterNames.Conversion, (int)ConversionBF.ChannelSelect,3,6),
            new BitFieldDef((int)RegisterNames.Conversion, (int)ConversionBF.ConversionRegisterSelect,7,7),

            //Setup 2
            new BitFieldDef((int)RegisterNames.Setup, (int)SetupBF.ClockModeSelect,4,5),
            new BitFieldDef((int)RegisterNames.Setup, (int)SetupBF.ReferenceModeConfiguration,2,3),
            new BitFieldDef((int)RegisterNames.Setup, (int)SetupBF.UnipolarBipolarWriteControl,0,1),
            new BitFieldDef((int)RegisterNames.Setup, (int)SetupBF.SetupRegisterSelect,6,7),

            //Averaging
            new BitFieldDef((int)RegisterNames.Averaging, (int)AveragingBF.SingleChannelScanCount,0,1),
            new BitFieldDef((int)RegisterNames.Averaging, (int)AveragingBF.NumberOfAverages,2,3),
            new BitFieldDef((int)RegisterNames.Averaging, (int)AveragingBF.AveragingEnable,4,4),
            new BitFieldDef((int)RegisterNames.Averaging, (int)AveragingBF.AveragingRegisterSelect,5,7),

            //Reset
            new BitFieldDef((int)RegisterNames.Reset, (int)ResetBF.Reset,3,3),
            new BitFieldDef((int)RegisterNames.Reset, (int)ResetBF.ResetRegisterSelect,4,7),
        };

        /// <summary>
        /// One-hot masks 1, 2, 4 and 8; nothing in the shown code reads them.
        /// </summary>
        public const int ChipSelect0 = 1;
        public const int ChipSelect1 = 1 << 1;
        public const int ChipSelect2 = 1 << 2;
        public const int ChipSelect3 = 1 << 3;

        /* Class data members */
        public Reg32T<ConversionBF> Conversion { get; set; }
        public Reg32T<SetupBF> Setup { get; set; }
        public Reg32T<AveragingBF> Averaging { get; set; }
        public Reg32T<ResetBF> Reset { get; set; }
        public Reg<int> UnipolarMode { get; set; }
        public Reg<int> BipolarMode { get; set; }

        /* Member functions */
        public Max1031RegisterSet(ICoreModule module, IRegManager registerManager, string groupName, object[] session)
        {
            // The factory routes every register through ConstructReg, so the session array must
            // hold exactly one ISpiSession or construction throws.
            RegFactory regFactory = new RegFactory(module, Max1031Register.ConstructReg);
            RegFactory.RegisterType("Max1031Register", typeof(Max1031Register));

            Registers = regFactory.CreateRegArray(mRegisterDefinitions, typeof(RegisterNames),
                    module.RegDriver, module.ModuleName, string.Empty, session);

            // Bit fields are attached only after the register array exists, since they are created
            // against Registers.
            regFactory.CreateBitFields(mBitFieldDefinitions, Registers, module.ModuleName, string.Empty);

            registerManager.AddGroup(groupName, Registers);

            // The accessors index Registers by RegisterNames, so the enum values and the
            // definition indexes must stay in step.
            Conversion = new Reg32T<ConversionBF>((Reg32)Registers[(int)RegisterNames.Conversion]);
            Setup = new Reg32T<SetupBF>((Reg32)Registers[(int)RegisterNames.Setup]);
            Averaging = new Reg32T<AveragingBF>((Reg32)Registers[(int)RegisterNames.Averaging]);
            Reset = new Reg32T<ResetBF>((Reg32)Registers[(int)RegisterNames.Reset]);
            // The mode registers get no field wrapper because their field enums are empty.
            UnipolarMode = (Reg32)Registers[(int)RegisterNames.UnipolarMode];
            BipolarMode = (Reg32)Registers[(int)RegisterNames.BipolarMode];
        }

        /// <summary>
        /// Initialize in Max1031Api never assigns SetupRegisterSelect or NumberOfAverages, so when
        /// this has run, its writes carry the values staged here.
        /// </summary>
        public override void SetInitialValues()
        {
            Conversion.Field(ConversionBF.Temperature).Value = 0;
            Conversion.Field(ConversionBF.ScanMode).Value = (int)conversionModeEnum.Scan0to3;
            Conversion.Field(ConversionBF.ChannelSelect).Value = (int)ArgumentPinChoices.SingleEnded0;
            Conversion.Field(ConversionBF.ConversionRegisterSelect).Value = 1;

            Setup.Field(SetupBF.UnipolarBipolarWriteControl).Value = 0;
            Setup.Field(SetupBF.ReferenceModeConfiguration).Value = 2;
            Setup.Field(SetupBF.ClockModeSelect).Value = 2;
            Setup.Field(SetupBF.SetupRegisterSelect).Value = 1;

            Averaging.Field(AveragingBF.SingleChannelScanCount).Value = 0;
            Averaging.Field(AveragingBF.NumberOfAverages).Value = 0;
            Averaging.Field(AveragingBF.AveragingEnable).Value = 0;
            Averaging.Field(AveragingBF.AveragingRegisterSelect).Value = 1;

            Reset.Field(ResetBF.Reset).Value = 0;
            Reset.Field(ResetBF.ResetRegisterSelect).Value = 1;

            UnipolarMode.Value = 0;
            BipolarMode.Value = 0;
        }
    }

    // Field indexes of the registers above.
    public enum ConversionBF { Temperature, ScanMode, ChannelSelect, ConversionRegisterSelect }

    public enum SetupBF { ClockModeSelect, ReferenceModeConfiguration, UnipolarBipolarWriteControl, SetupRegisterSelect }

    public enum AveragingBF { SingleChannelScanCount, NumberOfAverages, AveragingEnable, AveragingRegisterSelect }

    public enum ResetBF { Reset, ResetRegisterSelect }

    /// <summary>
    /// These empty field enums give the two mode registers a field type with no fields.
    /// </summary>
    public enum UnipolarModeBF { }

    public enum BipolarModeBF { }

    // Written raw into the 2-bit SingleChannelScanCount field: 4, 8, 12 or 16 conversions.
    public enum SingleChannelAveragingCount { Average4, Average8, Average12, Average16 }
}

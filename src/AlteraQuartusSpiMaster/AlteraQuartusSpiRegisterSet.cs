/*
 * Maps five 32-bit SPI registers from a caller-supplied base address and splits the status and
 * control registers into single-bit fields. Two static tables drive the construction: one pairs
 * each register name with an offset, a field enum type and an access kind, and the other pairs
 * each field with its register and bit range. The constructor builds registers and fields from
 * these tables through a RegFactory, optionally adds them to a manager group, and then wraps each
 * register in a typed accessor. SetInitialValues works through those accessors, so it relies on
 * the constructor having run.
 */
namespace Keysight.ModularInstruments.Core.Breckenridge.AlteraQuartusSpiMaster
{
    using System.Reflection;

    using Keysight.ModularInstruments.Core.Module;
    using Keysight.ModularInstruments.Core.Register;

    // Configures SPI control logic on the module carrier.
    public class AlteraQuartusSpiRegisterSet : AbstractRegisterSet
    {
        [Obfuscation(Exclude = true)]
        public enum RegisterNames
        {
            /// <summary>
            /// Each member's int value is the index used in both tables and into Registers, so
            /// reordering or inserting members changes which register each typed accessor wraps.
            /// </summary>
            SpiReceiveData,
            SpiTransmitData,
            SpiStatus,
            SpiControl,
            SpiSlaveSelect,
        }

        /// <summary>
        /// Offsets step by four bytes, one 32-bit register each, except that 0x10 is left out, so
        /// slave select sits at 0x14.
        /// </summary>
        private static readonly RegDef[] mRegisterDefinitions = 
            {
                new RegDef((int)RegisterNames.SpiReceiveData, 0x00, typeof(SpiReceiveDataBF), RegType.SynchronousRead),
                new RegDef((int)RegisterNames.SpiTransmitData, 0x04, typeof(SpiTransmitDataBF), RegType.SynchronousWrite),
                new RegDef((int)RegisterNames.SpiStatus, 0x08, typeof(SpiStatusBF), RegType.Status),
                new RegDef((int)RegisterNames.SpiControl, 0x0C, typeof(SpiControlBF), RegType.Status),
                new RegDef((int)RegisterNames.SpiSlaveSelect, 0x14, typeof(SpiSlaveSelectBF), RegType.Status),
            };

        /// <summary>
        /// Each entry gives the register, the field index, then the first and last bit. A range
        /// such as 3,3 is a single bit and 0,31 is the whole word. Status and control define fields
        /// only in bits 3 to 8, plus bit 10 for control, so bits 0 to 2 and 9 have no field.
        /// </summary>
        private static readonly BitFieldDef[] mBitFieldDefinitions = 
            {
                new BitFieldDef((int)RegisterNames.SpiReceiveData, (int)SpiReceiveDataBF.ReceiveData, 0, 31),
                new BitFieldDef((int)RegisterNames.SpiTransmitData, (int)SpiTransmitDataBF.TransmitData, 0, 31),

                new BitFieldDef((int)RegisterNames.SpiStatus, (int)SpiStatusBF.Error, 3, 3),
                new BitFieldDef((int)RegisterNames.SpiStatus, (int)SpiStatusBF.ReceiverOverrunError, 4, 4),
                new BitFieldDef((int)RegisterNames.SpiStatus, (int)SpiStatusBF.ReceiverReady, 5, 5),
                new BitFieldDef((int)RegisterNames.SpiStatus, (int)SpiStatusBF.TransmitterOverrunError, 6, 6),
                new BitFieldDef((int)RegisterNames.SpiStatus, (int)SpiStatusBF.TransmitterReady, 7, 7),
                new BitFieldDef((int)RegisterNames.SpiStatus, (int)SpiStatusBF.TransmitterShiftRegisterEmpty, 8, 8),

                new BitFieldDef((int)RegisterNames.SpiControl, (int)SpiControlBF.InterruptEnable, 3, 3),
                new BitFieldDef((int)RegisterNames.SpiControl, (int)SpiControlBF.IntrOnReceiverOverrunError, 4, 4),
                new BitFieldDef((int)RegisterNames.SpiControl, (int)SpiControlBF.IntrOnReceiverReady, 5, 5),
                new BitFieldDef((int)RegisterNames.SpiControl, (int)SpiControlBF.IntrOnTransmitterOverrunError, 6, 6),
                new BitFieldDef((int)RegisterNames.SpiControl, (int)SpiControlBF.IntrOnTransmitterReady, 7, 7),
                new BitFieldDef((int)RegisterNames.SpiControl, (int)SpiControlBF.SlaveSelect, 8, 8),
                new BitFieldDef((int)RegisterNames.SpiControl, (int)SpiControlBF.SpiControlUNUSED, 10, 10),

                new BitFieldDef((int)RegisterNames.SpiSlaveSelect, (int)SpiSlaveSelectBF.SpiSlaveSelect, 0, 31),
            };

        /// <summary>
        /// Candidate values for the constructor's baseAddr argument; nothing here chooses between
        /// them.
        /// </summary>
        public const int BaseAddressForKeystone = 0x220;
        public const int BaseAddressForBreckenridge = 0x10040;

        public Reg32T<SpiReceiveDataBF> ReceiveDataReg { get; private set; }

        public Reg32T<SpiTransmitDataBF> TransmitDataReg { get; private set; }

        public Reg32T<SpiStatusBF> StatusReg { get; private set; }

        public Reg32T<SpiControlBF> ControlReg { get; private set; }

        public Reg32T<SpiSlaveSelectBF> SlaveSelectReg { get; private set; }

        /// <summary>
        /// Builds the registers first, then the bit fields over them, and only then the typed
        /// wrappers. Each wrapper is looked up by its RegisterNames index.
        /// </summary>
        public AlteraQuartusSpiRegisterSet(IRegManager manager, ICoreModule module, string groupName, int baseAddr)
        {
            RegFactory regFactory = new RegFactory(baseAddr, module, Reg32.ConstructNonMemoryMappedReg);
            this.Registers = regFactory.CreateRegArray(mRegisterDefinitions, typeof(RegisterNames), module.RegDriver, module.ModuleName);
            regFactory.CreateBitFields(mBitFieldDefinitions, this.Registers, module.ModuleName, string.Empty);
            // A null manager only skips group registration; the registers and wrappers are still
            // created.
            if (manager != null)
            {
                manager.AddGroup(groupName, Registers);
            }

            this.ReceiveDataReg = new Reg32T<SpiReceiveDataBF>(this.Registers[(int)RegisterNames.SpiReceiveData] as Reg32);
            this.TransmitDataReg = new Reg32T<SpiTransmitDataBF>(this.Registers[(int)RegisterNames.SpiTransmitData] as Reg32);
            this.StatusReg = new Reg32T<SpiStatusBF>(this.Registers[(int)RegisterNames.SpiStatus] as Reg32);
            this.ControlReg = new Reg32T<SpiControlBF>(this.Registers[(int)RegisterNames.SpiControl] as Reg32);
            this.SlaveSelectReg = new Reg32T<SpiSlaveSelectBF>(this.Registers[(int)RegisterNames.SpiSlaveSelect] as Reg32);
        }

        /// <summary>
        /// The data and slave select registers are zeroed as whole values. Status and control are
        /// zeroed field by field instead, so bits that have no field definition are not assigned
        /// here.
        /// </summary>
        public override void SetInitialValues()
        {
            this.ReceiveDataReg.Value = 0;
            this.TransmitDataReg.Value = 0;

            this.StatusReg.Field(SpiStatusBF.Error).Value = 0;
            this.StatusReg.Field(SpiStatusBF.ReceiverOverrunError).Value = 0;
            this.StatusReg.Field(SpiStatusBF.ReceiverReady).Value = 0;
            this.StatusReg.Field(SpiStatusBF.TransmitterOverrunError).Value = 0;
            this.StatusReg.Field(SpiStatusBF.TransmitterReady).Value = 0;
            this.StatusReg.Field(SpiStatusBF.TransmitterShiftRegisterEmpty).Value = 0;

            this.ControlReg.Field(SpiControlBF.InterruptEnable).Value = 0;
            this.ControlReg.Field(SpiControlBF.IntrOnReceiverOverrunError).Value = 0;
            this.ControlReg.Field(SpiControlBF.IntrOnReceiverReady).Value = 0;
            this.ControlReg.Field(SpiControlBF.IntrOnTransmitterOverrunError).Value = 0;
            this.ControlReg.Field(SpiControlBF.IntrOnTransmitterReady).Value = 0;
            this.ControlReg.Field(SpiControlBF.SlaveSelect).Value = 0;
            this.ControlReg.Field(SpiControlBF.SpiControlUNUSED).Value = 0;

            this.SlaveSelectReg.Value = 0;
        }
    }

    // Field indexes of the registers above.
    public enum SpiReceiveDataBF { ReceiveData }

    public enum SpiTransmitDataBF { TransmitData }

    /// <summary>
    /// Member order must match the field indexes in the bit-field table. For example, Error is
    /// index 0 and maps to bit 3, while TransmitterShiftRegisterEmpty is index 5 and maps to bit 8.
    /// </summary>
    public enum SpiStatusBF { Error, ReceiverOverrunError, ReceiverReady, TransmitterOverrunError, TransmitterReady, TransmitterShiftRegisterEmpty }

    public enum SpiControlBF { InterruptEnable, IntrOnReceiverOverrunError, IntrOnReceiverReady, IntrOnTransmitterOverrunError, IntrOnTransmitterReady, SlaveSelect, SpiControlUNUSED }

    public enum SpiSlaveSelectBF { SpiSlaveSelect }
}

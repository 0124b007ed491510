/*
 * Describes the SPI master's seven 32-bit registers and their bit fields, and binds typed wrappers
 * to them. Three constructors cover different sources: looking up existing registers by enum name
 * in a register manager, wrapping a prebuilt array indexed by RegisterNames, or building the
 * registers at a base address with RegFactory and optionally adding them to a manager as a group.
 * Each constructor ends by filling the same seven typed properties, which CoreSpiMaster and
 * CoreSpiSession use for their register access. SetInitialValues zeroes every writable register
 * and control field.
 */
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Module;
using System.Reflection;
using Keysight.ModularInstruments.Core.Peripherals.SpiMaster;

namespace Keysight.ModularInstruments.Core.Breckenridge.CoreSpiMaster
{
    public class CoreSpiMasterRegisterSet : AbstractRegisterSet
    {
        /// <summary>
        /// One bit per slave-select line; OR them to address several slaves together, e.g.
        /// ChipSelect0 | ChipSelect2 = 0x05, passed to a session as its selectionMask and written
        /// to SlaveSelect.
        /// </summary>
        public const int ChipSelect0 = 0x01;
        public const int ChipSelect1 = 0x02;
        public const int ChipSelect2 = 0x04;
        public const int ChipSelect3 = 0x08;
        public const int BaseAddressForKeystone = 0x180;
        public const int BaseAddressForBreckenridge = 0x10000;

        /// <summary>
        /// The enum values serve both as indexes into the register array and, via ToString, as
        /// lookup names in the manager constructor, so reordering or renaming members changes which
        /// register each property binds to.
        /// </summary>
        [Obfuscation(Exclude=true)]
        public enum RegisterNames
        {
            CoreSpiMasterReceiveData,
            CoreSpiMasterReceiveData1,
            CoreSpiMasterTransmitData,
            CoreSpiMasterTransmitData1,
            CoreSpiMasterControlStatus,
            CoreSpiMasterClockDivider,
            CoreSpiMasterSlaveSelect,
        }

        /// <summary>
        /// Receive and transmit registers share offsets 0 and 4 and differ only in READ versus
        /// WRITE access, so a read at offset 0 returns received data while a write there loads data
        /// to send. Control/status, clock divider and slave select sit at 0x10, 0x14 and 0x18.
        /// </summary>
        private static readonly RegDef[] mRegisterDefinitions = 
        {
            new RegDef((int) RegisterNames.CoreSpiMasterReceiveData, 0, typeof(CoreSpiMasterReceiveDataBF), RegType.READ),
            new RegDef((int) RegisterNames.CoreSpiMasterReceiveData1, 4, typeof(CoreSpiMasterReceiveData1BF), RegType.READ),
            new RegDef((int) RegisterNames.CoreSpiMasterTransmitData, 0, typeof(CoreSpiMasterTransmitDataBF), RegType.WRITE),
            new RegDef((int) RegisterNames.CoreSpiMasterTransmitData1, 4, typeof(CoreSpiMasterTransmitData1BF), RegType.WRITE), 
            new RegDef((int) RegisterNames.CoreSpiMasterControlStatus, 0x10, typeof(CoreSpiMasterControlStatusBF), RegType.READWRITE),

            new RegDef((int) RegisterNames.CoreSpiMasterClockDivider, 0x14, typeof(CoreSpiMasterClockDividerBF), RegType.READWRITE),

            new RegDef((int) RegisterNames.CoreSpiMasterSlaveSelect, 0x18, typeof(CoreSpiMasterSlaveSelectBF), RegType.READWRITE)
        };

        /// <summary>
        /// Each entry gives a register, a field index and an inclusive low/high bit range.
        /// Control/status is split into a 7-bit character length (bits 0–6, so at most 127),
        /// reserved bit 7 and single-bit flags at bits 8–13 with GoBusy at bit 8; every other
        /// register is a single full-width field.
        /// </summary>
        private static readonly BitFieldDef[] mBitFieldDefinitions = 
        {
            new BitFieldDef((int) RegisterNames.CoreSpiMasterReceiveData, (int) CoreSpiMasterReceiveDataBF.ReceiveData0, 0, 31),
            new BitFieldDef((int) RegisterNames.CoreSpiMasterReceiveData1, (int) CoreSpiMasterReceiveData1BF.ReceiveData1, 0, 31),
            new BitFieldDef((int) RegisterNames.CoreSpiMasterTransmitData, (int) CoreSpiMasterTransmitDataBF.TransmitData0, 0, 31),
            new BitFieldDef((int) RegisterNames.CoreSpiMasterTransmitData1, (int) CoreSpiMasterTransmitData1BF.TransmitData1, 0, 31),

            new BitFieldDef((int) RegisterNames.CoreSpiMasterControlStatus, (int) CoreSpiMasterControlStatusBF.CharacterLength, 0, 6),
            new BitFieldDef((int) RegisterNames.CoreSpiMasterControlStatus, (int) CoreSpiMasterControlStatusBF.ReservedB7, 7, 7),
            new BitFieldDef((int) RegisterNames.CoreSpiMasterControlStatus, (int) CoreSpiMasterControlStatusBF.GoBusy, 8, 8),
            new BitFieldDef((int) RegisterNames.CoreSpiMasterControlStatus, (int) CoreSpiMasterControlStatusBF.ReceiveNegative, 9, 9),
            new BitFieldDef((int) RegisterNames.CoreSpiMasterControlStatus, (int) CoreSpiMasterControlStatusBF.TransmitNegative, 10, 10),
            new BitFieldDef((int) RegisterNames.CoreSpiMasterControlStatus, (int) CoreSpiMasterControlStatusBF.LsbFirst, 11, 11),
            new BitFieldDef((int) RegisterNames.CoreSpiMasterControlStatus, (int) CoreSpiMasterControlStatusBF.InterruptEnable, 12, 12),
            new BitFieldDef((int) RegisterNames.CoreSpiMasterControlStatus, (int) CoreSpiMasterControlStatusBF.AutomaticSlaveSelect, 13, 13),

            new BitFieldDef((int) RegisterNames.CoreSpiMasterClockDivider, (int)CoreSpiMasterClockDividerBF.ClockDivider, 0, 31),
            new BitFieldDef((int) RegisterNames.CoreSpiMasterSlaveSelect, (int) CoreSpiMasterSlaveSelectBF.ChipSelect, 0, 31)
        };

        /// <summary>
        /// Typed views over the registers; Field(...) picks a bit field by its enum value, which
        /// matches the field index used in mBitFieldDefinitions.
        /// </summary>
        public Reg32T<CoreSpiMasterReceiveDataBF> ReceiveData { get; private set; }
        public Reg32T<CoreSpiMasterReceiveData1BF> ReceiveData1 { get; private set; }
        public Reg32T<CoreSpiMasterTransmitDataBF> TransmitData { get; private set; }
        public Reg32T<CoreSpiMasterTransmitData1BF> TransmitData1 { get; private set; }
        public Reg32T<CoreSpiMasterControlStatusBF> ControlStatus { get; private set; }
        public Reg32T<CoreSpiMasterClockDividerBF> ClockDivider { get; private set; }
        public Reg32T<CoreSpiMasterSlaveSelectBF> SlaveSelect { get; private set; }

        public CoreSpiMasterRegisterSet(IRegManager RegManager)
        {
            // Each register is found by its enum name; the cast to Reg32 throws
            // InvalidCastException if the manager returns another register type.
            ReceiveData = new Reg32T<CoreSpiMasterReceiveDataBF>((Reg32) RegManager.GetRegister("*", RegisterNames.CoreSpiMasterReceiveData.ToString()));
            ReceiveData1 = new Reg32T<CoreSpiMasterReceiveData1BF>((Reg32)RegManager.GetRegister("*", RegisterNames.CoreSpiMasterReceiveData1.ToString()));
            TransmitData = new Reg32T<CoreSpiMasterTransmitDataBF>((Reg32)RegManager.GetRegister("*", RegisterNames.CoreSpiMasterTransmitData.ToString()));
            TransmitData1 = new Reg32T<CoreSpiMasterTransmitData1BF>((Reg32)RegManager.GetRegister("*", RegisterNames.CoreSpiMasterTransmitData1.ToString()));
            ControlStatus = new Reg32T<CoreSpiMasterControlStatusBF>((Reg32)RegManager.GetRegister("*", RegisterNames.CoreSpiMasterControlStatus.ToString()));
            ClockDivider = new Reg32T<CoreSpiMasterClockDividerBF>((Reg32)RegManager.GetRegister("*", RegisterNames.CoreSpiMasterClockDivider.ToString()));
            SlaveSelect = new Reg32T<CoreSpiMasterSlaveSelectBF>((Reg32)RegManager.GetRegister("*", RegisterNames.CoreSpiMasterSlaveSelect.ToString()));
        }

        public CoreSpiMasterRegisterSet(IRegister[] registers)
        {
            // The array is indexed by RegisterNames, so it must hold the registers in enum order;
            // an array with fewer than seven entries throws IndexOutOfRangeException.
            Registers = registers;

            ReceiveData = new Reg32T<CoreSpiMasterReceiveDataBF>((Reg32)registers[(int)RegisterNames.CoreSpiMasterReceiveData]);
            ReceiveData1 = new Reg32T<CoreSpiMasterReceiveData1BF>((Reg32)registers[(int)RegisterNames.CoreSpiMasterReceiveData1]);
            TransmitData = new Reg32T<CoreSpiMasterTransmitDataBF>((Reg32)registers[(int)RegisterNames.CoreSpiMasterTransmitData]);
            TransmitData1 = new Reg32T<CoreSpiMasterTransmitData1BF>((Reg32)registers[(int)RegisterNames.CoreSpiMasterTransmitData1]);
            ControlStatus = new Reg32T<CoreSpiMasterControlStatusBF>((Reg32)registers[(int)RegisterNames.CoreSpiMasterControlStatus]);
            ClockDivider = new Reg32T<CoreSpiMasterClockDividerBF>((Reg32)registers[(int)RegisterNames.CoreSpiMasterClockDivider]);
            SlaveSelect = new Reg32T<CoreSpiMasterSlaveSelectBF>((Reg32)registers[(int)RegisterNames.CoreSpiMasterSlaveSelect]);
        }

        /// <summary>
        /// Attach a register set to base address.
        /// </summary>
        /// <param name="manager">The register set manager that manages the register set.</param>
        /// <param name="module">The module data for the module that the register set belongs to.</param>
        /// <param name="groupName">The name to associate with this group of registers in the register manager.</param>
        /// <param name="baseAddr">The base address of the registers in the module's address space.</param>
        public CoreSpiMasterRegisterSet(IRegManager manager, ICoreModule module, string groupName, int baseAddr)
        {
            // Builds the registers from mRegisterDefinitions relative to baseAddr; CreateBitFields
            // takes the resulting array, so it has to run after CreateRegArray.
            RegFactory regFactory = new RegFactory(baseAddr, module, Reg32.ConstructNonMemoryMappedReg);
            
            Registers = regFactory.CreateRegArray(mRegisterDefinitions, typeof(RegisterNames),
                module.RegDriver, module.ModuleName); 
            
            regFactory.CreateBitFields(mBitFieldDefinitions, Registers, module.ModuleName, "");

            // A null manager only skips group registration; the registers are still created and
            // wrapped below.
            if (manager != null)
                manager.AddGroup(groupName, Registers); 
            
            // Registers is indexed by RegisterNames, the same enum given to CreateRegArray.
            ReceiveData = new Reg32T<CoreSpiMasterReceiveDataBF>((Reg32)Registers[(int)RegisterNames.CoreSpiMasterReceiveData]);
            ReceiveData1 = new Reg32T<CoreSpiMasterReceiveData1BF>((Reg32)Registers[(int)RegisterNames.CoreSpiMasterReceiveData1]);
            TransmitData = new Reg32T<CoreSpiMasterTransmitDataBF>((Reg32)Registers[(int)RegisterNames.CoreSpiMasterTransmitData]);
            TransmitData1 = new Reg32T<CoreSpiMasterTransmitData1BF>((Reg32)Registers[(int)RegisterNames.CoreSpiMasterTransmitData1]);
            ControlStatus = new Reg32T<CoreSpiMasterControlStatusBF>((Reg32)Registers[(int)RegisterNames.CoreSpiMasterControlStatus]);
            ClockDivider = new Reg32T<CoreSpiMasterClockDividerBF>((Reg32)Registers[(int)RegisterNames.CoreSpiMasterClockDivider]);
            SlaveSelect = new Reg32T<CoreSpiMasterSlaveSelectBF>((Reg32)Registers[(int)RegisterNames.CoreSpiMasterSlaveSelect]);
        }



        /// <summary>
        /// Sets every writable register and each control/status field to 0, including GoBusy and
        /// the clock divider; the read-only receive registers are left alone.
        /// </summary>
        public override void SetInitialValues()
        {
            TransmitData.Value = 0;
            TransmitData1.Value = 0;
            ControlStatus.Field(CoreSpiMasterControlStatusBF.CharacterLength).Value = 0;
            ControlStatus.Field(CoreSpiMasterControlStatusBF.ReservedB7).Value = 0;
            ControlStatus.Field(CoreSpiMasterControlStatusBF.GoBusy).Value = 0;
            ControlStatus.Field(CoreSpiMasterControlStatusBF.ReceiveNegative).Value = 0;
            ControlStatus.Field(CoreSpiMasterControlStatusBF.TransmitNegative).Value = 0;
            ControlStatus.Field(CoreSpiMasterControlStatusBF.LsbFirst).Value = 0;
            ControlStatus.Field(CoreSpiMasterControlStatusBF.InterruptEnable).Value = 0;
            ControlStatus.Field(CoreSpiMasterControlStatusBF.AutomaticSlaveSelect).Value = 0;
            ClockDivider.Value = 0;
            SlaveSelect.Value = 0;
        }
    }

    // Field indexes of the control/status register.
    public enum CoreSpiMasterControlStatusBF { CharacterLength, ReservedB7, GoBusy, ReceiveNegative, TransmitNegative, LsbFirst, InterruptEnable, AutomaticSlaveSelect }
}

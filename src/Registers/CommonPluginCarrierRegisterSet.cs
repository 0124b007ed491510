/*
 * Describes the carrier register block as ten register definitions, each with an offset and access
 * flags, plus the bit fields inside them. The four-argument constructor passes these definitions
 * to ConstructRegisters with a 32-bit register factory for the given base address.
 * InitializeRegisterAccessors caches five of those registers in typed properties, so callers need
 * not index Registers by enum value.
 */
namespace Keysight.ModularInstruments.Core.Breckenridge.Registers
{
    using Keysight.ModularInstruments.Core.Module;
    using Keysight.ModularInstruments.Core.Register;

    public class CommonPluginCarrierRegisterSet : AbstractRegisterSet
    {
        public IRegister Control { get; private set; }

        public IRegister SlugFlashCmd { get; private set; }

        public IRegister SlugFlashLock { get; private set; }

        public IRegister Error { get; private set; }

        public IRegister ErrorMask { get; private set; }

        /// <summary>
        /// Instance field initializers run before any constructor body, so these arrays are already
        /// filled when the four-argument constructor passes them on. Error and ErrorMask share the
        /// CommonErrorBF layout but differ in access: Error is RO, while ErrorMask is R0W1C and
        /// also CarrierSharedRW.
        /// </summary>
        protected readonly RegDef[] mRegisterDefinitions = new RegDef[]
        {
                new RegDef((int)CommonPluginCarrierReg.Control, 4, typeof(CommonPluginCarrierControlBF)),
                new RegDef((int)CommonPluginCarrierReg.HardwarePresent, 64, typeof(CommonPluginHardwiresBF), RegType.RO),
                new RegDef((int)CommonPluginCarrierReg.Error, 1088, typeof(CommonErrorBF), RegType.RO | RegType.HighValue | RegType.DerivedSlotSpecific),
                new RegDef((int)CommonPluginCarrierReg.ErrorMask, 1092, typeof(CommonErrorBF), RegType.R0W1C | RegType.HighValue | RegType.DerivedSlotSpecific | RegType.CarrierSharedRW),
                new RegDef((int)CommonPluginCarrierReg.SlugFlashData, 1008, null, RegType.HighValue | RegType.DerivedSlotSpecific),
                new RegDef((int)CommonPluginCarrierReg.SlugFlashCmd, 1012, typeof(CommonPluginFlashCmdBF), RegType.HighValue | RegType.DerivedSlotSpecific),
                new RegDef((int)CommonPluginCarrierReg.SlugFlashLock, 1040, null, RegType.W1P),
                new RegDef((int)CommonPluginCarrierReg.PxieTriggerOut, 1044, null, RegType.RWP),
                new RegDef((int)CommonPluginCarrierReg.PxieTriggerInClr, 1048, null, RegType.RWP),
                new RegDef((int)CommonPluginCarrierReg.PxieTriggerOutClr, 1052, null, RegType.RWP),
        };

        /// <summary>
        /// Most fields are keyed by register index, but the CommonErrorBF entries are keyed by
        /// layout type, which ties bits 0 to 5 to that type rather than to one register.
        /// SlugFlashCmd and the first three HardwarePresent fields use raw field numbers 0 to 2
        /// instead of enum members. The three HardwarePresent ranges are five bits each: 26–30,
        /// 21–25 and 16–20.
        /// </summary>
        protected readonly BitFieldDef[] mBitFieldDefinitions = new BitFieldDef[]
        {
            new BitFieldDef((int)CommonPluginCarrierReg.Control, (int)CommonPluginCarrierControlBF.CTRLBF_RESET, 1),
            new BitFieldDef((int)CommonPluginCarrierReg.Control, (int)CommonPluginCarrierControlBF.CTRLBF_RESET_TRIG, 2),
            new BitFieldDef((int)CommonPluginCarrierReg.Control, (int)CommonPluginCarrierControlBF.CTRLBF_TRIG_LATCH_SEL, 1, 2),
            new BitFieldDef((int)CommonPluginCarrierReg.Control, (int)CommonPluginCarrierControlBF.CTRLBF_SCRATCH, 3),
            new BitFieldDef(typeof(CommonErrorBF), (int)CommonErrorBF.ERRBF_BACKPLANE_BIT, 5),
            new BitFieldDef(typeof(CommonErrorBF), (int)CommonErrorBF.ERRBF_SLUGXFER_BIT, 4),
            new BitFieldDef(typeof(CommonErrorBF), (int)CommonErrorBF.ERRBF_HWDINITPLD_BIT, 3),
            new BitFieldDef(typeof(CommonErrorBF), (int)CommonErrorBF.ERRBF_HWDINITDRAM_BIT, 2),
            new BitFieldDef(typeof(CommonErrorBF), (int)CommonErrorBF.ERRBF_HWDINITMDUT_BIT, 1),
            new BitFieldDef(typeof(CommonErrorBF), (int)CommonErrorBF.ERRBF_HWDINITT7104_BIT, 0),
            new BitFieldDef((int)CommonPluginCarrierReg.SlugFlashCmd, 0, 28, 30),
            new BitFieldDef((int)CommonPluginCarrierReg.SlugFlashCmd, 1, 2, 22),
            new BitFieldDef((int)CommonPluginCarrierReg.SlugFlashCmd, 2, 0, 22),
            new BitFieldDef((int)CommonPluginCarrierReg.HardwarePresent, 0, 26, 30),
            new BitFieldDef((int)CommonPluginCarrierReg.HardwarePresent, 1, 21, 25),
            new BitFieldDef((int)CommonPluginCarrierReg.HardwarePresent, 2, 16, 20),
            new BitFieldDef((int)CommonPluginCarrierReg.HardwarePresent, (int)CommonPluginHardwiresBF.HARDWIRESBF_CARRIER_BARCODE_PRESENT, 2),
            new BitFieldDef((int)CommonPluginCarrierReg.HardwarePresent, (int)CommonPluginHardwiresBF.HARDWIRESBF_PXIE_PRESENT, 1),
            new BitFieldDef((int)CommonPluginCarrierReg.HardwarePresent, (int)CommonPluginHardwiresBF.HARDWIRESBF_PCIE_PRESENT, 0)
        };

        /// <summary>
        /// Builds no registers. The definition arrays are still initialized, but this constructor
        /// passes nothing to ConstructRegisters.
        /// </summary>
        public CommonPluginCarrierRegisterSet()
            : base()
        {
        }

        public CommonPluginCarrierRegisterSet(
            IRegManager manager,
            ICoreModule module,
            string groupName,
            int baseAddr)
        {
            RegFactory regFactory = new RegFactory(baseAddr, module, Reg32.ConstructReg);
            // Every RegDef above, and every register-keyed BitFieldDef, casts its index from the
            // enum type given here.
            this.ConstructRegisters(
                manager,
                module,
                groupName,
                regFactory,
                typeof(CommonPluginCarrierReg),
                this.mRegisterDefinitions,
                this.mBitFieldDefinitions);
        }

        protected override void InitializeRegisterAccessors()
        {
            // Base setup runs first. Each lookup below then indexes Registers by the same enum
            // value used in mRegisterDefinitions, so each property points at a register defined
            // above.
            base.InitializeRegisterAccessors();

            // HardwarePresent, SlugFlashData and the three PXIe trigger registers get no property
            // here and are reached through Registers.
            this.Control = this.Registers[(int)CommonPluginCarrierReg.Control];
            this.ErrorMask = this.Registers[(int)CommonPluginCarrierReg.ErrorMask];
            this.Error = this.Registers[(int)CommonPluginCarrierReg.Error];
            this.SlugFlashCmd = this.Registers[(int)CommonPluginCarrierReg.SlugFlashCmd];
            this.SlugFlashLock = this.Registers[(int)CommonPluginCarrierReg.SlugFlashLock];
        }
    }
}

/*
 * Describes the plugin control, status, version and command registers as eight definitions at
 * offsets 1612 to 1660, each with access flags, plus bit fields keyed by layout type. The
 * four-argument constructor passes these to ConstructRegisters with a 32-bit register factory for
 * the given base address. InitializeRegisterAccessors exposes four of the registers under
 * slug-oriented names. Unlike the static arrays of the JTAG set, these definition arrays are
 * protected instance fields and are not readonly.
 */
namespace Keysight.ModularInstruments.Core.Breckenridge.Registers
{
    using Keysight.ModularInstruments.Core.Module;
    using Keysight.ModularInstruments.Core.Register;

    public class CommonPluginRegisterSet : AbstractRegisterSet
    {
        public IRegister SlugError { get; protected set; }

        public IRegister SlugABusControl { get; protected set; }

        public IRegister SlugCmd { get; protected set; }

        public IRegister SlugStatus { get; protected set; }

        /// <summary>
        /// All five status registers share the CommonPluginStatusBF layout but differ in access.
        /// Status0 and Status3 are RCMDIF, Status1 and Status2 are R0W1C high-value, and Status4 is
        /// read-only and slot-specific.
        /// </summary>
        protected RegDef[] mRegisterDefinitions = new RegDef[]
        {
            new RegDef((int)CommonPluginReg.Control, 1612, typeof(CommonPluginCntrlBF), RegType.RWP),
            new RegDef((int)CommonPluginReg.Status0, 1628, typeof(CommonPluginStatusBF), RegType.RCMDIF),
            new RegDef((int)CommonPluginReg.Status1, 1632, typeof(CommonPluginStatusBF), RegType.R0W1C | RegType.HighValue),
            new RegDef((int)CommonPluginReg.Status2, 1636, typeof(CommonPluginStatusBF), RegType.R0W1C | RegType.HighValue),
            new RegDef((int)CommonPluginReg.Status3, 1640, typeof(CommonPluginStatusBF), RegType.RCMDIF),
            new RegDef((int)CommonPluginReg.Status4, 1644, typeof(CommonPluginStatusBF), RegType.RO | RegType.HighValue | RegType.DerivedSlotSpecific),
            new RegDef((int)CommonPluginReg.FpgaVersion, 1656, typeof(CommonPluginFpgaVerBF), RegType.RCMDIF),
            new RegDef((int)CommonPluginReg.Cmd, 1660, typeof(CommonPluginCmdBF), RegType.R0W1C | RegType.HighValue)
        };

        /// <summary>
        /// Every entry is keyed by layout type, so STATUSBF_BUSY at bit 0 applies to each register
        /// built with CommonPluginStatusBF. FpgaVersion splits into bits 28–31, single bit 16, bits
        /// 12–15, bits 8–11 and bits 0–7.
        /// </summary>
        protected BitFieldDef[] mBitFieldDefinitions = new BitFieldDef[]
        {
            new BitFieldDef(typeof(CommonPluginCntrlBF), (int)CommonPluginCntrlBF.CTRLBF_PLUGIN_INIT, 0, 5),
            new BitFieldDef(typeof(CommonPluginCmdBF), (int)CommonPluginCmdBF.CMDFBF_SESSION_ID_CLEAR, 31),
            new BitFieldDef(typeof(CommonPluginStatusBF), (int)CommonPluginStatusBF.STATUSBF_BUSY, 0),
            new BitFieldDef(typeof(CommonPluginFpgaVerBF), (int)CommonPluginFpgaVerBF.REV_VERSION, 28, 31),
            new BitFieldDef(typeof(CommonPluginFpgaVerBF), (int)CommonPluginFpgaVerBF.REV_START, 16),
            new BitFieldDef(typeof(CommonPluginFpgaVerBF), (int)CommonPluginFpgaVerBF.REV_SPINNUM, 12, 15),
            new BitFieldDef(typeof(CommonPluginFpgaVerBF), (int)CommonPluginFpgaVerBF.REV_REF_VALUES, 8, 11),
            new BitFieldDef(typeof(CommonPluginFpgaVerBF), (int)CommonPluginFpgaVerBF.REV_TOP_VALUES, 0, 7)
        };

        /// <summary>
        /// Builds no registers. This constructor passes nothing to ConstructRegisters.
        /// </summary>
        public CommonPluginRegisterSet()
            : base()
        {
        }

        public CommonPluginRegisterSet(
            IRegManager manager,
            ICoreModule module,
            string groupName,
            int baseAddr)
        {
            RegFactory regFactory = new RegFactory(baseAddr, module, Reg32.ConstructReg);
            // Every RegDef index above is cast from the CommonPluginReg enum passed here.
            this.ConstructRegisters(
                manager,
                module,
                groupName,
                regFactory,
                typeof(CommonPluginReg),
                this.mRegisterDefinitions,
                this.mBitFieldDefinitions);
        }

        protected override void InitializeRegisterAccessors()
        {
            // Base setup runs first. Each property below is then taken from Registers at its enum
            // index.
            base.InitializeRegisterAccessors();

            // SlugStatus is Status3 and SlugError is Status4. SlugABusControl is the Control
            // register and SlugCmd is Cmd, so each slug name is an alias for a register defined
            // above.
            this.SlugStatus = this.Registers[(int)CommonPluginReg.Status3];
            this.SlugError = this.Registers[(int)CommonPluginReg.Status4];
            this.SlugABusControl = this.Registers[(int)CommonPluginReg.Control];
            this.SlugCmd = this.Registers[(int)CommonPluginReg.Cmd];
        }
    }
}

/*
 * Defines four JTAG registers at word offsets 0x5EC to 0x5F8 and two bit fields in the
 * configuration register. The constructor builds them through a 32-bit register factory bound to
 * the given base address and module.
 */
namespace Keysight.ModularInstruments.Core.Breckenridge.Registers
{
    using Keysight.ModularInstruments.Core.Module;
    using Keysight.ModularInstruments.Core.Register;

    public class CommonJTagRegisterSet : AbstractRegisterSet
    {
        public CommonJTagRegisterSet(IRegManager manager, ICoreModule module, string groupName, int baseAddr)
        {
            RegFactory regFactory = new RegFactory(baseAddr, module, Reg32.ConstructReg);
            // The static definition arrays below are initialized before the first instance is
            // created, so they are ready when passed here.
            this.ConstructRegisters(manager, module, groupName, regFactory, typeof(JtagReg), mRegisterDefinitions, mBitFieldDefinitions);
        }

        private static readonly RegDef[] mRegisterDefinitions = new RegDef[]
        {
            new RegDef((int)JtagReg.JTagTConfig, 0x5EC, typeof(CommonJtagTCKBF)),
            new RegDef((int)JtagReg.JTagTCoreMSK, 0x5F0, null),
            new RegDef((int)JtagReg.JTagTCoreCHK, 0x5F4, null),
            new RegDef((int)JtagReg.JTagTClkCHK, 0x5F8, null)
        };

        /// <summary>
        /// ENABLE is the single bit 31. CLKDIV uses the two-number form, a range from bit 0 to bit
        /// 9.
        /// </summary>
        private static readonly BitFieldDef[] mBitFieldDefinitions = new BitFieldDef[]
        {
            new BitFieldDef((int)JtagReg.JTagTConfig, (int)CommonJtagTCKBF.JTCKBF_ENABLE, 31),
            new BitFieldDef((int)JtagReg.JTagTConfig, (int)CommonJtagTCKBF.JTCKBF_CLKDIV, 0, 9),
        };
    }
}

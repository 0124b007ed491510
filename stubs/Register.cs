// Stand-in for the instrument framework's register layer (Core.Register): register images and
// bit fields, reads and writes through a register driver, dirty tracking and apply, register
// arrays built from definition tables, and groups found by name. Written from src's call sites.
// Choices: one bit number in a BitFieldDef is a single bit, two are low and high bit inclusive;
// a register array is sized by its enum (largest value + 1) and each definition sits at its enum
// index; a field keyed by a bit-field type goes to every register whose definition names that
// type; Fields[i] and GetField(i) are the field with index i; setting a Value marks the register
// dirty only when the image changes; Read() refreshes the image from the hardware. A register is
// named after its enum value, and every alias of that value finds it by name too. A read and a
// write of one register do not interleave (the event poller reads while the driver writes).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Utility.Log;

namespace Keysight.ModularInstruments.Core.Register
{
    [Flags]
    public enum RegType
    {
        ReadWrite = 0,
        READWRITE = ReadWrite,
        RW = ReadWrite,
        RO = 0x1,
        READ = RO,
        RWP = 0x2,
        WRITE = 0x10,
        R0W1C = 0x80,
        RCMDIF = 0x100,
        HighValue = 0x200,
        CarrierSharedRW = 0x400,
        DerivedSlotSpecific = 0x800,
        W1P = 0x4000,
        SynchronousRead = 0x8000,
        SynchronousWrite = 0x10000,
        Status = 0x20000,
        SpiSessionRegister = 0x40000,
    }

    public interface IRegDriver
    {
        ISession Session(AddressSpace space);
        int RegRead(int offset);
        void RegWrite(int offset, int value);
    }

    /// <summary>Reads and writes the BAR0 words of a MockSession.</summary>
    public class SessionRegDriver : IRegDriver
    {
        private readonly MockSession mSession;

        public SessionRegDriver(MockSession session)
        {
            mSession = session;
        }

        public ISession Session(AddressSpace space) { return mSession; }
        public int RegRead(int offset) { return mSession.Read32(offset); }
        public void RegWrite(int offset, int value) { mSession.Write32(offset, value); }
    }

    public delegate IRegister ConstructRegDelegate(string name, RegDef regDef, IRegDriver driver, int baseAddr, object[] args);

    public class RegDef
    {
        public RegDef(int nameEnum, int offset, Type bfType) : this(nameEnum, offset, bfType, RegType.ReadWrite) { }

        public RegDef(int nameEnum, int offset, Type bfType, RegType regType)
        {
            this.nameEnum = nameEnum;
            BARoffset = offset;
            BFenum = bfType;
            RegType = regType;
        }

        public RegDef(Enum nameEnum, int offset, Type bfType, RegType regType)
            : this(Convert.ToInt32(nameEnum), offset, bfType, regType)
        {
        }

        public int nameEnum;
        public int BARoffset { get; private set; }
        public Type BFenum { get; private set; }
        public RegType RegType { get; private set; }
    }

    public class BitFieldDef
    {
        public BitFieldDef(int reg, int field, int bit) : this(reg, null, field, bit, bit) { }
        public BitFieldDef(int reg, int field, int lowBit, int highBit) : this(reg, null, field, lowBit, highBit) { }
        public BitFieldDef(Type bfType, int field, int bit) : this(-1, bfType, field, bit, bit) { }
        public BitFieldDef(Type bfType, int field, int lowBit, int highBit) : this(-1, bfType, field, lowBit, highBit) { }
        public BitFieldDef(Enum reg, Enum field, int bit) : this(Convert.ToInt32(reg), null, Convert.ToInt32(field), bit, bit) { }
        public BitFieldDef(Enum reg, Enum field, int lowBit, int highBit) : this(Convert.ToInt32(reg), null, Convert.ToInt32(field), lowBit, highBit) { }

        private BitFieldDef(int reg, Type bfType, int field, int lowBit, int highBit)
        {
            Register = reg;
            BFType = bfType;
            Field = field;
            LowBit = lowBit;
            HighBit = highBit;
        }

        /// <summary>The register's enum index, or -1 when the field is keyed by BFType.</summary>
        public int Register { get; private set; }
        public Type BFType { get; private set; }
        public int Field { get; private set; }
        public int LowBit { get; private set; }
        public int HighBit { get; private set; }
    }

    public interface IBitField
    {
        string ShortName { get; }
        uint Mask { get; }
        int Value { get; set; }
        int Read();
        void Write(int value);
        void Write(IRegDriver driver, int value);
        void Apply(IRegDriver driver, bool forceApply);
    }

    public interface IRegister
    {
        string Name { get; }
        int Offset { get; }
        Type BFType { get; }
        uint NumBitFields { get; }
        IBitField[] Fields { get; }
        bool IsDirty { get; set; }
        int Value32 { get; set; }
        IBitField GetField(uint index);
        int Read32();
        void Write32(int value);
        void Apply(bool forceApply);
        void Apply(IRegDriver driver, bool forceApply);
        void UpdateRegVal();
    }

    /// <summary>Dirty state of a register array: dirty while any of its registers is. Clearing it
    /// clears its registers, except those that leftToGroup names: a register group holds them and
    /// writes or clears them in its own step.</summary>
    public class DirtyBit
    {
        private readonly Func<IRegister[]> mRegisters;
        private readonly Func<IRegister, bool> mLeftToGroup;

        public DirtyBit(Func<IRegister[]> registers, Func<IRegister, bool> leftToGroup = null)
        {
            mRegisters = registers;
            mLeftToGroup = leftToGroup ?? (r => false);
        }

        public bool IsDirty
        {
            get { return (mRegisters() ?? new IRegister[0]).Any(r => r != null && r.IsDirty); }
            set
            {
                foreach (var register in mRegisters() ?? new IRegister[0])
                {
                    if (register != null && !mLeftToGroup(register))
                    {
                        register.IsDirty = value;
                    }
                }
            }
        }
    }

    public interface IRegisterSet
    {
        string Name { get; }
        DirtyBit GroupDirtyBit { get; }
        IRegister[] Registers { get; }
    }

    public abstract class RegBase : IRegister
    {
        private IBitField[] mFields = new IBitField[0];

        protected RegBase(string name, int offset, Type bfType, IRegDriver driver)
        {
            Name = name;
            Aliases = new[] { name };
            Offset = offset;
            BFType = bfType;
            Driver = driver;
        }

        public string Name { get; private set; }
        /// <summary>Every name the register answers to (its enum's aliases).</summary>
        public string[] Aliases { get; set; }
        public int Offset { get; private set; }
        public Type BFType { get; private set; }
        public IRegDriver Driver { get; private set; }
        public bool IsDirty { get; set; }
        public IBitField[] Fields { get { return mFields; } }
        public uint NumBitFields { get { return (uint)mFields.Length; } }

        public abstract int Value32 { get; set; }
        public abstract int Read32();
        public abstract void Write32(int value);
        public abstract void Apply(IRegDriver driver, bool forceApply);

        public void AddField(uint index, IBitField field)
        {
            if (index >= mFields.Length)
            {
                Array.Resize(ref mFields, (int)index + 1);
            }
            mFields[index] = field;
        }

        public IBitField GetField(uint index)
        {
            return index < mFields.Length ? mFields[index] : null;
        }

        public void Apply(bool forceApply)
        {
            Apply(Driver, forceApply);
        }

        public virtual void UpdateRegVal()
        {
            Read32();
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public abstract class Reg<T> : RegBase
    {
        protected Reg(string name, int offset, Type bfType, IRegDriver driver) : base(name, offset, bfType, driver) { }

        public abstract T Value { get; set; }
    }

    public class Reg32 : Reg<int>
    {
        private int mValue;
        private readonly object mAccess = new object();
        protected ILogger mLogger = LogManager.RootLogger;

        public Reg32(string name, int offset, Type bfType, IRegDriver driver, RegType regType)
            : base(name, offset, bfType, driver)
        {
            IsMemoryMapped = true;
        }

        public bool IsMemoryMapped { get; set; }
        public virtual int SizeInBytes { get { return 4; } }

        /// <summary>The register image; a change marks the register dirty.</summary>
        public override int Value
        {
            get { return mValue; }
            set
            {
                if (mValue != value)
                {
                    mValue = value;
                    IsDirty = true;
                }
            }
        }

        public override int Value32 { get { return Value; } set { Value = value; } }
        public virtual long Value64 { get { return Value32; } set { Value32 = (int)value; } }

        public virtual int DriverRead()
        {
            return Driver.RegRead(Offset);
        }

        public virtual void DriverWrite()
        {
            Driver.RegWrite(Offset, mValue);
        }

        public virtual void DriverWrite(IRegDriver driver)
        {
            driver.RegWrite(Offset, mValue);
        }

        /// <summary>Reads the hardware and refreshes the image.</summary>
        public override int Read32()
        {
            lock (mAccess)
            {
                mValue = DriverRead();
                IsDirty = false;
                return mValue;
            }
        }

        public int Read()
        {
            return Read32();
        }

        public virtual long Read64()
        {
            return Read32();
        }

        public override void Write32(int value)
        {
            lock (mAccess)
            {
                mValue = value;
                DriverWrite();
                IsDirty = false;
            }
        }

        public virtual void Write32(IRegDriver driver, int value)
        {
            lock (mAccess)
            {
                mValue = value;
                DriverWrite(driver);
                IsDirty = false;
            }
        }

        public void Write(int value)
        {
            Write32(value);
        }

        public void Write(IRegDriver driver, int value)
        {
            Write32(driver, value);
        }

        public virtual void Write64(long value)
        {
            Write32((int)value);
        }

        public virtual void Write64(IRegDriver driver, long value)
        {
            Write32(driver, (int)value);
        }

        /// <summary>Writes the image when it is dirty or when forced.</summary>
        public override void Apply(IRegDriver driver, bool forceApply)
        {
            if (forceApply || IsDirty)
            {
                DriverWrite(driver ?? Driver);
                IsDirty = false;
            }
        }

        public IBitField Field(uint index)
        {
            return GetField(index);
        }

        public static IRegister ConstructReg(string name, RegDef regDef, IRegDriver driver, int baseAddr, object[] args)
        {
            return new Reg32(name, baseAddr + regDef.BARoffset, regDef.BFenum, driver, regDef.RegType);
        }

        public static IRegister ConstructNonMemoryMappedReg(string name, RegDef regDef, IRegDriver driver, int baseAddr, object[] args)
        {
            return new Reg32(name, baseAddr + regDef.BARoffset, regDef.BFenum, driver, regDef.RegType) { IsMemoryMapped = false };
        }
    }

    /// <summary>A field of a Reg32: bits LowBit..HighBit of the register image.</summary>
    public class BitField : IBitField
    {
        private readonly Reg32 mRegister;
        private readonly int mLowBit;

        public BitField(Reg32 register, string shortName, int lowBit, int highBit)
        {
            mRegister = register;
            mLowBit = lowBit;
            ShortName = shortName;
            Mask = (uint)((((1UL << (highBit - lowBit + 1)) - 1) << lowBit) & 0xFFFFFFFFUL);
        }

        public string ShortName { get; private set; }
        public uint Mask { get; private set; }

        private int Extract(int registerValue)
        {
            return (int)(((uint)registerValue & Mask) >> mLowBit);
        }

        public int Value
        {
            get { return Extract(mRegister.Value); }
            set { mRegister.Value = (int)(((uint)mRegister.Value & ~Mask) | (((uint)value << mLowBit) & Mask)); }
        }

        public int Read()
        {
            return Extract(mRegister.Read32());
        }

        public void Write(int value)
        {
            Value = value;
            mRegister.Write32(mRegister.Value);
        }

        public void Write(IRegDriver driver, int value)
        {
            Value = value;
            mRegister.Write32(driver, mRegister.Value);
        }

        public void Apply(IRegDriver driver, bool forceApply)
        {
            mRegister.Apply(driver, forceApply);
        }
    }

    /// <summary>A field whose reads come from a delegate instead of hardware.</summary>
    public class SimulatedBitField : IBitField
    {
        private readonly Func<int> mRead;

        public SimulatedBitField(string name, Func<int> read)
        {
            ShortName = name;
            mRead = read;
        }

        public string ShortName { get; private set; }
        public uint Mask { get { return 1; } }
        public int Value { get { return mRead(); } set { } }
        public int Read() { return mRead(); }
        public void Write(int value) { }
        public void Write(IRegDriver driver, int value) { }
        public void Apply(IRegDriver driver, bool forceApply) { }
    }

    public abstract class Reg32Enumerable
    {
        public abstract void Apply(bool forceApply);
    }

    /// <summary>A typed view of a Reg32; views of one register share its image.</summary>
    public class Reg32T<T> : Reg32Enumerable where T : struct, Enum
    {
        private readonly Reg32 mRegister;

        public Reg32T(IRegister register)
        {
            mRegister = (Reg32)register;
        }

        public Reg32T(Reg32 register, bool wrapOnly)
        {
            mRegister = register;
        }

        public Reg32 GetReg { get { return mRegister; } }

        public IBitField Field(T field)
        {
            return mRegister.GetField((uint)Convert.ToInt64(field));
        }

        public IBitField Field(uint index)
        {
            return mRegister.GetField(index);
        }

        public int Value { get { return mRegister.Value; } set { mRegister.Value = value; } }
        public int Read() { return mRegister.Read32(); }
        public void Write(int value) { mRegister.Write32(value); }
        public void Apply(IRegDriver driver, bool forceApply) { mRegister.Apply(driver, forceApply); }
        public override void Apply(bool forceApply) { mRegister.Apply(forceApply); }
    }

    /// <summary>A block of 32-bit words in BAR0.</summary>
    public class Buffer32
    {
        public Buffer32(IRegDriver driver, int offset, int sizeInBytes)
        {
            Driver = driver;
            Offset = offset;
            SizeInBytes = sizeInBytes;
        }

        public IRegDriver Driver { get; private set; }
        public int Offset { get; private set; }
        public int SizeInBytes { get; private set; }

        public int[] Read(int count)
        {
            var words = new int[count];
            for (int i = 0; i < count; i++)
            {
                words[i] = Driver.RegRead(Offset + 4 * i);
            }
            return words;
        }
    }

    public class RegFactory
    {
        private readonly int mBaseAddress;
        private readonly ConstructRegDelegate mConstruct;

        public RegFactory(int baseAddr, ICoreModule module, ConstructRegDelegate construct)
        {
            mBaseAddress = baseAddr;
            mConstruct = construct;
        }

        public RegFactory(ICoreModule module, ConstructRegDelegate construct) : this(0, module, construct) { }

        /// <summary>Names a register class for the host's tools; nothing here looks it up.</summary>
        public static void RegisterType(string name, Type type)
        {
        }

        public IRegister[] CreateRegArray(RegDef[] regDefs, Type enumType, IRegDriver driver, string moduleName)
        {
            return CreateRegArray(regDefs, enumType, driver, moduleName, string.Empty, null);
        }

        public IRegister[] CreateRegArray(RegDef[] regDefs, Type enumType, IRegDriver driver, string moduleName, string group, object[] args)
        {
            var values = Enum.GetValues(enumType).Cast<object>().Select(Convert.ToInt32).ToList();
            var registers = new IRegister[values.Max() + 1];
            foreach (var regDef in regDefs)
            {
                var names = enumType.GetFields(BindingFlags.Public | BindingFlags.Static)
                    .Where(f => Convert.ToInt32(f.GetValue(null)) == regDef.nameEnum).Select(f => f.Name).ToArray();
                var register = mConstruct(names[0], regDef, driver, mBaseAddress, args);
                if (register is RegBase regBase)
                {
                    regBase.Aliases = names;
                }
                registers[regDef.nameEnum] = register;
            }
            return registers;
        }

        /// <summary>Attaches each field to its register, or to every register of its type;
        /// definitions whose register slot is empty are skipped.</summary>
        public void CreateBitFields(BitFieldDef[] bitFieldDefs, IRegister[] registers, string moduleName, string group)
        {
            foreach (var def in bitFieldDefs)
            {
                IEnumerable<IRegister> targets = def.Register >= 0
                    ? new[] { def.Register < registers.Length ? registers[def.Register] : null }
                    : registers.Where(r => r != null && r.BFType == def.BFType);
                foreach (var register in targets.OfType<Reg32>())
                {
                    string name = register.BFType != null && register.BFType.IsEnum
                        ? Enum.GetName(register.BFType, Enum.ToObject(register.BFType, def.Field)) : null;
                    register.AddField((uint)def.Field, new BitField(register, name ?? "Field" + def.Field, def.LowBit, def.HighBit));
                }
            }
        }
    }

    public interface IRegManager
    {
        void AddGroup(string name, IRegister[] registers);
        IRegister GetRegister(string group, string name);
    }

    /// <summary>Named groups of registers; "*" searches every group.</summary>
    public abstract class RegManagerBase : IRegManager
    {
        private class RegisterGroup : IRegisterSet
        {
            public RegisterGroup(string name, IRegister[] registers)
            {
                Name = name;
                Registers = registers;
                GroupDirtyBit = new DirtyBit(() => Registers);
            }

            public string Name { get; private set; }
            public IRegister[] Registers { get; private set; }
            public DirtyBit GroupDirtyBit { get; private set; }
        }

        private readonly List<RegisterGroup> mGroups = new List<RegisterGroup>();

        public void AddGroup(string name, IRegister[] registers)
        {
            mGroups.RemoveAll(g => g.Name == name);
            mGroups.Add(new RegisterGroup(name, registers));
        }

        protected bool HeldByGroup(IRegister register)
        {
            return mGroups.Any(g => g.Registers.Contains(register));
        }

        public IRegister GetRegister(string group, string name)
        {
            return mGroups.Where(g => group == "*" || string.Equals(g.Name, group, StringComparison.OrdinalIgnoreCase))
                .SelectMany(g => g.Registers)
                .FirstOrDefault(r => r is RegBase rb && rb.Aliases.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase)));
        }

        public IRegister FindRegister(string group, string name)
        {
            return GetRegister(group, name);
        }

        public IEnumerable<string> ListGroups()
        {
            return mGroups.Select(g => g.Name).ToList();
        }

        public object GetGroup(string name)
        {
            return mGroups.FirstOrDefault(g => g.Name == name);
        }

        public IEnumerable<IRegisterSet> GetRegisterSets()
        {
            return mGroups.ToList();
        }
    }

    public abstract class AbstractRegisterSet
    {
        public IRegister[] Registers { get; protected set; }

        /// <summary>Builds the registers and their fields, loads their images from the hardware,
        /// adds them as a group, then lets the derived set initialize its accessors.</summary>
        protected void ConstructRegisters(IRegManager manager, ICoreModule module, string groupName, RegFactory factory,
            Type enumType, IList<RegDef> registerDefinitions, IList<BitFieldDef> bitFieldDefinitions)
        {
            Registers = factory.CreateRegArray(registerDefinitions.ToArray(), enumType, module.RegDriver, module.ModuleName, groupName, null);
            factory.CreateBitFields(bitFieldDefinitions.ToArray(), Registers, module.ModuleName, groupName);
            foreach (var register in Registers.Where(r => r != null))
            {
                register.UpdateRegVal();
            }
            manager.AddGroup(groupName, Registers);
            InitializeRegisterAccessors();
        }

        protected virtual void InitializeRegisterAccessors()
        {
        }

        public virtual void SetInitialValues()
        {
        }

        public static void RemoveRegisters(IList<RegDef> registerDefinitions, IList<int> nameEnums)
        {
            foreach (var regDef in registerDefinitions.Where(r => nameEnums.Contains(r.nameEnum)).ToList())
            {
                registerDefinitions.Remove(regDef);
            }
        }

        /// <summary>Removes field 'field' of type bfType, whether keyed by the type or by a register of that type.</summary>
        public static void RemoveBitField(IList<RegDef> registerDefinitions, IList<BitFieldDef> bitFieldDefinitions, Type bfType, int field)
        {
            var registersOfType = registerDefinitions.Where(r => r.BFenum == bfType).Select(r => r.nameEnum).ToList();
            foreach (var def in bitFieldDefinitions.Where(d => d.Field == field &&
                (d.BFType == bfType || (d.Register >= 0 && registersOfType.Contains(d.Register)))).ToList())
            {
                bitFieldDefinitions.Remove(def);
            }
        }
    }
}

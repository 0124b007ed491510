// Stand-in for the instrument framework's board, flash, FPGA and file-system layers (Core.Board,
// Core.Flash, Core.Fpga, Core.FileSystem): boards with their flash and FPGAs, flash as bytes by
// block and offset (erased = 0xFF), nonvolatile files at their table's block, offset and size,
// bit files written into flash from their start block, and a folder-backed file system.
// Choices: the flash stand-ins keep their bytes in the simulated module (MockSession, keyed by the
// flash buffer's offset) instead of driving the flash registers;
// extended addresses do not move data; a file string ends at its first 0x00 or 0xFF byte;
// NonvolatileFileId, NonvolatileFileIdentifier and FlashNvFileIndex give one file the same number
// (ModelNumberBackup is 9, the model-number file src reads); the Breckenridge bit file is
// dual-boot capable and programs from block 0; the Atmel plug-in flash has 64 + 8 blocks of
// 64 KiB; an FPGA version is "major.minor.rev.patch" with rev and patch the nibbles of the
// revision field; DataSwapping.Word32 swaps the bytes of each 32-bit word.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.Board;
using Keysight.ModularInstruments.Core.Flash;
using Keysight.ModularInstruments.Core.Fpga;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility;

namespace Keysight.ModularInstruments.Core.Fpga
{
    public enum DataSwapping
    {
        Nothing,
        Word32,
        Endian32bitSwap,
        Endian16bitSwap,
        BitReversing32Bits,
        BitReversing16Bits,
        BitReversing8Bits,
    }

    public enum FpgaDeviceID
    {
        NULL = 0,
        Unknown = NULL,
    }

    public delegate void BitFileWriteProgressDelegate(string operation, int done, int total);

    public delegate void BitFileWriteFinishedDelegate(int numberOfBytesProgrammed, double programmingTime, Exception ex);

    public abstract class AbstractFpgaBitFile
    {
        protected AbstractFpgaBitFile(AbstractFlash flash, uint blocks, DataSwapping dataSwapping)
        {
            Blocks = blocks;
            DataSwapping = dataSwapping;
        }

        public uint Blocks { get; private set; }
        public DataSwapping DataSwapping { get; private set; }
        public uint FlashStartBlock { get; set; }
        public virtual string FileExtension { get { return "bit"; } }
        public virtual bool IsDualBootSupported { get { return false; } }

        public virtual uint StartBlockForProgramFpga(ICoreModule module)
        {
            return 0;
        }

        /// <summary>Swaps data in place from offset to the end, in the way 'swapping' names.</summary>
        public static void DataSwap(byte[] data, int offset, DataSwapping swapping)
        {
            int width = swapping == DataSwapping.Word32 || swapping == DataSwapping.Endian32bitSwap || swapping == DataSwapping.BitReversing32Bits ? 4
                : swapping == DataSwapping.Endian16bitSwap || swapping == DataSwapping.BitReversing16Bits ? 2 : 1;
            bool reverseBits = swapping == DataSwapping.BitReversing32Bits || swapping == DataSwapping.BitReversing16Bits || swapping == DataSwapping.BitReversing8Bits;
            for (int i = offset; i + width <= data.Length && swapping != DataSwapping.Nothing; i += width)
            {
                Array.Reverse(data, i, width);
                for (int j = i; reverseBits && j < i + width; j++)
                {
                    data[j] = data[j].ReverseBits();
                }
            }
        }
    }

    public class FpgaBitFileRaw : AbstractFpgaBitFile
    {
        public FpgaBitFileRaw(AbstractFlash flash, uint blocks, DataSwapping dataSwapping) : base(flash, blocks, dataSwapping) { }

        public override bool IsDualBootSupported { get { return true; } }
    }

    public class CommonFpga : ICoreFpga
    {
        private readonly IBitField mMajor, mMinor, mRevision;

        public CommonFpga(string name, IBitField major, IBitField minor, IBitField revision, string minimumVersion, AbstractFpgaBitFile bitFile)
        {
            mMajor = major;
            mMinor = minor;
            mRevision = revision;
            MinimumVersion = minimumVersion;
        }

        public FpgaDeviceID DeviceID { get; set; }
        public string MinimumVersion { get; set; }

        public string Version
        {
            get
            {
                int revision = mRevision.Read();
                return string.Format("{0:X}.{1:X}.{2:X}.{3:X}", mMajor.Read(), mMinor.Read(), (revision >> 4) & 0xF, revision & 0xF);
            }
        }
    }
}

namespace Keysight.ModularInstruments.Core.Flash
{
    public enum NonvolatileFileType
    {
        Generic,
        Linear,
        Raw,
        Stream,
        Text,
        Xml,
    }

    public enum NonvolatileFileId
    {
        BoardVersion = 0,
        SerialNumber = 1,
        Notes = 2,
        User = 3,
        MaximumTemperature = 4,
        FixtureCommands = 5,
        LicenseStore = 6,
        SecureSettings = 7,
        SecureSettingsBackup = 8,
        ModelNumberBackup = 9,
    }

    public enum FlashNvFileIndex
    {
        CarrierHardwareVersion = 0,
        CarrierSerialNumber = 1,
        CarrierNotes = 2,
        CarrierUser = 3,
        CarrierUsageInfo = 4,
        CarrierCounters = 5,
        CarrierLicenseStore = 6,
        CarrierSecureSettings = 7,
        CarrierSecureSettingsBackup = 8,
        CarrierModuleSerialNumber = 10,
    }

    public static class FlashStream_Static
    {
        public static int WriteRetryCount;
    }

    /// <summary>Flash as bytes: Block1Count blocks of Block1Size, then Block2Count of Block2Size.</summary>
    public abstract class AbstractFlash
    {
        private Dictionary<long, byte[]> mPages;

        protected AbstractFlash(uint block1Size, int block1Count, uint block2Size, int block2Count)
        {
            Block1Size = block1Size;
            Block1Count = block1Count;
            Block2Size = block2Size;
            Block2Count = block2Count;
        }

        public uint Block1Size { get; private set; }
        public int Block1Count { get; private set; }
        public uint Block2Size { get; private set; }
        public int Block2Count { get; private set; }
        public double BusyLatencyDelay { get; set; }
        public IBitField ExtendedAddress { get; set; }
        public long SizeInBytes { get { return Block1Size * (long)Block1Count + Block2Size * (long)Block2Count; } }

        /// <summary>The buffer through which the flash is reached; it names the device that keeps the bytes.</summary>
        protected abstract Buffer32 DeviceBuffer { get; }

        /// <summary>64 KiB pages of the flash device, kept by the simulated module (or here when there is none).</summary>
        private Dictionary<long, byte[]> Pages
        {
            get
            {
                if (mPages == null)
                {
                    var session = DeviceBuffer?.Driver.Session(AddressSpace.BAR0) as MockSession;
                    mPages = session != null ? session.FlashPages(DeviceBuffer.Offset) : new Dictionary<long, byte[]>();
                }
                return mPages;
            }
        }

        public long BlockAddress(uint block)
        {
            return block <= Block1Count ? block * (long)Block1Size : Block1Count * (long)Block1Size + (block - Block1Count) * (long)Block2Size;
        }

        private void Check(long address, int count)
        {
            if (address < 0 || address + count > SizeInBytes)
            {
                throw new InvalidParameterException(string.Format("Flash address 0x{0:x} + {1} is out of range", address, count));
            }
        }

        public byte[] Read(long address, int count)
        {
            Check(address, count);
            var data = new byte[count];
            var pages = Pages;
            lock (pages)
            {
                for (int i = 0; i < count; i++)
                {
                    long page = (address + i) >> 16;
                    data[i] = pages.TryGetValue(page, out var bytes) ? bytes[(address + i) & 0xFFFF] : (byte)0xFF;
                }
            }
            return data;
        }

        public void Write(long address, byte[] data, int start, int count)
        {
            Check(address, count);
            var pages = Pages;
            lock (pages)
            {
                for (int i = 0; i < count; i++)
                {
                    long page = (address + i) >> 16;
                    if (!pages.TryGetValue(page, out var bytes))
                    {
                        bytes = Enumerable.Repeat((byte)0xFF, 0x10000).ToArray();
                        pages[page] = bytes;
                    }
                    bytes[(address + i) & 0xFFFF] = data[start + i];
                }
            }
        }
    }

    public class NumonyxFlash : AbstractFlash
    {
        public NumonyxFlash(uint size, uint blockSize, uint blocks, uint block2Size, uint block2Count)
            : base(blockSize, (int)blocks, block2Size, (int)block2Count)
        {
        }

        public NumonyxFlash(int size, int blockSize, int blocks, int block2Size, int block2Count, IBitField errorBit, bool dmaRead,
            IBitField busyBit, IBitField blockSelect0, IBitField blockSelect1, IBitField blockSelect2, Reg32 startAddress,
            Buffer32 flashBuffer, Buffer32 flashReadDmaBuffer)
            : base((uint)blockSize, blocks, (uint)block2Size, block2Count)
        {
            ErrorBit = errorBit;
            BusyBit = busyBit;
            FlashBuffer = flashBuffer;
            FlashReadDmaBuffer = flashReadDmaBuffer;
        }

        protected override Buffer32 DeviceBuffer { get { return FlashBuffer; } }

        public IBitField BusyBit { get; set; }
        public IBitField ErrorBit { get; set; }
        public Buffer32 FlashBuffer { get; set; }
        public Buffer32 FlashReadDmaBuffer { get; set; }
        public Reg32 FlashLenReg { get; set; }
        public IBitField FlashCommand { get; set; }
        public IBitField FlashByteAddr { get; set; }
        public IBitField FlashRdDestDma { get; set; }
        public uint ExtendedAddressMask { get; set; }

        /// <summary>Writes each value to the extended address field and reads it back.</summary>
        public Exception TestExtendedAddress(int[] values)
        {
            foreach (int value in values)
            {
                ExtendedAddress.Write(value);
                int readBack = ExtendedAddress.Read();
                if (readBack != value)
                {
                    return new InternalApplicationException(string.Format("Flash extended address wrote {0} and read {1}", value, readBack));
                }
            }
            return null;
        }
    }

    public class AtmelFlash : AbstractFlash
    {
        private readonly Buffer32 mFlashBuffer;

        public AtmelFlash(Buffer32 flashBuffer, IBitField errorBit, IBitField busyBit, Reg32T<CommonPluginFlashCmdBF> flashCmdReg, Reg32 flashLockReg)
            : base(0x10000, 64, 0x10000, 8)
        {
            mFlashBuffer = flashBuffer;
        }

        protected override Buffer32 DeviceBuffer { get { return mFlashBuffer; } }
    }

    /// <summary>Reads bytes from numBlocks blocks starting at startBlock.</summary>
    public class FlashReader
    {
        private readonly AbstractFlash mFlash;
        private readonly uint mStartBlock;

        public FlashReader(AbstractFlash flash, uint startBlock, uint numBlocks, int extendedAddress)
        {
            mFlash = flash;
            mStartBlock = startBlock;
        }

        public byte[] Read(int offset, uint count)
        {
            return mFlash.Read(mFlash.BlockAddress(mStartBlock) + offset, (int)count);
        }
    }

    /// <summary>Writes bytes into numBlocks blocks starting at startBlock.</summary>
    public class FlashWriter
    {
        private readonly AbstractFlash mFlash;
        private readonly uint mStartBlock;
        private readonly uint mNumBlocks;

        public FlashWriter(AbstractFlash flash, uint startBlock, uint numBlocks)
        {
            mFlash = flash;
            mStartBlock = startBlock;
            mNumBlocks = numBlocks;
        }

        public void Write(int offset, byte[] data, int start, int count)
        {
            if (mFlash.BlockAddress(mStartBlock) + offset + count > mFlash.BlockAddress(mStartBlock + mNumBlocks))
            {
                throw new InvalidParameterException(string.Format("{0} bytes do not fit in {1} flash blocks", count, mNumBlocks));
            }
            mFlash.Write(mFlash.BlockAddress(mStartBlock) + offset, data, start, count);
        }
    }

    public class NonvolatileFileInfo
    {
        public NonvolatileFileInfo(int id, NonvolatileFileType type, int block, uint offset, uint size, int extendedAddress, string name, bool isUserAccessible)
        {
            Id = id;
            Block = (uint)block;
            Offset = offset;
            SizeInBytes = size;
            Name = name;
        }

        public NonvolatileFileInfo(int id, NonvolatileFileType type, ushort block, ushort offset, ushort size, string name, bool isUserAccessible)
            : this(id, type, block, offset, size, 0, name, isUserAccessible)
        {
        }

        public int Id { get; private set; }
        public uint Block { get; private set; }
        public uint Offset { get; private set; }
        public uint SizeInBytes { get; private set; }
        public string Name { get; private set; }
    }

    public interface INonvolatileFileSystem
    {
        string ReadFileAsString(int id);
        void WriteFile(int id, string text);
    }

    /// <summary>Files at their table's block, offset and size in a flash.</summary>
    public class FlashFileSystem : INonvolatileFileSystem
    {
        private readonly AbstractFlash mFlash;
        private readonly List<NonvolatileFileInfo> mFiles;

        public FlashFileSystem(AbstractFlash flash, List<NonvolatileFileInfo> files)
        {
            mFlash = flash;
            mFiles = files;
        }

        private NonvolatileFileInfo Find(int id)
        {
            var info = mFiles.FirstOrDefault(f => f.Id == id);
            if (info == null)
            {
                throw new InvalidParameterException(string.Format("No nonvolatile file with id {0}", id));
            }
            return info;
        }

        private byte[] ReadFile(int id)
        {
            var info = Find(id);
            return mFlash.Read(mFlash.BlockAddress(info.Block) + info.Offset, (int)info.SizeInBytes);
        }

        private void WriteFile(int id, byte[] data)
        {
            var info = Find(id);
            if (data.Length > info.SizeInBytes)
            {
                throw new InvalidParameterException(string.Format("{0} bytes do not fit in file {1} ({2} bytes)", data.Length, info.Name, info.SizeInBytes));
            }
            var content = Enumerable.Repeat((byte)0xFF, (int)info.SizeInBytes).ToArray();
            Array.Copy(data, content, data.Length);
            mFlash.Write(mFlash.BlockAddress(info.Block) + info.Offset, content, 0, content.Length);
        }

        public string ReadFileAsString(int id)
        {
            var data = ReadFile(id).TakeWhile(b => b != 0 && b != 0xFF).ToArray();
            return Encoding.UTF8.GetString(data);
        }

        public void WriteFile(int id, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            WriteFile(id, bytes.Length < Find(id).SizeInBytes ? bytes.Concat(new byte[] { 0 }).ToArray() : bytes);
        }
    }
}

namespace Keysight.ModularInstruments.Core.Flash.Tables
{
    public enum NonvolatileFileIdentifier
    {
        BoardVersion = 0,
        SerialNumber = 1,
        Notes = 2,
        MaximumTemperature = 4,
        LicenseStore = 6,
        SecureSettings = 7,
        SecureSettingsBackup = 8,
        ObsoleteModuleSerialNumber = 10,
    }
}

namespace Keysight.ModularInstruments.Core.Board
{
    public enum BoardVersionFormats
    {
        FieldVersion,
        KtInfiniiumFormat,
    }

    public enum BoardID_PlugIn
    {
        UnknownBoards,
        s0v2,
        s1v3,
        s1v4,
        s2v2,
        s3v1,
        s4v1,
        s6v1,
        s7v1,
        s8v1,
        s8v2,
        s8v3,
    }

    public enum ModuleBoards
    {
        CarrierBoard_v2 = 2,
        CarrierBoard_v3 = 3,
        AlphaX_v1 = 6,
        AlphaX_v2 = 7,
        FireOne_v1 = 8,
        FireOne_v2 = 9,
        FireOne_v2_RevB = 10,
    }

    public enum M9306_Boards
    {
        M9306_v2 = 0x12,
    }

    public enum M9308_Boards
    {
        M9308_v2 = 0x22,
    }

    public enum M9311_Boards
    {
        M9311_v3 = 0x13,
    }

    public enum M9312_Boards
    {
        M9312_v2 = 0x14,
        M9312_Virtex5_v2 = 0x15,
    }

    public class BoardInfo
    {
        public int MaximumTemperature { get; set; }

        public void Clear()
        {
            MaximumTemperature = 0;
        }
    }

    public interface ICoreFpga
    {
        string Version { get; }
        string MinimumVersion { get; set; }
    }

    public interface ICoreBoard
    {
        AbstractFlash Flash { get; }
        INonvolatileFileSystem FileSystem { get; }
        AbstractFpgaBitFile FpgaBitFile { get; }
        ICoreFpga[] Fpgas { get; }
        BoardInfo BoardInfo { get; }
        void RegisterRefresh();
        void WriteBitFileToFlash(string path, string boardTypeVersion, BitFileWriteProgressDelegate progress, BitFileWriteFinishedDelegate finished);
        void WriteBitFileToFlashWithValidate(string path, string boardTypeVersion, BitFileWriteProgressDelegate progress, BitFileWriteFinishedDelegate finished, bool validate);
    }

    public abstract class AbstractBoard : ICoreBoard
    {
        protected ICoreModule mParent;

        protected AbstractBoard(INonvolatileFileSystem fileSystem, AbstractFlash flash, AbstractFpgaBitFile bitFile, ICoreModule parent)
        {
            FileSystem = fileSystem;
            Flash = flash;
            FpgaBitFile = bitFile;
            mParent = parent;
            BoardInfo = new BoardInfo();
        }

        public AbstractFlash Flash { get; private set; }
        public INonvolatileFileSystem FileSystem { get; private set; }
        public AbstractFpgaBitFile FpgaBitFile { get; private set; }
        public ICoreFpga[] Fpgas { get; protected set; }
        public BoardInfo BoardInfo { get; private set; }

        protected virtual ICoreFpga[] CreateFpgas(IBitField major, IBitField minor, IBitField revision, string minimumVersion, AbstractFpgaBitFile bitFile)
        {
            return new ICoreFpga[] { new CommonFpga("FPGA", major, minor, revision, minimumVersion, bitFile) };
        }

        public virtual void PowerCyclePlugIn(int powerOffTimeMillisec, int delayAfterPowerOnMillisec, BitFileWriteProgressDelegate progress)
        {
            throw new NotSupportedException("This board cannot power cycle a plug-in.");
        }

        public virtual void RegisterRefresh()
        {
        }

        /// <summary>Writes the bit file without checks.</summary>
        public void WriteBitFileToFlash(string path, string boardTypeVersion, BitFileWriteProgressDelegate progress, BitFileWriteFinishedDelegate finished)
        {
            WriteBitFile(path, null, progress, finished, false);
        }

        /// <summary>Writes the bit file after checking that its name holds the board type (when one is given).</summary>
        public void WriteBitFileToFlashWithValidate(string path, string boardTypeVersion, BitFileWriteProgressDelegate progress,
            BitFileWriteFinishedDelegate finished, bool validate)
        {
            WriteBitFile(path, boardTypeVersion, progress, finished, validate);
        }

        /// <summary>Writes the bit file into flash from FpgaBitFile.FlashStartBlock on a worker thread,
        /// reports progress, reads it back when validating, then calls finished once.</summary>
        private void WriteBitFile(string path, string boardTypeVersion, BitFileWriteProgressDelegate progress,
            BitFileWriteFinishedDelegate finished, bool validate)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                var watch = Stopwatch.StartNew();
                int written = 0;
                Exception error = null;
                try
                {
                    if (!string.IsNullOrEmpty(boardTypeVersion) && !Regex.IsMatch(Path.GetFileName(path), boardTypeVersion, RegexOptions.IgnoreCase))
                    {
                        throw new BitFileProgrammingException(string.Format("'{0}' is not a bit file for board type {1}", path, boardTypeVersion));
                    }
                    var data = File.ReadAllBytes(path);
                    AbstractFpgaBitFile.DataSwap(data, 0, FpgaBitFile.DataSwapping);
                    var writer = new FlashWriter(Flash, FpgaBitFile.FlashStartBlock, FpgaBitFile.Blocks);
                    const int chunk = 0x10000;
                    for (int offset = 0; offset < data.Length; offset += chunk)
                    {
                        int count = Math.Min(chunk, data.Length - offset);
                        writer.Write(offset, data, offset, count);
                        written = offset + count;
                        progress?.Invoke("Write Flash", written, data.Length);
                    }
                    if (validate)
                    {
                        var readBack = new FlashReader(Flash, FpgaBitFile.FlashStartBlock, FpgaBitFile.Blocks, 0).Read(0, (uint)data.Length);
                        progress?.Invoke("Validate Flash", data.Length, data.Length);
                        if (!readBack.SequenceEqual(data))
                        {
                            throw new BitFileProgrammingException("Flash contents differ from the bit file");
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finished?.Invoke(written, watch.Elapsed.TotalSeconds, error);
            });
        }
    }

    public abstract class AbstractCarrier : AbstractBoard
    {
        protected AbstractCarrier(INonvolatileFileSystem fileSystem, AbstractFlash flash, AbstractFpgaBitFile bitFile, IBitField major, IBitField minor,
            IBitField revision, ICoreModule parent, string minimumFpgaVersion, BoardVersionFormats boardVersionFormat)
            : base(fileSystem, flash, bitFile, parent)
        {
            Fpgas = CreateFpgas(major, minor, revision, minimumFpgaVersion, bitFile);
        }

        protected AbstractCarrier(INonvolatileFileSystem fileSystem, AbstractFlash flash, uint blocksUsedForFpgaBitFile, IBitField major, IBitField minor,
            IBitField revision, ICoreModule parent, string minimumFpgaVersion, BoardVersionFormats boardVersionFormat)
            : this(fileSystem, flash, new FpgaBitFileRaw(flash, blocksUsedForFpgaBitFile, DataSwapping.Nothing), major, minor, revision, parent,
                minimumFpgaVersion, boardVersionFormat)
        {
        }
    }

    public class BoardPlugIn : AbstractBoard
    {
        private readonly IBitField mJtagEnable;

        public BoardPlugIn(INonvolatileFileSystem fileSystem, AbstractFlash flash, AbstractFpgaBitFile bitFile, int fpgaCount, IBitField boardVersion,
            IBitField subboardType, IBitField boardSubtype, ICoreModule parent, IBitField jtagEnable, IBitField refreshShadowCommand,
            IBitField refreshShadowBusy, string minimumFpgaVersion, BoardVersionFormats boardVersionFormat, int jtagLoopPosition, int jtagLoopLength)
            : base(fileSystem, flash, bitFile, parent)
        {
            mJtagEnable = jtagEnable;
            Fpgas = CreateFpgas(boardVersion, subboardType, boardSubtype, minimumFpgaVersion, bitFile);
        }

        /// <summary>Toggles the JTAG enable bit and reports what it read back.</summary>
        public string TestJTAG()
        {
            if (mJtagEnable == null)
            {
                return "null";
            }
            mJtagEnable.Write(1);
            int on = mJtagEnable.Read();
            mJtagEnable.Write(0);
            return string.Format("JTAG enable {0}", on == 1 ? "ok" : "failed");
        }
    }
}

namespace Keysight.ModularInstruments.Core.FileSystem
{
    public class FileItem
    {
        public string Name { get; set; }
    }

    public interface IFileSystem
    {
        IList<FileItem> FindFiles(string pattern);
        byte[] Read(string name);
    }

    /// <summary>The files of one folder; FindFiles matches names against a regex.</summary>
    public class BasicFileSystem : IFileSystem
    {
        private readonly string mRoot;

        public BasicFileSystem(string root, object cache, object parent, int flags, object options)
        {
            mRoot = root;
        }

        public IList<FileItem> FindFiles(string pattern)
        {
            if (!Directory.Exists(mRoot))
            {
                return new List<FileItem>();
            }
            return Directory.GetFiles(mRoot).Select(Path.GetFileName).Where(n => Regex.IsMatch(n, pattern, RegexOptions.IgnoreCase))
                .OrderBy(n => n, StringComparer.Ordinal).Select(n => new FileItem { Name = n }).ToList();
        }

        public byte[] Read(string name)
        {
            return File.ReadAllBytes(Path.Combine(mRoot, name));
        }
    }
}

// Stand-in for the instrument framework's module base (Core.Module.AbstractCoreModule and
// ICoreModule), the part of a host program that constructs a module and drives its lifecycle.
// It does the host's calls in the order src's code and comments imply: the constructor stores
// the session, driver and options and calls SetupHardwareSimulation; PostRegCreationInit creates
// the boards through CreateBoardCarrier()/CreateBoardPlugIn(4 args); SecureSettings is created on
// first use, after the licence proxy; Apply runs BeforeApply, UpdateRegValues, ApplyRegValuesToHw.
// Choices: options are case-insensitive; IsSimulated is the "Simulate" option; ModelNumber is
// the ModuleNameDeviceID name of ModuleDeviceID; the carrier is board 0; About(false) holds
// "n/a (<board type>)" where the FPGA version goes; compatible FPGA versions share the minimum's
// major version; a HardwarePollingChanged event sets the "pollingenabled" option.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.ABus;
using Keysight.ModularInstruments.Core.Board;
using Keysight.ModularInstruments.Core.Events;
using Keysight.ModularInstruments.Core.FileSystem;
using Keysight.ModularInstruments.Core.Flash;
using Keysight.ModularInstruments.Core.InternalTest;
using Keysight.ModularInstruments.Core.License;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Settings;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Core.Utility.Log;
using Keysight.ModularInstruments.Core.Utility.Recording;
using Keysight.ModularInstruments.Interfaces;
using Keysight.ModularInstruments.Trigger;

namespace Keysight.ModularInstruments.Core.Module
{
    public interface IApiSession
    {
    }

    public class CoreApiSession : IApiSession
    {
    }

    /// <summary>What a module reports it supports; nothing here asks for it.</summary>
    public class Capabilities
    {
        public void AddSupportInterface(string name)
        {
        }
    }

    public interface ICoreModule
    {
        string ModuleName { get; }
        CommonReg CommonReg { get; }
        ICoreEvents CoreEvents { get; }
        IErrorLog ErrorLog { get; }
        IRegDriver ActiveDriver { get; }
        IRegDriver RegDriver { get; }
        IRegManager RegManager { get; }
        bool IsRecording { get; }
        int ReadOffsetBAR0(int offset);
        void GenerateEvent(ModuleEvent which, double delay);
        void RegApply(IRegDriver driver, IRegister[] registers, bool forceApply);
        void RegApply(IRegDriver driver, IRegister[] registers, int first, int last, bool forceApply);
    }

    public abstract class AbstractCoreModule : SettingsBase, ICoreModule, IDisposable
    {
        private readonly Dictionary<string, string> mOptions;
        private ISecureSettings mSecureSettings;
        private ILicenseProxy mLicenseProxy;

        protected Capabilities mCapabilities = new Capabilities();
        protected HardwareSimulation mHardwareSimulation;
        protected IABusAccess mABus;
        protected ICoreBoard[] mBoards = new ICoreBoard[0];

        protected AbstractCoreModule(IApiSession apiSession, string moduleName, int moduleType, int instanceId, ISession visaSession,
            IRegDriver regDriver, Dictionary<string, string> options, DeviceIdType deviceIdType)
        {
            ModuleName = moduleName;
            ModuleDeviceID = moduleType;
            PxiSessionBAR0 = visaSession;
            RegDriver = regDriver;
            mOptions = new Dictionary<string, string>(options ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            ErrorLog = new ErrorLog();
            ErrorLog.ErrorLogItemAdded += ErrorLogItemAdded;
            HardwareEvent += HardwareEventHandler;
            StatusEvents = new StatusEvents();
            HardwareResources = new object();
            TriggerResources = new ICoreTrigger[0];
            Triggers = new ICoreTrigger[0];
            MostRecentTemperature = double.NaN;
            SetupHardwareSimulation(visaSession);
        }

        #region Identity and options
        public string ModuleName { get; private set; }
        public int ModuleDeviceID { get; set; }

        public string ModelNumber
        {
            get
            {
                return Enum.IsDefined(typeof(ModuleNameDeviceID), ModuleDeviceID)
                    ? ((ModuleNameDeviceID)ModuleDeviceID).ToString() : ModuleDeviceID.ToString(CultureInfo.InvariantCulture);
            }
        }

        public string SerialNumber
        {
            get
            {
                try
                {
                    return GetBoard(CoreBoardIndex.Carrier).FileSystem.ReadFileAsString((int)NonvolatileFileId.SerialNumber);
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        public string KernelLibraryVersion { get { return typeof(AbstractCoreModule).Assembly.GetName().Version.ToString(); } }

        public virtual string GetValue(string key)
        {
            return mOptions.TryGetValue(key, out var value) ? value : null;
        }

        public string GetValue(string key, string defaultValue)
        {
            return GetValue(key) ?? defaultValue;
        }

        public virtual void SetValue(string key, string value)
        {
            mOptions[key] = value;
        }

        public bool GetBooleanValue(string key, bool defaultValue)
        {
            return Support.ParseBoolean(GetValue(key, null), defaultValue);
        }

        public bool IsSimulated { get { return GetBooleanValue("Simulate", false); } }
        public bool IsTrackMaximumTemperatureEnabled { get { return GetBooleanValue("TrackMaximumTemperature", false); } }
        public bool IsRecording { get { return RecordingDriver != null; } }
        public bool ModuleRequiresPeerFowarding { get; protected set; }
        public IRecordingDriver RecordingDriver { get; set; }
        public bool IsFinishedConstruction { get; protected set; }
        #endregion

        #region Framework objects
        public ISession PxiSessionBAR0 { get; private set; }
        public IRegDriver RegDriver { get; private set; }
        public IRegDriver ActiveDriver { get { return RegDriver; } }
        public RegManagerBase RegManager { get; protected set; }
        IRegManager ICoreModule.RegManager { get { return RegManager; } }
        public CommonReg CommonReg { get { return RegManager as CommonReg; } }
        private ICoreEvents mCoreEvents;

        /// <summary>The module's event source; it reports to the module's error log.</summary>
        public ICoreEvents CoreEvents
        {
            get { return mCoreEvents; }
            protected set
            {
                mCoreEvents = value;
                if (value is AbstractCoreEvents events)
                {
                    events.ErrorLog = ErrorLog;
                }
            }
        }
        public IStatusEvents StatusEvents { get; protected set; }
        public ITestManager TestManager { get; set; }
        public IFileSystem FileSystem { get; set; }
        public IFileSystem[] FileSystems { get; set; }
        public object HardwareResources { get; private set; }
        public ICoreTrigger[] Triggers { get; protected set; }
        public ICoreTrigger[] TriggerResources { get; protected set; }
        public DebugTrigger SoftwareDebugTrigger { get; set; }
        public IBitField ThermalShutdownBitField { get; protected set; }
        public IBitField ThermalWarningBitField { get; protected set; }
        public double MostRecentTemperature { get; protected set; }
        public string SelfTestLog { get; protected set; }

        public IABusAccess ABus
        {
            get { return mABus; }
            set { mABus = value; }
        }

        /// <summary>Created on first use, after the licence proxy, on the carrier's secure-settings file.</summary>
        public ISecureSettings SecureSettings
        {
            get
            {
                if (mSecureSettings == null)
                {
                    mLicenseProxy = CreateLicenseProxy();
                    mSecureSettings = new SecureSettings(GetBoard(CoreBoardIndex.Carrier).FileSystem, (int)NonvolatileFileId.SecureSettings);
                }
                return mSecureSettings;
            }
        }

        protected virtual ILicenseProxy CreateLicenseProxy()
        {
            return new MockLicenseProxy();
        }

        protected virtual void SetupHardwareSimulation(ISession visaSession)
        {
        }

        public int ReadOffsetBAR0(int offset)
        {
            return RegDriver.RegRead(offset);
        }
        #endregion

        #region Construction and lifecycle
        public virtual void FinishConstruction()
        {
        }

        /// <summary>Creates the boards: the carrier, then a plug-in when the module builds one.</summary>
        protected virtual void PostRegCreationInit(IBitField plugInJtagEnable, IBitField rfFlashError, Reg32T<CommonPluginFlashCmdBF> rfFlashCmdReg, Reg32 rfFlashLockReg)
        {
            var boards = new List<ICoreBoard> { CreateBoardCarrier() };
            var plugIn = CreateBoardPlugIn(plugInJtagEnable, rfFlashError, rfFlashCmdReg, rfFlashLockReg);
            if (plugIn != null)
            {
                boards.Add(plugIn);
            }
            mBoards = boards.ToArray();
        }

        protected virtual void PostRegCreationInit(int plugInCount)
        {
            var boards = new List<ICoreBoard> { CreateBoardCarrier() };
            for (int i = 0; i < plugInCount; i++)
            {
                var plugIn = CreateBoardPlugIn(null, null, null, null);
                if (plugIn != null)
                {
                    boards.Add(plugIn);
                }
            }
            mBoards = boards.ToArray();
        }

        protected virtual AbstractBoard CreateBoardCarrier()
        {
            return CreateBoardCarrier(null, string.Empty);
        }

        protected virtual AbstractBoard CreateBoardCarrier(IBitField flashError, string minimumFpgaVersion)
        {
            return null;
        }

        protected virtual AbstractBoard CreateBoardPlugIn(IBitField plugInJtagEnable, IBitField flashError, Reg32T<CommonPluginFlashCmdBF> flashCmdReg, Reg32 flashLockReg)
        {
            return CreateBoardPlugIn(plugInJtagEnable, flashError, flashCmdReg, flashLockReg, string.Empty);
        }

        protected virtual AbstractBoard CreateBoardPlugIn(IBitField plugInJtagEnable, IBitField flashError, Reg32T<CommonPluginFlashCmdBF> flashCmdReg, Reg32 flashLockReg, string minimumFpgaVersion)
        {
            return null;
        }

        protected AbstractBoard CreateBoardPlugIn(IBitField flashError, IBitField flashBusy, Reg32T<CommonPluginFlashCmdBF> flashCmdReg, Reg32 flashLockReg,
            Buffer32 flashBuffer, IBitField[] refreshRegCommands, IBitField[] refreshRegBusys, string minimumFpgaVersion, Reg32T<CommonPluginFpgaVerBF> versionSlot)
        {
            AbstractFlash flash = new AtmelFlash(flashBuffer, flashError, flashBusy, flashCmdReg, flashLockReg);
            return new BoardPlugIn(CreatePlugInFlashFileSystem(1, flash), flash, null, 4,
                versionSlot.Field(CommonPluginFpgaVerBF.SlotBoardVersion), versionSlot.Field(CommonPluginFpgaVerBF.SlotSubboardType),
                versionSlot.Field(CommonPluginFpgaVerBF.SlotBoardSubtype), this, null, refreshRegCommands[0], refreshRegBusys[0],
                minimumFpgaVersion, BoardVersionFormats.FieldVersion, 0, 1);
        }

        protected virtual List<NonvolatileFileInfo> CreateCarrierFlashFileInfo()
        {
            return new List<NonvolatileFileInfo>();
        }

        protected virtual List<NonvolatileFileInfo> CreatePlugInFlashFileInfo(int pluginIndex)
        {
            return new List<NonvolatileFileInfo>();
        }

        protected virtual INonvolatileFileSystem CreatePlugInFlashFileSystem(int pluginIndex, AbstractFlash flash)
        {
            return new FlashFileSystem(flash, CreatePlugInFlashFileInfo(pluginIndex));
        }

        public virtual void Initialize()
        {
            FinishConstruction();
        }

        public virtual void InitializeSystem()
        {
        }

        public virtual void InitializeHardware()
        {
        }

        protected virtual void ExtendedRegisterCreation()
        {
        }

        protected virtual void ExtendedInitializeHardware()
        {
        }

        protected virtual void SetCapabilities()
        {
        }

        public virtual ModuleErrors ValidateModule(ModuleErrors throwExceptionOn)
        {
            return ModuleErrors.None;
        }

        public virtual void PowerOnTest()
        {
        }

        public virtual void SelfTest(out int code, out string message)
        {
            code = 0;
            message = string.Empty;
        }

        public virtual void Reset()
        {
            Reset(true);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                (CoreEvents as IDisposable)?.Dispose();
            }
        }
        #endregion

        #region Apply
        public void Apply()
        {
            Apply(false);
        }

        public virtual void Apply(bool forceApply)
        {
            BeforeApply();
            UpdateRegValues(forceApply);
            ApplyRegValuesToHw(forceApply);
        }

        public virtual void BeforeApply()
        {
        }

        public override void ClearDirtyRegSettings()
        {
            base.ClearDirtyRegSettings();
            foreach (var registerSet in RegManager.GetRegisterSets())
            {
                registerSet.GroupDirtyBit.IsDirty = false;
            }
        }

        public void RegApply(IRegDriver driver, IRegister[] registers, bool forceApply)
        {
            if (registers != null)
            {
                RegApply(driver, registers, 0, registers.Length - 1, forceApply);
            }
        }

        /// <summary>Applies registers first..last (inclusive), skipping empty slots.</summary>
        public void RegApply(IRegDriver driver, IRegister[] registers, int first, int last, bool forceApply)
        {
            for (int i = first; registers != null && i <= last && i < registers.Length; i++)
            {
                registers[i]?.Apply(driver, forceApply);
            }
        }

        protected void RegRefresh(object group)
        {
            foreach (var register in ((IRegisterSet)group).Registers.Where(r => r != null))
            {
                register.UpdateRegVal();
            }
        }

        public virtual void RegisterRefresh()
        {
        }
        #endregion

        #region Boards and FPGAs
        /// <summary>The board at that index, or null when the module has none there.</summary>
        public virtual ICoreBoard GetBoard(int boardIndex)
        {
            return (boardIndex >= 0 && boardIndex < mBoards.Length) ? mBoards[boardIndex] : null;
        }

        public ICoreBoard GetBoard(CoreBoardIndex boardIndex)
        {
            return GetBoard((int)boardIndex);
        }

        public int GetBoardCount()
        {
            return mBoards.Length;
        }

        public string GetBoardName(int boardIndex)
        {
            return boardIndex == (int)CoreBoardIndex.Carrier ? "Carrier" : "PlugIn" + boardIndex;
        }

        public string GetFpgaVersion(int boardIndex)
        {
            return GetBoard(boardIndex).Fpgas[0].Version;
        }

        public string GetMinimumFpgaVersion(int boardIndex)
        {
            return GetBoard(boardIndex).Fpgas[0].MinimumVersion;
        }

        /// <summary>Versions with the minimum's major version, as "major.*".</summary>
        public string CompatibleFpgaVersions(int boardIndex)
        {
            return Support.RemoveFpgaPrefix(GetMinimumFpgaVersion(boardIndex)).Split('.')[0] + ".*";
        }

        public virtual string GetFpgaDescription(int boardIndex)
        {
            return string.Format("{0} FPGA {1}", GetBoardName(boardIndex), GetFpgaVersion(boardIndex));
        }

        public virtual string GetAvailableFpgaVersions(int boardIndex)
        {
            return string.Empty;
        }

        public virtual FpgaUpdateStatusEnum ProgramFpga(int boardIndex, int fpgaIndex, string filePath, bool validate, bool waitForProgram)
        {
            throw new NotSupportedException("ProgramFpga");
        }

        public virtual FpgaUpdateStatusEnum WaitForProgramComplete(int boardIndex, int fpgaIndex, int timeoutMilliseconds, out string status, out int progress)
        {
            throw new NotSupportedException("WaitForProgramComplete");
        }

        public virtual BoardID_PlugIn ConvertHardwareIDToBoardID(int id)
        {
            return BoardID_PlugIn.UnknownBoards;
        }

        public virtual bool PlugInPresent { get { return false; } }
        #endregion

        #region Identity and status
        public virtual int Slot { get { return 0; } }
        public virtual int Chassis { get { return 0; } }
        protected virtual int GeographicAddress { get { return 0; } }
        public virtual double Temperature { get { return double.NaN; } }

        public virtual void RefreshMostRecentTemperature()
        {
            MostRecentTemperature = Temperature;
        }

        protected virtual string GetAdvancedAbout(int boardIndex)
        {
            return string.Empty;
        }

        /// <summary>"model - name, slot n, n/a (type)"; the detailed form "model - ; name; slot n"
        /// and every board's FPGA.</summary>
        public virtual string About(bool detailed)
        {
            if (!detailed)
            {
                return string.Format("{0} - {1}, slot {2}, n/a ({3})", ModelNumber, ModuleName, Slot, GetAdvancedAbout(0).TrimEnd(',', ' '));
            }
            var sb = new StringBuilder();
            sb.AppendFormat("{0} - ; {1}; slot {2}", ModelNumber, ModuleName, Slot);
            for (int i = 0; i < GetBoardCount(); i++)
            {
                sb.AppendFormat("; {0}: {1}FPGA {2}", GetBoardName(i), GetAdvancedAbout(i), GetFpgaVersion(i));
            }
            return sb.ToString();
        }

        public virtual void FrontPanelLed(LedColors color)
        {
        }

        public virtual void SetActive(bool isActive)
        {
        }
        #endregion

        #region Events
        public event EventHandler<CoreHardwareEventArgs> HardwareEvent;

        public virtual ModuleEvent[] SupportedEvents { get { return new ModuleEvent[0]; } }

        public virtual void GenerateEvent(ModuleEvent which, double delay)
        {
            throw new InvalidParameterException(string.Format("Unsupported event {0}", which));
        }

        protected virtual Enum ModuleEventToBF(ModuleEvent value)
        {
            throw new InvalidParameterException(string.Format("Unsupported event {0}", value));
        }

        /// <summary>Clears one event, or every event for ModuleEvent.None.</summary>
        public void ClearEvent(ModuleEvent which)
        {
            CoreEvents.ClearEvent(which == ModuleEvent.None ? -1 : CoreEvents.GetEventMask(which));
        }

        protected void OnHardwareEvent(object sender, CoreHardwareEventArgs args)
        {
            HardwareEvent?.Invoke(sender, args);
        }

        protected void HardwareEventHandler(object sender, CoreHardwareEventArgs args)
        {
            if (args.EventType == CoreHardwareEventTypes.HardwarePollingChanged)
            {
                SetValue("pollingenabled", args.State ? "1" : "0");
            }
        }

        protected void ErrorLogItemAdded(object sender, ErrorLogItemAddedArgs args)
        {
            mLogger.LogAppend(new LoggingEvent(LogLevel.Error, args.Item.Message));
        }
        #endregion

        #region Measurements
        public double[] MeasureABus(string nodeName, int clockDivisor, int averages, int ignore, int points)
        {
            if (ABus == null)
            {
                throw new InternalApplicationException(string.Format("Module {0} has no ABus", ModelNumber));
            }
            return ABus.Measure(nodeName, clockDivisor, averages, ignore, points);
        }

        public double[] MeasureABus(string nodeName, int clockDivisor, int averages, int ignore, int points, double expected)
        {
            return MeasureABus(nodeName, clockDivisor, averages, ignore, points);
        }

        /// <summary>Times 100 reads of a register and appends the result.</summary>
        protected void MeasureIoTiming(string group, string registerName, StringBuilder sb)
        {
            var register = RegManager.GetRegister(group, registerName);
            if (register == null)
            {
                throw new InvalidParameterException(string.Format("Register {0}.{1} not found", group, registerName));
            }
            const int reads = 100;
            var watch = Stopwatch.StartNew();
            for (int i = 0; i < reads; i++)
            {
                register.Read32();
            }
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0}.{1}: {2} reads, {3:F3} us/read", group, registerName, reads,
                watch.Elapsed.TotalMilliseconds * 1000 / reads).AppendLine();
        }
        #endregion
    }
}

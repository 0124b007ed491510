/*
 * Implements start-up, diagnostics, event generation, FPGA programming and register application
 * for a family of PXIe modules, on top of AbstractCoreModule. Initialize runs in a fixed order: a
 * thermal check, capability setup, hardware initialization, an optional power-on test and a
 * property reset. FPGA programming state lives in shared fields: ProgramFpga resets them, the
 * board's progress and finished callbacks update them, and WaitForProgramComplete reads them, so a
 * caller can poll a running update. PostRegCreationInit caches the bit fields that
 * GenerateUserEvent, FrontPanelLed and SoftwareTriggerIfPropertySet write, so it must run before
 * any of those. The class also lays out the nonvolatile flash files for carrier and plug-in boards
 * and builds plug-in boards.
 */
namespace Keysight.ModularInstruments.Core.Breckenridge.Module
{
	#region Using directives

	using System;
	using System.Globalization;
	using System.Collections.Generic;
	using System.IO;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;
	using Keysight.ModularInstruments.Common.IO;
	using Keysight.ModularInstruments.Core.Board;
    using Keysight.ModularInstruments.Core.Breckenridge.Registers;
    using Keysight.ModularInstruments.Core.Breckenridge.Utility;
	using Keysight.ModularInstruments.Core.Fpga;
	using Keysight.ModularInstruments.Core.Flash;
	using Keysight.ModularInstruments.Core.Events;
	using Keysight.ModularInstruments.Core.FileSystem;
	using Keysight.ModularInstruments.Core.InternalTest;
	using Keysight.ModularInstruments.Core.Module;
	using Keysight.ModularInstruments.Core.Register;
	using Keysight.ModularInstruments.Core.Settings;
	using Keysight.ModularInstruments.Core.License;
	using Keysight.ModularInstruments.Core.Utility;
	using Keysight.ModularInstruments.Core.Utility.Log;
	using Keysight.ModularInstruments.Core.Utility.Recording;
	using Keysight.ModularInstruments.Interfaces;
	using Keysight.ModularInstruments.Trigger;
	using Keysight.ModularInstruments.InternalTest;
	using Keysight.ModularInstruments.Utility;
	using Keysight.ModularInstruments.Core.Flash.Tables;

	#endregion

	/// <summary>
	/// Common commands and properties for Keysight ModularInstruments.
	/// </summary>
	public abstract class CommonModule : AbstractCoreModule
	{
	    #region Fields (Protected)

		/// <summary>
		/// Flag set for common property changes; UpdateRegValues_CommomProperties passes All to
		/// SetPropertyChangePending when a forced apply marks everything pending.
		/// </summary>
		[Flags]
		protected enum CommonPropertyChanged : uint
		{
			/// <summary>
			/// All bits set, so this value covers every flag a subclass could add to the enum.
			/// </summary>
			All = 0xffffffff,
		}
        /// <summary>
        /// Text of the most recent progress callback, returned as the status by
        /// WaitForProgramComplete while an update is still running.
        /// </summary>
        private string mFpgaUpdateStatus = string.Empty;
		/// <summary>
		/// Percent progress of the current FPGA update, 0 to 100; reset by ProgramFpga and raised
		/// by FpgaProgressDelegate.
		/// </summary>
		private int mFpgaUpdateProgress;
		/// <summary>
		/// Created signaled, so WaitForProgramComplete returns at once if no programming was ever
		/// started. ProgramFpga resets it and the finished callback or the error path sets it
		/// again.
		/// </summary>
		private readonly ManualResetEvent mFpgaUpdateComplete = new ManualResetEvent(true);
		/// <summary>
		/// Exception reported by the board's finished callback, rethrown by WaitForProgramComplete
		/// once the update completes; cleared at the start of each ProgramFpga.
		/// </summary>
		private Exception mFpgaUpdateError;
		/// <summary>
		/// Valid timer delays run from 0 to 429 seconds; both GenerateEvent and StartTimer check
		/// against this range.
		/// </summary>
		private readonly PropertyLimits<double> mTimerLimits = new PropertyLimits<double>(0, 429.0, Units.Second);

		/// <summary>
		/// Command register bit that asserts a trigger; cached by PostRegCreationInit and used by
		/// GenerateUserEvent and SoftwareTriggerIfPropertySet.
		/// </summary>
		private IBitField mBitFieldTrigAssert;

        /// <summary>
        /// Cached copy of the abstract LedStatusBitField, taken in PostRegCreationInit; while it is
        /// null FrontPanelLed does nothing.
        /// </summary>
        private IBitField mLedStatusBitField;
		/// <summary>
		/// Supplied by each concrete module; it is read once in PostRegCreationInit, not on every
		/// LED change.
		/// </summary>
		protected abstract IBitField LedStatusBitField { get; }
		#endregion

		#region Construction

		/// <summary>
		/// Construction.
		/// </summary>
		/// <param name="moduleName">Module name.</param>
		/// <param name="moduleType">Type of module. This value should come from the ModuleType enum.</param>
		/// <param name="visaSession">Session used to access the module.</param>
		/// <param name="regDriver">The register driver for the module.</param>
		/// <param name="options">The initialization parameter options as a dictionary of name value string pairs.</param>
        protected CommonModule(string moduleName, int moduleType, ISession visaSession, IRegDriver regDriver, Dictionary<string, string> options)
            : this(new CoreApiSession(), moduleName, moduleType, -1, visaSession, regDriver, options)
		{
		}

		/// <summary>
		/// Construction.
		/// </summary>
		/// <param name="apiSession">Core API session to use.</param>
		/// <param name="moduleName">Module name.</param>
		/// <param name="moduleType">Type of module. This value should come from the ModuleType enum.</param>
		/// <param name="visaSession">Session used to access the module.</param>
		/// <param name="regDriver">The register driver for the module.</param>
		/// <param name="options">The initialization parameter options as a dictionary of name value string pairs.</param>
        protected CommonModule(IApiSession apiSession, string moduleName, int moduleType, ISession visaSession, IRegDriver regDriver, Dictionary<string, string> options)
            : this(apiSession, moduleName, moduleType, -1, visaSession, regDriver, options)
		{
		}


		/// <summary>
		/// Construction.
		/// </summary>
		/// <param name="apiSession">Core API session to use.</param>
		/// <param name="moduleName">Module name.</param>
		/// <param name="moduleType">Type of module. This value should come from the ModuleType enum.</param>
		/// <param name="instanceId">Instance id of module (usually same as moduleType).</param>
		/// <param name="visaSession">Session used to access the module.</param>
		/// <param name="regDriver">The register driver for the module.</param>
		/// <param name="options">The initialization parameter options as a dictionary of name value string pairs.</param>
        protected CommonModule(IApiSession apiSession, string moduleName, int moduleType, int instanceId, ISession visaSession, IRegDriver regDriver, Dictionary<string, string> options)
			: base(apiSession, moduleName, moduleType, instanceId, visaSession, regDriver, options, DeviceIdType.None)
		{
            //all breckenridge module have no triggers

		    Triggers = new ICoreTrigger[] { };
		}

		#endregion

		#region ICoreModuleOLD Implementation

		/// <see cref="ICoreModule.Initialize"/>
		public override void Initialize()
		{
            // Captured before FinishConstruction is called, so it reflects the state on entry; the
            // power-on test below runs only when construction had not finished on entry, which
            // keeps a later re-initialize from repeating it.
            var firstTimePonTest = !IsFinishedConstruction;
			FinishConstruction();

			// Extra registers must exist before the thermal shutdown bit and the command register
			// below are used.
			ExtendedRegisterCreation();

			// First thing is to make sure that the module has not experienced a thermal shutdown...
            IBitField thermalShutdownBitField = base.ThermalShutdownBitField;
            // A null bit field skips the check, so modules without the shutdown bit still
            // initialize.
            if ((thermalShutdownBitField != null) && (thermalShutdownBitField.Read() != 0))
			{
				// Initialization stops here, before any register is programmed, when the module
				// reports a thermal shutdown.
				throw new ThermalShutdownException(
                    String.Format(CultureInfo.InvariantCulture, "{0}. Initialize cannot complete for Module {1}.", ModularErrorEnums.ModuleThermalShutdown.GetAttribute(), ModelNumber));
			}

			// Set capabilities before register set creation (register creation queries capabilities)
			SetCapabilities();

			// Enable the PXIe bus OTHER SIGNALS trigger routes.
			CommonReg.Command.Field(CommonCommandBF.EnableTriggerRouting).Write(1);

			// Initialize the module's hardware registers and cache values
			InitializeHardware();

			// Runs after the common hardware initialization, so module-specific setup can rely on
			// the common registers already being set.
			ExtendedInitializeHardware();

			// Execute Power On Self-Test
			if (firstTimePonTest && !GetBooleanValue("SkipPonTests", false))
			{
				// Setting the SkipPonTests option to true suppresses the power-on test even on
				// first initialization.
				PowerOnTest();
			}

			// Properties are reset last, after the hardware and self-test steps have used the
			// registers.
			ResetProperties();
		}

		/// <see cref="ICoreModule.InitializeSystem"/>
		public override void InitializeSystem()
		{
			// Only the cached temperature is refreshed at system initialization.
			RefreshMostRecentTemperature();
		}

		/// <see cref="ICoreModule.GetValue(string)"/>
		public override string GetValue(string key)
		{
		    // Keys are matched case-insensitively; any key not handled here, or a handled key that
		    // breaks out, falls through to the base implementation.
		    switch (key.ToUpperInvariant())
		    {
		        // Buffer dumps read the whole buffer as 32-bit words: the byte size divided by
		        // four, so a 1024-byte buffer gives 256 reads.
		        case "ABUSBUFFER":
		            return Support.FormatArray(CommonReg.ABusBuf.Read(CommonReg.ABusBuf.SizeInBytes/4), 4);
		        case "FLASHBUFFER":
		            return Support.FormatArray(CommonReg.FlashBuf.Read(CommonReg.FlashBuf.SizeInBytes/4), 4);
		        case "RFFLASHBUFFER":
		            return Support.FormatArray(CommonReg.SlugFlashBuf.Read(CommonReg.SlugFlashBuf.SizeInBytes/4), 4);
		        // Without an ABus object this case breaks out and the base class answers the key
		        // instead.
		        case "ENABLEABUSPOLLING":
		            if (ABus != null)
		            {
		                return (ABus.EnablePolling) ? "1" : "0";
		            }
		            break;
		        case "ASSETNUMBER":
		            return SecureSettings.AssetNumber;
		        // Reports the flash busy latency delay of Board1 only; "n/a" when that board or
		        // its flash is absent.
		        case "BUSYLATENCYDELAY":
		            {
		                var board = GetBoard((int)CoreBoardIndex.Board1);
		                if (board != null && board.Flash != null)
		                {
		                    return string.Format("{0}", board.Flash.BusyLatencyDelay);
		                }
		                else
		                {
		                    return "n/a";
		                }
		            }

		        // Runs the JTAG test on the first plug-in board; "null" is returned as text when
		        // the board is not a BoardPlugIn or does not exist.
		        case "JTAG1":
		            {
		                var cBoard = GetBoard((int)CoreBoardIndex.Plugin1) as BoardPlugIn;
		                if (cBoard != null)
		                {
		                    return cBoard.TestJTAG();
		                }
		                else
		                {
		                    return "null";
		                }
		            }
		        case "JTAG2":
		            {
		                var cBoard = GetBoard((int)CoreBoardIndex.Plugin2) as BoardPlugIn;
		                if (cBoard != null)
		                {
		                    return cBoard.TestJTAG();
		                }
		                else
		                {
		                    return "null";
		                }
		            }
            // Returns five comma-separated values: node frequency, maximum captures, ABus
            // frequency, front FIFO depth and rear FIFO depth.
            case "ABUSLIMITS":
		            {
                        if (ABus == null)
                        {
                            // Fixed fallback string in the same five-field format, used when no
                            // ABus object exists.
                            return "1e3,1,10000,1024,1024";
                        }

		                double nodeFrequency;
		                int nodeMaxCaptures;
		                int abusFrequency;
		                int frontFifoDepth;
		                int rearFifoDepth;

                        // The node name comes from a recursive GetValue("ABusNode"), which no case
                        // here handles, so the base class supplies it.
                        ABus.GetLimits(GetValue("ABusNode"),
		                                         out nodeFrequency,
		                                         out nodeMaxCaptures,
		                                         out abusFrequency,
		                                         out frontFifoDepth,
		                                         out rearFifoDepth);
		                return string.Format("{0},{1},{2},{3},{4}", nodeFrequency, nodeMaxCaptures, abusFrequency, frontFifoDepth,
		                                     rearFifoDepth);
		            }
		        // Timing measurements come from the overridable TestIoTiming, so subclasses can
		        // add their own entries.
		        case "IOTIMING":
		            {
		                return TestIoTiming();
		            }
		    }

            return base.GetValue(key);
		}

		/// <see cref="ICoreModule.SetValue"/>
		public override void SetValue(string key, string value)
		{
			// Unlike GetValue, the key is upper-cased with the current culture rather than the
			// invariant one.
			switch (key.ToUpper())
			{
				// The value has the form "register,start,stop,step", split on commas or
				// semicolons. For example "Foo,0,10,2" writes 0, 2, 4, 6 and 8; stop is exclusive.
				case "WRITELOOP":
					#region Write loop
					try
					{
						// Empty entries are dropped, so doubled separators such as "Foo,,0,10,2"
						// still parse as four tokens.
						var tokens = value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
						// "*" searches every register group for the named register.
						var reg = RegManager.FindRegister("*", tokens[0]);
						int start = int.Parse(tokens[1]);
						int stop = int.Parse(tokens[2]);
						int step = int.Parse(tokens[3]);
						for (int i = start; i < stop; i += step)
						{
							reg.Value32 = i;
							// Each value is applied to hardware inside the loop, so every
							// intermediate value reaches the register.
							reg.Apply(false);
						}
					}
					catch (Exception ex)
					{
						// Parse errors, missing tokens and an unknown register all end up in the
						// error log path here instead of escaping raw.
						ErrorLog.ThrowException(ex);
					}
                    #endregion
					break;
				// The value has the form "register,count"; the register is re-read from hardware
				// count times, for example "Foo,100" gives 100 reads.
				case "READLOOP":
					#region Read loop
					try
					{
						var tokens = value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
						var reg = RegManager.FindRegister("*", tokens[0]);
						var count = int.Parse(tokens[1]);
						for (int i = 0; i < count; i++)
						{
							reg.UpdateRegVal();
						}
					}
					catch (Exception ex)
					{
						ErrorLog.ThrowException(ex);
					}
                    #endregion
					break;
				// Without an ABus object the key goes to the base class; otherwise the value is
				// parsed as a boolean, defaulting to false when it does not parse.
				case "ENABLEABUSPOLLING":
					{
						if (ABus == null)
						{
							base.SetValue(key, value);
						}
						else
						{
                            ABus.EnablePolling = Support.ParseBoolean(value, false);
						}
						break;
					}

                // The secure settings are cleared before the pending asset number is set, so the
                // write that follows stores only the new asset number.
                case "ASSETNUMBER":
			        {
                        SecureSettings.Clear();
                        SecureSettings.PendingAssetNumber = value;
			            SecureSettings.Write(SecureWriteType.AssetNumber, SecureSettings.Passphrase);
			                         
			        }
			        break;
			    // Expects "boardIndex,startBlock,numBlocks,filename" with an optional extended
			    // address and data-swap name. The raw bytes are dumped to the file.
			    case "RAWFLASHREAD":
                    {
			            var tokens = value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
				                // Fewer than four tokens throws with a usage text instead of
				                // failing on a missing index.
				                if (tokens.Length < 4)
				                {
				                    throw new InternalApplicationException("Usage: RawFlashRead boardIndex, startBlock, # blocks, filename [, extendedAddress [, BitReversing32Bits | BitReversing16Bits | BitReversing8Bits | Endian32bitSwap | Endian16bitSwap ]");
				                }

				                var board = GetBoard(int.Parse(tokens[0]));
				                uint startBlock = uint.Parse(tokens[1]);
				                uint numBlocks = uint.Parse(tokens[2]);
				                // The extended address defaults to 0 and swapping to Nothing when
				                // those tokens are omitted. The swap name must match a
				                // DataSwapping member name exactly, as written by Enum.Parse.
				                var extAddr = (tokens.Length < 5) ? 0 : int.Parse(tokens[4]);
				                var dataSwapping = (tokens.Length < 6) ? DataSwapping.Nothing : (DataSwapping) Enum.Parse(typeof(DataSwapping), tokens[5]);
				                var reader = new FlashReader(board.Flash, startBlock, numBlocks,extAddr);

                                // The extended address register is set only on flash parts that
                                // have one; the value is then ignored elsewhere.
                                if (board.Flash.ExtendedAddress != null)
                                {
                                    board.Flash.ExtendedAddress.Value = extAddr;
                                }
       
                                // Reads numBlocks full first-region blocks from the reader's
                                // start; for example, with a block size of 65536, two blocks read
                                // 131072 bytes.
                                var data = reader.Read(0, numBlocks*board.Flash.Block1Size);

                                if (dataSwapping != DataSwapping.Nothing)
				                {
				                    AbstractFpgaBitFile.DataSwap(data, 0, dataSwapping);
				                }

				                // No file is created when the read returns nothing;
				                // FileMode.Create overwrites an existing file.
				                if (data != null && data.Length > 0)
				                {
				                    using var file = new FileStream(tokens[3], FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
				                    file.Write(data, 0, data.Length);
				                    file.Flush();
				                    file.Close();
				                }
			            
			        }
			        break;
			    // Takes the same token layout as RAWFLASHREAD, but the third token is the maximum
			    // number of blocks, and the file is read and written to flash.
			    case "RAWFLASHWRITE":
			        {
			            var tokens = value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
			            if (tokens.Length < 4)
			            {
			                throw new InternalApplicationException("Usage: RawFlashWrite boardIndex, startBlock, max # blocks, filename [, extendedAddress [, BitReversing32Bits | BitReversing16Bits | BitReversing8Bits | Endian32bitSwap | Endian16bitSwap ]");
			            }
			            var board = GetBoard(int.Parse(tokens[0]));
			            uint startBlock = uint.Parse(tokens[1]);
			            uint numBlocks = uint.Parse(tokens[2]);
			            var extAddr = (tokens.Length < 5) ? 0 : int.Parse(tokens[4]);
			            var dataSwapping = (tokens.Length < 6) ? DataSwapping.Nothing : (DataSwapping)Enum.Parse(typeof(DataSwapping), tokens[5]);
						RawFlashWrite(board, startBlock, numBlocks, extAddr, dataSwapping, tokens[3]);
			        }
			        break;
			    // The same delay is applied to every board that has flash. The value is parsed
			    // with the invariant culture, so "0.5" is read the same everywhere.
			    case "BUSYLATENCYDELAY":
			        for (int i = 0; i < GetBoardCount(); i++)
			        {
			            var cBoard = GetBoard(i);
			            if (cBoard != null && cBoard.Flash != null)
			            {
			                // Parsing happens inside the loop, so a bad value throws at the first
			                // board with flash and changes nothing; when no board has flash the
			                // value is never parsed.
			                cBoard.Flash.BusyLatencyDelay = Double.Parse(value, CultureInfo.InvariantCulture);
			            }
			        }
			        break;
			    default:
			        base.SetValue(key, value);
			        break;
			}
		}

		/// <see cref="ICoreModule.RegisterRefresh"/>
		public override void RegisterRefresh()
		{
			// Holding the hardware lock keeps other hardware users out while boards and register
			// groups are refreshed.
			lock (HardwareResources)
			{
				// Boards are refreshed before register groups; a board exception escapes, while
				// group errors below are only logged.
				for (int i = 0; i < mBoards.Length; i++)
				{
					var board = mBoards[i];
					if (board != null)
					{
                        if (mLogger.IsLoggingEnabledFor(LogLevel.Debug))
                        {
                            mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "RegisterRefresh: Board['{0}'].RegisterRefresh()", GetBoardName(i)));
                        }
						board.RegisterRefresh();
					}
				}

                foreach (var group in RegManager.ListGroups())
                {
                    // Each group is refreshed on its own so that one failing group does not stop
                    // the rest from refreshing.
                    try
                    {
                        mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "RegisterRefresh: RegRefresh('{0}')", group));
                        RegRefresh(RegManager.GetGroup(group));
                    }
                    catch (Exception ex)
                    {
                        mLogger.LogAppend(new LoggingEvent(LogLevel.Error, string.Format("RegisterRefresh: Error executing RegRefresh('{0}'): {1}", group, ex.Message)));
                    }
                }
			}
		}

        /// <summary>
        /// Maps module events onto the bit-field enum values of the common or cascade event
        /// registers; cascade events are mapped here although SupportedEvents never lists them.
        /// </summary>
        protected override Enum ModuleEventToBF(ModuleEvent value)
        {
            switch (value)
            {
                case ModuleEvent.PxieStarTriggerBus0:
                    return CommonEventBF.StarTriggerBus0;
                case ModuleEvent.PxieStarTriggerBus1:
                    return CommonEventBF.StarTriggerBus1;
                case ModuleEvent.PxieStarTriggerBus2:
                    return CommonEventBF.StarTriggerBus2;
                case ModuleEvent.PxieStarTriggerBus3:
                    return CommonEventBF.StarTriggerBus3;
                case ModuleEvent.CascadeOut:
                    return CommonCascadeEventBF.CascadeOut;
                case ModuleEvent.CascadeIn3:
                    return CommonCascadeEventBF.CascadeIn3;
                case ModuleEvent.CascadeIn2:
                    return CommonCascadeEventBF.CascadeIn2;
                case ModuleEvent.CascadeIn1:
                    return CommonCascadeEventBF.CascadeIn1;
                case ModuleEvent.CascadeIn0:
                    return CommonCascadeEventBF.CascadeIn0;
                case ModuleEvent.CascadeSync:
                    return CommonCascadeEventBF.CascadeSync;
                case ModuleEvent.Timer1:
                    return CommonEventBF.Timer1;
                case ModuleEvent.Timer2:
                    return CommonEventBF.Timer2;
                case ModuleEvent.Timer3:
                    return CommonEventBF.Timer3;
                case ModuleEvent.Timer4:
                    return CommonEventBF.Timer4;
                case ModuleEvent.UserEvent:
                    return CommonEventBF.AssertGeneratedEvent;
                default:
                    // Any event without a mapping throws rather than returning a default bit.
                    throw new InvalidParameterException(string.Format("Unsupported event {0}", value));
            }
        }

        /// <see cref="ICoreModule.SupportedEvents"/>
		public override ModuleEvent[] SupportedEvents
		{
			get
		    {
		        return (Support.CompareFpgaVersion(GetFpgaVersion((int) CoreBoardIndex.Board1), "0.2.0.0") < 0)
		                   ? new[]
		                                {
		                                    ModuleEvent.PxieStarTriggerBus0,
		                                    ModuleEvent.PxieStarTriggerBus1,
		                                    ModuleEvent.PxieStarTriggerBus2,
		                                    ModuleEvent.PxieStarTriggerBus3,
		                                    ModuleEvent.Timer1,
		                                    ModuleEvent.UserEvent
		                                }
		                   : new[]
		                                {
		                                    ModuleEvent.PxieStarTriggerBus0,
		                                    ModuleEvent.PxieStarTriggerBus1,
		                                    ModuleEvent.PxieStarTriggerBus2,
		                                    ModuleEvent.PxieStarTriggerBus3,
		                                    ModuleEvent.Timer1,
		                                    ModuleEvent.Timer2,
		                                    ModuleEvent.Timer3,
		                                    ModuleEvent.Timer4,
		                                    ModuleEvent.UserEvent
		                                };
		    }
		}

		/// <see cref="ICoreModule.GenerateEvent"/>
		public override void GenerateEvent(ModuleEvent which, double delay)
		{

			switch (which)
			{
				case ModuleEvent.UserEvent:
					// A user event has no delay path, so any delay other than exactly zero is
					// refused.
					if (!delay.Equals(0))
					{
						throw new InvalidParameterException("User events may only be generated with delay == 0");
					}
					GenerateUserEvent();
					break;

                case ModuleEvent.Timer1:
                    // The delay is checked against 0 to 429 seconds here and again inside
                    // StartTimer, before the tick count is written.
                    mTimerLimits.CheckValidity(delay, "Timer1 delay", ErrorLog);
                    StartTimer(CommonReg.GetRegCommon(eCommonReg.Timer1), delay);
                    break;
                case ModuleEvent.Timer2:
                    mTimerLimits.CheckValidity(delay, "Timer2 delay", ErrorLog);
                    StartTimer(CommonReg.GetRegCommon(eCommonReg.Timer2), delay);
                    break;
                case ModuleEvent.Timer3:
                    mTimerLimits.CheckValidity(delay, "Timer3 delay", ErrorLog);
                    StartTimer(CommonReg.GetRegCommon(eCommonReg.Timer3), delay);
                    break;
                case ModuleEvent.Timer4:
                    mTimerLimits.CheckValidity(delay, "Timer4 delay", ErrorLog);
                    StartTimer(CommonReg.GetRegCommon(eCommonReg.Timer4), delay);
                    break;
				// Cascade events are not accepted here, even though ModuleEventToBF maps them.
				default:
					throw new InvalidParameterException(string.Format("Unsupported event {0}", which));
			}
		}

        /// <summary>
        /// The FPGA file prefix is the ModuleNameDeviceID member name for the device id, cut at its
        /// first underscore; a member named X_Y gives X. An undefined id throws.
        /// </summary>
        protected virtual string FpgaPrefix
        {
            get
            {
                if (Enum.IsDefined(typeof(ModuleNameDeviceID), ModuleDeviceID))
                {
                    return Regex.Replace(Enum.ToObject(typeof(ModuleNameDeviceID), ModuleDeviceID).ToString(), @"_.*$", "");
                }
                throw new InternalApplicationException(string.Format("Unhandled ModuleDeviceID ({0})", ModuleDeviceID));
            }
        }

        /// <summary>
        /// Builds the board type string used to choose and check FPGA bit files: "Cnn" for Board1,
        /// from the carrier version field, and "S{index-1}1" for other boards.
        /// </summary>
        protected virtual string GetBoardTypeVersion(int boardIndex)
        {
            if (boardIndex == (int)CoreBoardIndex.Board1)
            {
                var version = CommonReg.VersionSlot.Field(CommonVersionSlotBF.CarrierBoardVersion).Value;
                switch (version)
                {
                    // Version 0 cannot tell C01 from C02 by itself, so the slot type register
                    // decides when the common register array is long enough to contain it.
                    case 0:
                        #region Decode PCA to determine C01 or C02

                        if (CommonReg.RegArrayCommon.Length > (int)eCommonReg.SlotType)
                        {
                            try
                            {
                                // SlotType Map: 
                                // a00 => Main Carrier Slot
                                // a01 => Carrier Slot with Multiple Power Rails
                                // a02 => Carrier Slot with Independent Regulator Control
                                // a11 => Carrier Slot with Multiple Power Rails & Thermister
                                // a12 => Carrier Slot with Independent Regulator Control & Thermister
                                var regSlotType = CommonReg.GetRegCommon(eCommonReg.SlotType);

                                // If regSlotType is valid, continue to decode board version
                                if (regSlotType != null)
                                {
                                    // Read32 regSlotType to get slotType value
                                    switch (regSlotType.Read32())
                                    {
                                        // Slot type 1 maps to C01 and 2 to C02; any other slot
                                        // type leaves the switch and falls back to C01 below.
                                        case 1:
                                            return "C01";
                                        case 2:
                                            return "C02";
                                    }
                                }
                            }
                            catch
                            {
                                // just means that this is a CARRIER
                            }
                        }
                        // Reached when the slot type register is missing, null, unreadable or of
                        // another value.
                        return "C01";
                        #endregion
                    case 1:
                    case 2:
                    case 15: //Hack for when the control board was accidently programmed w/a release FPGA
                        return "C02";
                    case 3:
                        return "C03";
                    case 4:
                        return "C04";
                    case 5:
                        return "C05";
                    case 6:
                        return "C06";
                    case 7:
                        return "C07";
                    case 8:
                        return "C08";
                    default:
                        // Unknown versions give a marked string; version 9, for example, gives
                        // "C?9?", which no bit file name is likely to contain.
                        return string.Format("C?{0}?", version);
                }
            }
            // Only the upper bound is checked for boards other than Board1.
            if (boardIndex > mBoards.Length - 1)
            {
                throw new InvalidParameterException(string.Format("Board index ({0}) out of range", boardIndex));
            }

            // For example, an index of 3 that is not Board1 gives "S21".
            return string.Format("S{0}1", boardIndex - 1);
        }

        protected virtual string GetFpgaFileLocation()
        {
            // Starts from the folder of the assembly that defines the runtime type, so a subclass
            // in another assembly looks beside its own DLL.
            var loc = Directory.GetParent(Assembly.GetAssembly(GetType()).Location).FullName;
            // The "FPGA Bit Files" subfolder is used only when it exists; otherwise files are
            // searched in the assembly folder itself.
            if (Directory.Exists(Path.Combine(loc, "FPGA Bit Files")))
            {
                loc = Path.Combine(loc, "FPGA Bit Files");
            }
            return loc;
        }

        protected virtual string GetFpgaFileExtension(int boardIndex)
        {
            var board = GetBoard(boardIndex);
	        if (board == null || board.FpgaBitFile == null)
	        {

	            // "bit" is the fallback extension when the board or its bit file object is
	            // missing.
	            return "bit";
	        }
            return board.FpgaBitFile.FileExtension;
        }

	    /// <see cref="ICoreModule.GetFpgaDescription"/>
	    public override string GetFpgaDescription(int boardIndex)
	    {
	        // Prefixes the base description with the board type, giving text such as "C02, "
	        // followed by the base description.
	        return string.Format("{0}, {1}", GetBoardTypeVersion(boardIndex), base.GetFpgaDescription(boardIndex));
	    }

        /// <see cref="ICoreModule.GetAvailableFpgaVersions"/>
		public override string GetAvailableFpgaVersions(int boardIndex)
		{
            try
            {
                var boardTypeVersion = GetBoardTypeVersion(boardIndex);
                var extension = GetFpgaFileExtension(boardIndex);
                // For prefix P, type C02 and extension bit, the file pattern is "P_C02*.bit", and
                // the regex below captures what follows "P_C02_" up to ".bit".
                var searchPattern = string.Format(FpgaPrefix + "_" + boardTypeVersion + "*.{0}", extension);
                var location = GetFpgaFileLocation();
                var regex = string.Format("^.*" + FpgaPrefix + "_" + boardTypeVersion + @"_(.*)\.{0}$", extension);
                var compatibleVersions = CompatibleFpgaVersions(boardIndex);
                var sb = new StringBuilder();
                // Matching is case-insensitive, so file names differing only in case are all
                // found.
                foreach (var fileName in Directory.GetFiles(location, searchPattern, new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive }))
                {
                    // For a file named P_C02_1.2.a.4.bit this yields "1.2.A.4", upper-cased so hex
                    // versions compare alike.
                    var rev = Regex.Replace(fileName, regex, "$1", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).ToUpperInvariant();
                    // Only four-part hex versions that are also compatible with this board are
                    // listed; other matching files are skipped silently.
                    if (Regex.IsMatch(rev, @"^[\dA-F]+\.[\dA-F]+\.[\dA-F]+\.[\dA-F]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) &&
                        Support.IsCompatibleVersion(rev, compatibleVersions))
                    {
                        sb.Append(rev).Append(",");
                    }
                }
                if (sb.Length > 0)
                {
                    // Drops the trailing comma, so the result is a comma-separated list, or an
                    // empty string when nothing qualified.
                    sb.Length -= 1; // Remove extra ','
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                // Any error, including a missing folder, is rethrown wrapped, with the original
                // kept as the inner exception.
                throw new InternalApplicationException(string.Format("Error retrieving FPGA versions: {0}", ex.Message), ex);
            }
        }

        protected virtual string FindFpgaBits(string specifier, string type, string extension)
        {
            // A four-part hex specifier such as "1.2.A.4" is treated as a version and turned into
            // a file name; anything else is taken to be a path already.
            if (Regex.IsMatch(specifier, @"^[\da-fA-F]+\.[\da-fA-F]+\.[\da-fA-F]+\.[\da-fA-F]+$"))
            {
                // specifier looks alot like a version number

                var location = GetFpgaFileLocation();
                // The name is exact apart from case: prefix, type and version joined by
                // underscores, then the extension.
                var searchPattern = FpgaPrefix + "_" + type + "_" + specifier + "." + extension;

                var paths = Directory.GetFiles(location, searchPattern, new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive });

                for (int i = 0; i < paths.Length; i++)
                {
	                // The first match is returned; when none is found control falls through and
	                // the specifier is returned unchanged.
	                return paths[i];
                }
            }
            return specifier;
        }

		/// <summary>
		/// Progress callback for FPGA programming. It scales bytes done to 0 to 99 and reserves 100
		/// for completion, which only WaitForProgramComplete reports.
		/// </summary>
		protected void FpgaProgressDelegate(string operationDescription, int numberOfBytesProgrammed, int totalBytesToProgram)
		{
			// For example, 500 of 1000 bytes gives floor(49.5) = 49; a zero total is not guarded
			// here.
			var prog = (int)Math.Floor(99.0 * numberOfBytesProgrammed / totalBytesToProgram);

			// Flash-write steps and forward progress are stored as they come, so a later pass that
			// starts again from a low count cannot move the reported percentage back.
			if (Regex.IsMatch(operationDescription, ".*Write.*Flash.*", RegexOptions.IgnoreCase) || prog >= mFpgaUpdateProgress)
			{
                // We are writing the image to the Flash.
				mFpgaUpdateProgress = prog;
			}
			else
			{
                // We have started over after validation normal update failed and have
                // nothing more to do.
				mFpgaUpdateProgress = 99 + prog / 99;
			}
			mFpgaUpdateStatus = operationDescription;
		}

		/// <summary>
		/// Finished callback for FPGA programming. It stores any error before signaling completion,
		/// so a waiter woken by Set already sees it, and it re-enables polling disabled by
		/// ProgramFpga.
		/// </summary>
		protected void FpgaFinishedDelegate(int numberOfBytesProgrammed, double programmingTime, Exception ex)
		{
			mFpgaUpdateError = ex;
			mFpgaUpdateComplete.Set();
            OnHardwareEvent(this, new CoreHardwareEventArgs(CoreHardwareEventTypes.HardwarePollingChanged, "Enable Polling", true));
		}

		/// <summary>
		/// Start FPGA programming.
		/// </summary>
		/// <param name="boardIndex">Zero based board index, 0 [default] for 'carrier', 1 [+] for a CoreBoards[] index.</param>
		/// <param name="fpgaIndex">Zero based FPGA index within a board. 
		/// (Boards can have more than one FPGA, like the U2781 which has a CPU and a DSP.)</param>
		/// <param name="filePath">The path to the binary file to be programmed.</param>
		/// <param name="validate">
		/// True to run validation after the write operation. This triples the update time.
		/// You may use this to work-around flash update failures on a specific system.
		/// Validation is always reported as a secondary operation as if true, so polling
		/// for status may return 100% completed and operation in (then restarting), yet, 
		/// completed. Ignore this and wait for complete status to return.
		/// </param>
		/// <param name="waitForProgram">
		/// True to wait for the program operation to complete.
		/// Else, this API will return quickly and your code must poll WaitForProgramComplete.
		/// </param>
		public override FpgaUpdateStatusEnum ProgramFpga(int boardIndex, int fpgaIndex, string filePath, bool validate, bool waitForProgram)
		{
			// Records whether this call took the session lock, so the finally block releases only
			// a lock taken here.
			var accessLocked = false;

			try
			{
				// Progress, the completion event and the error are reset first; a waiter would
				// otherwise see the previous update's result.
				mFpgaUpdateProgress = 0;
				mFpgaUpdateComplete.Reset();
				mFpgaUpdateError = null;

                // Simulation touches no hardware: with waitForProgram it reports completion at
                // once, otherwise WaitForProgramComplete advances the fake progress later.
                if (IsSimulated)
				{
					if (waitForProgram)
					{
						mFpgaUpdateProgress = 100;
						mFpgaUpdateComplete.Set();
                        return (boardIndex == (int)CoreBoardIndex.Carrier) ? FpgaUpdateStatusEnum.CompleteCarrier : FpgaUpdateStatusEnum.CompletePlugIn;
					}

					return FpgaUpdateStatusEnum.InProgress;
				}

				// Pending property changes are dropped, since they would not survive the FPGA
				// reload.
				ClearPropertyChangePending(CorePropertyChanged.All);

				// Programming needs exclusive access; a session that cannot be locked makes the
				// call fail instead of programming a shared module.
				if (!PxiSessionBAR0.IsSessionLocked)
				{
					try
					{
						PxiSessionBAR0.LockSession(false, 0, string.Empty);
						accessLocked = true;
					}
					catch (Exception)
					{
						ErrorLog.ThrowException(new BitFileProgrammingException("Unable to update FPGA for modules opened with VISA sharing, and unable to lock the module."));
                        return FpgaUpdateStatusEnum.Failed;
					}
				}

				var board = GetBoard(boardIndex);

				if (board == null)
				{
					ErrorLog.ThrowException(new InternalApplicationException(string.Format("ProgramFpga: Board[{0}] does not exist", boardIndex)));
                    return FpgaUpdateStatusEnum.Failed;
				}

				var boardTypeVersion = GetBoardTypeVersion(boardIndex);
                // A version-like filePath is resolved to a bit file for this board type and
                // extension; any other filePath is used as given.
                var path = FindFpgaBits(filePath, boardTypeVersion, GetFpgaFileExtension(boardIndex));

				#region Ensure bit file board version is compatible with target board (except for bypass property)

				var bypassAll = GetBooleanValue("BypassAllFpgaProgrammingChecks", false);
				var ignoreBoardTypeVersion = GetBooleanValue("IgnoreBoardTypeVersion", false);

	            // The board type string must appear in the bit file path (case-insensitive), so a
	            // C02 board refuses a file whose name lacks "C02". Either bypass option skips this
	            // check.
	            if (!bypassAll && !ignoreBoardTypeVersion)
				{
					if (!Regex.IsMatch(path, boardTypeVersion, RegexOptions.IgnoreCase))
					{
						// The hint about IgnoreBoardTypeVersion is added to the message only when
						// ModuleDiagnostics is enabled.
						var enabled = GetBooleanValue("ModuleDiagnostics", false);
                        ErrorLog.ThrowException(new InvalidParameterException(
							string.Format("FPGA source ('{0}') must be for BoardTypeVersion '{1}'.{2}",
								path, boardTypeVersion, enabled ? " Set IgnoreBoardTypeVersion=1 to disable this check." : string.Empty)));
					}
				}
				#endregion

				// Cached board information is cleared, since it may change after the new image
				// loads.
				if (board.BoardInfo != null)
				{
					board.BoardInfo.Clear();
				}

				// Disable module polling in case updating the FPGA modifies the port order which may use hardware registers on the port
				OnHardwareEvent(this, new CoreHardwareEventArgs(CoreHardwareEventTypes.HardwarePollingChanged, "Disable Polling", false));

                // The retry counter is reset here so that WaitForProgramComplete counts retries
                // from this update only.
                FlashStream_Static.WriteRetryCount = 0;

                // Unless AllowFactoryImageWrite is set, a selected factory image is switched back
                // to the application image before writing, and an error is logged. This keeps the
                // update off the factory image.
                if (!GetBooleanValue("AllowFactoryImageWrite", false))
                {
                    var reg = RegManager.GetRegister("*", "FlashImage");
                    if (reg != null)
                    {
                        var selectFactoryImageMemory = reg.GetField((uint) FlashImageBF.SelectFactoryImageMemory);
                        if (selectFactoryImageMemory != null 
                            && selectFactoryImageMemory.Read() == (uint)FlashImageSelect.FactoryImage)
                        {
                            ErrorLog.AddError(new InternalApplicationException("SelectFactoryImage=1 requires option AllowFactoryImageWrite. Setting to 0."));
                            selectFactoryImageMemory.Write((int)FlashImageSelect.ApplicationImage);
                        }

                    }
                }

                // The start block is computed from the board's bit file object and this module
                // before either write path runs.
                board.FpgaBitFile.FlashStartBlock = board.FpgaBitFile.StartBlockForProgramFpga(this);

                // With dual boot supported and DualBoot.WriteHeader set, only one block is written
                // raw from the file at the start block. No validation runs, and completion is
                // signaled directly because no finished callback is involved.
                if (board.FpgaBitFile.IsDualBootSupported && GetBooleanValue("DualBoot.WriteHeader", false))
			    {
			        RawFlashWrite(board, board.FpgaBitFile.FlashStartBlock, 1, 0, board.FpgaBitFile.DataSwapping, path);
					mFpgaUpdateProgress = 100;
					mFpgaUpdateComplete.Set();
					return waitForProgram ? FpgaUpdateStatusEnum.Passed : FpgaUpdateStatusEnum.InProgress;
				}

                // The bypass path writes without board type or flash checks and ignores the
                // validate argument.
                if (bypassAll)
			    {
			        #region FPGA update without any checks, called by firmware update application when it handles flash checks
                    //FPGA update without any checks, called by firmware update application when it handles flash checks
			        board.WriteBitFileToFlash(path, boardTypeVersion,
			            FpgaProgressDelegate, FpgaFinishedDelegate);
			        #endregion
			    }
                else
                {
                    #region FPGA update with configurable board type check and flash checks
                    //FPGA update with configurable board type check and flash checks
			        board.WriteBitFileToFlashWithValidate(path, 
			            ignoreBoardTypeVersion? string.Empty : boardTypeVersion, 
                        FpgaProgressDelegate, FpgaFinishedDelegate, validate);
                    #endregion
                }

                // Waiting is bounded at 900000 ms, which is 15 minutes.
                if (waitForProgram)
				{
					string status;
					int progress;
					return WaitForProgramComplete(boardIndex, fpgaIndex, 900000, out status, out progress);
				}
				return FpgaUpdateStatusEnum.InProgress;
			}
			catch
			{
				// This is here so that anything being blocked waiting for FPGA programming to complete
				// (like WaitForProgramComplete are unblocked in the event of an error.
				mFpgaUpdateProgress = 100;
				// Signaling completion on failure unblocks any thread waiting in
				// WaitForProgramComplete; the exception is then rethrown unchanged.
				mFpgaUpdateComplete.Set();
				throw;
			}
			finally
			{
				// Unlocking in finally releases the lock on every exit, including the early Failed
				// returns.
				if (accessLocked)
				{
					PxiSessionBAR0.UnlockSession();
				}
			}
		}

		/// <summary>
		/// Completes a programming run started by ProgramFpga: it waits up to the timeout and then
		/// either reports completion or returns the current progress and status.
		/// </summary>
		public override FpgaUpdateStatusEnum WaitForProgramComplete(int boardIndex, int fpgaIndex, int timeoutMilliseconds, out string status, out int progress)
		{
			bool isComplete;
			if (IsSimulated)
			{
				if (mFpgaUpdateProgress < 100)
				{
					// Simulation sleeps the whole timeout and adds a tenth of it, at least 1, to
					// progress. With a 500 ms timeout each call adds 50, so two calls reach 100.
					Thread.Sleep(timeoutMilliseconds);
					mFpgaUpdateProgress += Math.Max(1, timeoutMilliseconds / 10);
				}

				isComplete = (mFpgaUpdateProgress >= 100);
			}
			else
			{
				isComplete = mFpgaUpdateComplete.WaitOne(timeoutMilliseconds);
			}

			if (isComplete)
			{
				// Registers are re-read after the update, because the new FPGA image may hold
				// different values.
				RegisterRefresh();

				if (mFpgaUpdateError != null)
				{
					// An error reported through the finished callback is rethrown here, on the
					// waiting thread.
					throw mFpgaUpdateError;
				}

                // Any write retry raises an exception even though the update succeeded, so callers
                // see it instead of a plain completion.
                if (FlashStream_Static.WriteRetryCount > 0)
				{
                    throw new InternalApplicationException(string.Format("Flash update required {0} write retries (but it did succeed). Please notify R&D", FlashStream_Static.WriteRetryCount));
				}

				progress = 100;
				status = "Update complete";

                // Completion is reported per board: CompleteCarrier for Board1 and CompletePlugIn
                // for every other index.
                return (boardIndex == (int)CoreBoardIndex.Board1) ? FpgaUpdateStatusEnum.CompleteCarrier : FpgaUpdateStatusEnum.CompletePlugIn;
			}
			progress = mFpgaUpdateProgress;
			status = mFpgaUpdateStatus;
			return FpgaUpdateStatusEnum.InProgress;
		}

        /// <summary>
        /// Command register writes go through the recording-aware path, so they also reach a
        /// recording driver.
        /// </summary>
        protected void SendCommand(int value)
        {
            WriteRegWithPeerForwarding(CommonReg.GetRegCommon(eCommonReg.Command), value);
        }

	    /// <summary>
	    /// While recording, writes go to the active driver, with peer forwarding switched on just
	    /// around the write when the module needs it; otherwise the register writes directly.
	    /// </summary>
	    private void WriteRegWithPeerForwarding(Reg32 reg, int value)
		{
			if (IsRecording)
			{
				// Trigger write if recording
				if (ModuleRequiresPeerFowarding)
				{
					RecordingDriver.EnablePeerForwarding();
					reg.Write(ActiveDriver, value);
					RecordingDriver.DisablePeerForwarding();
				}
				else
				{
					reg.Write(ActiveDriver, value);
				}
			}
			else
			{
				reg.Write(value);
			}

		}

        /// <summary>
        /// Bit-field counterpart of the register writer above, following the same recording and
        /// peer-forwarding rules.
        /// </summary>
        protected void WriteBitFieldWithPeerForwarding(IBitField bf, int value)
        {
            if (IsRecording)
            {
                // Trigger write if recording
                if (ModuleRequiresPeerFowarding)
                {
                    RecordingDriver.EnablePeerForwarding();
                    bf.Write(ActiveDriver, value);
                    RecordingDriver.DisablePeerForwarding();
                }
                else
                {
                    bf.Write(ActiveDriver, value);
                }
            }
            else
            {
                bf.Write(value);
            }

        }
	    
        /// <summary>
        /// Shorthand that always uses the Timer1 register.
        /// </summary>
        public void StartTimer(double secs)
        {
            this.StartTimer(CommonReg.GetRegCommon(eCommonReg.Timer1), secs);
        }

        public void StartTimer(Reg32 timerReg, double secs)
		{
			mTimerLimits.CheckValidity(secs, "Timer Delay", ErrorLog);
			// Converts seconds to ticks of 100 ns, rounded to nearest: 1.5 s gives 15,000,000 and
			// the 429 s ceiling gives 4,290,000,000 ticks. That ceiling times 1e7 is above
			// int.MaxValue, so delays past about 214.7 s do not fit a positive int count; the
			// register receives the count as an unsigned 32-bit pattern.
			var count = (int)(uint)(secs / 100e-9 + 0.5);
		    // The tick count is written through the recording-aware path so that recorded
		    // sequences include timer starts.
		    WriteRegWithPeerForwarding(timerReg, count);
		}

	    /// <summary>
	    /// Subclasses override this to read temperature from a different ABus node.
	    /// </summary>
	    protected virtual string TemperatureABusNodeName { get { return "TempCarrier"; } }

		/// <see cref="ICoreModule.Temperature"/>
		public override double Temperature
		{
			get
			{
				// The second measurement is taken as the temperature; fewer than two values, or a
				// measurement error, gives NaN instead of an exception.
				double[] measurements;
				try
				{
                    // Get temperature AND voltages.
					measurements = MeasureABus(TemperatureABusNodeName, 2000, 10, 0, 2);
				}
				catch (Exception ex)
				{
					if (ErrorLog != null)
					{
						// The failure is only logged, so reading Temperature does not throw when
						// measurement fails.
						ErrorLog.AddError(ex);
					}
					return double.NaN;
				}
                if (measurements == null || measurements.Length < 2)
                    return double.NaN;

                // Update maximum temperature if asked
				if (IsTrackMaximumTemperatureEnabled)
				{
					try
					{
						var board = GetBoard(CoreBoardIndex.Carrier);
						if (board != null && board.BoardInfo != null)
							board.BoardInfo.MaximumTemperature = (int)Math.Round(measurements[1]);
					}
					catch (Exception ex)
					{
						if (ErrorLog != null)
							ErrorLog.AddError(ex);
					}
				}

                return measurements[1];
			}
		}

        public void GenerateUserEvent()
        {
            // Uses the trigger-assert bit cached by PostRegCreationInit and writes 1 to generate
            // the event.
            WriteBitFieldWithPeerForwarding(mBitFieldTrigAssert,1);
        }

		/// <see cref="ICoreModule.FrontPanelLed(LedColors)"/>
		public override void FrontPanelLed(LedColors color)
		{
			// Modules without an LED status bit ignore LED requests.
			if (mLedStatusBitField != null)
				WriteBitFieldWithPeerForwarding(mLedStatusBitField, (int)color);
		}

		/// <summary>
		/// Triggers only when every requested bit is set in SoftwareDebugTrigger. With bits 0b0110
		/// and a property of 0b0100 nothing happens; a property of 0b0111 triggers.
		/// </summary>
		protected void SoftwareTriggerIfPropertySet(DebugTrigger bits)
		{
			if ((SoftwareDebugTrigger & bits) == bits)
			{
				// This write goes straight to the bit field, not through the recording-aware path.
				mBitFieldTrigAssert.Write(1);
			}
		}

		/// <summary>
		/// Required call after the construction of register sets. Register sets are created in SetCaps()
		/// </summary>
		public override void FinishConstruction()
		{
		}
		#endregion

        #region Create Registers Hardware and Logical (RegisterSet/Group)

        /// <summary>
        /// Both overloads cache the same three bit fields after the base has created the registers;
        /// the base call must come first because the fields come from registers it creates.
        /// </summary>
        protected override void PostRegCreationInit(IBitField PlugInJtagEnable, IBitField RfFlashError, Reg32T<CommonPluginFlashCmdBF> RfFlashCmdReg, Reg32 RfFlashLockReg)
		{
			base.PostRegCreationInit(PlugInJtagEnable, RfFlashError, RfFlashCmdReg, RfFlashLockReg);
            mLedStatusBitField = LedStatusBitField;
			mBitFieldTrigAssert = CommonReg.Command.Field(CommonCommandBF.AssertTrigger);
            // The thermal shutdown bit set here is the one Initialize and BeforeApply read.
            ThermalShutdownBitField = CommonReg.Status.Field(CommonStatusBF.ThermalShutdown);
		}

		protected override void PostRegCreationInit(int plugInCount)
		{
			base.PostRegCreationInit(plugInCount);
            mLedStatusBitField = LedStatusBitField;
            mBitFieldTrigAssert = CommonReg.Command.Field(CommonCommandBF.AssertTrigger);
            ThermalShutdownBitField = CommonReg.Status.Field(CommonStatusBF.ThermalShutdown);
		}

        /// <summary>
        /// Reads FPGA version from hardware registers.
        /// </summary>
        /// <param name="fieldMajor">Major bits field.</param>
        /// <param name="fieldMinor">Minor bits field.</param>
        /// <param name="fieldRev">Revision and patch bits field.</param>
        protected string ReadFpgaVersion(IBitField fieldMajor, IBitField fieldMinor, IBitField fieldRev)
        {
            // Any missing field yields an empty string instead of a partial version.
            if (fieldRev == null ||
                fieldMajor == null ||
                fieldMinor == null)
            {
                return string.Empty;
            }
            // The revision field packs two nibbles: the low four bits are the patch and the next
            // four the revision. Major 0x1, minor 0xA and 0x23 give "1.A.2.3".
            var revisionPatch = fieldRev.Value;
            var patch = revisionPatch & 0x0f;
            var rev = (revisionPatch >> 4) & 0x0f;
            return string.Format("{0}.{1}.{2}.{3}", fieldMajor.Value.ToString("X"), fieldMinor.Value.ToString("X"), rev.ToString("X"), patch.ToString("X"));
        }

	    protected string ReadCarrierFpgaVersion()
	    {
	       // The carrier version comes from three fields of the version-slot register.
	       return ReadFpgaVersion(
				CommonReg.VersionSlot.Field(CommonVersionSlotBF.MajorCoreFpgaVersion),
				CommonReg.VersionSlot.Field(CommonVersionSlotBF.MinorCoreFpgaVersion),
				CommonReg.VersionSlot.Field(CommonVersionSlotBF.CoreFpgaPatchRevision));
	    }

        /// <summary>
        /// Converts a version ID (the hardware field version) into a type ID (family member).
        /// </summary>
        /// <param name="id">The version ID.</param>
        /// <returns>The type ID.</returns>
        public override BoardID_PlugIn ConvertHardwareIDToBoardID(int id)
        {
            // Model-specific ids are tried first; an id that does not match the model's entry
            // breaks out to the generic table below.
            switch (ModelNumber)
            {
                case "M9306A":
                    if (id != (int)M9306_Boards.M9306_v2) 
                        break; // s0v2
                    return BoardID_PlugIn.s0v2;
                case "M9308A":
                    if (id != (int)M9308_Boards.M9308_v2) 
                        break; // s2v2
                    return BoardID_PlugIn.s2v2;
                case "M9311B":
                    if (id != (int)M9311_Boards.M9311_v3) 
                        break; // s1v3
                    return BoardID_PlugIn.s1v3;
                case "M9312A":
                    if (id != (int)M9312_Boards.M9312_v2 &&
                            id != (int)M9312_Boards.M9312_Virtex5_v2) 
                        break; // s1v4
                    return BoardID_PlugIn.s1v4;
                default:
                    break;
            }

            // Generic carrier and plug-in ids; any id not listed maps to UnknownBoards.
            switch (id)
            {
                case (int)ModuleBoards.CarrierBoard_v2: 
                    return BoardID_PlugIn.s3v1;
                case (int)ModuleBoards.CarrierBoard_v3: 
                    return BoardID_PlugIn.s4v1;
                case (int)ModuleBoards.AlphaX_v1: 
                    return BoardID_PlugIn.s6v1;
                case (int)ModuleBoards.AlphaX_v2: 
                    return BoardID_PlugIn.s7v1;
                case (int)ModuleBoards.FireOne_v1: 
                    return BoardID_PlugIn.s8v1;
                case (int)ModuleBoards.FireOne_v2: 
                    return BoardID_PlugIn.s8v2;
                case (int)ModuleBoards.FireOne_v2_RevB:
                    return BoardID_PlugIn.s8v3;
                default:
                    return BoardID_PlugIn.UnknownBoards;
            }

        }

		/// <summary>
		/// Defaults to true, so calibration validation errors are ignored unless the option is set
		/// to false.
		/// </summary>
		protected bool IgnoreValidateCalibrationErrors { get { return GetBooleanValue("IgnoreCalibrationValidationErrors", true); } }

		/// <summary>
		/// Builds the trigger objects: two analog crowbar triggers and eight backplane lines, all
		/// of which share the same pair of PXIe star resources.
		/// </summary>
		protected virtual void CreateTriggers(double resolution)
		{
			// pxie backplane trigger routs
			var pxiStar = new ICoreTrigger[] 
            {
                new PxiTriggerResource(LogicalTrigger.PxieStar_Rear, resolution, this),
                new PxiTriggerResource(LogicalTrigger.PxieStar_Front, resolution, this)
            };

			// This replaces the empty array set by the constructor.
			Triggers =
				(new ICoreTrigger[]
				{
					// crowbar trigger in
					new AnalogTrigger(LogicalTrigger.CrowbarTrigger, resolution, this),
					// internal trigger out to crowbar
					new AnalogTrigger(LogicalTrigger.InternalTrigger, resolution, this),
					// pxie
					new PxiBackplaneTrigger( 
                        PxiTrigger.Backplane0, pxiStar, ErrorLog),
					new PxiBackplaneTrigger(
                        PxiTrigger.Backplane1, pxiStar, ErrorLog),
					new PxiBackplaneTrigger(
                        PxiTrigger.Backplane2, pxiStar, ErrorLog),
					new PxiBackplaneTrigger(
                        PxiTrigger.Backplane3, pxiStar, ErrorLog),
					new PxiBackplaneTrigger(
                        PxiTrigger.Backplane4, pxiStar, ErrorLog),
					new PxiBackplaneTrigger(
                        PxiTrigger.Backplane5, pxiStar, ErrorLog),
					new PxiBackplaneTrigger(
                        PxiTrigger.Backplane6, pxiStar, ErrorLog),
					new PxiBackplaneTrigger(
                        PxiTrigger.Backplane7, pxiStar, ErrorLog)
				});

			// TriggerResources holds only the two analog triggers and the two star resources, so
			// property updates and register applies touch these four. The eight backplane triggers
			// appear only in Triggers.
			TriggerResources = new[] 
            { 
				// crowbar triggers
				Triggers[0],
				Triggers[1],
				// pxie
				pxiStar[0], 
                pxiStar[1] 
            };
		}
		#endregion

		#region Reset Properties

		/// <summary>
		/// Resets every entry of Triggers, not just TriggerResources, then the ABus settings when
		/// ABus supports them, and finally clears StatusTest.
		/// </summary>
		protected void ResetCommonProperties() 
		{
			SoftwareDebugTrigger = 0;

			foreach (ICoreTrigger trigger in Triggers)
			{
				trigger.ResetProperties();
			}

			// The ABus is reset only when it implements ICoreSettings.
			ICoreSettings abus = ABus as ICoreSettings;
			if (abus != null)
			{
				abus.ResetProperties();
			}

		    CommonReg.StatusTest.Value = 0;
		}
		#endregion

		#region Check Values/Apply to Hardware - GENERIC PROPERTIES

		/// <summary>
		/// Do any property fields have changes that are pending for write to hardware.
		/// When "Set", this flag is an indicator that hardware needed intervention during capture.
		/// </summary>
		protected bool AnyPropertyChangePending_CommonProperties
		{
			get
			{
				// Checks every resource without stopping early, combining the module's own flag
				// with each resource's flag.
				bool anyChange = AnyPropertyChangePending;

				foreach (ICoreTrigger trigger in TriggerResources)
				{
					anyChange |= trigger.AnyPropertyChangePending;
				}

				return anyChange;
			}
		}

		/// <summary>
		/// A forced apply marks all common properties as pending and pushes every trigger resource;
		/// otherwise only resources with pending changes are updated.
		/// </summary>
		protected void UpdateRegValues_CommomProperties(bool ForceApply)
		{
			if (ForceApply)
			{
				this.SetPropertyChangePending(CommonPropertyChanged.All);
			}

			// Process rear panel alert and trigger settings.
			foreach (var trigger in TriggerResources)
			{
				if (trigger.AnyPropertyChangePending || ForceApply)
				{
					trigger.UpdateRegValues(ForceApply);
				}
			}
		}
		#endregion

		#region Check Values/Apply to Hardware - REGISTERS

		/// <summary>
		/// check whether there are any registers that are dirty
		/// </summary>
		public override bool AnyRegSettingsDirty
		{
			get
			{
				// Register sets are checked first and return true on the first dirty group; only
				// then are the base and array flags consulted.
				foreach (IRegisterSet rs in RegManager.GetRegisterSets())
				{
					if (rs.GroupDirtyBit.IsDirty)
						return true;
				}

				return base.AnyRegSettingsDirty || CommonReg.RegArrayPlugInDirtyBit.IsDirty || CommonReg.RegArrayPlugIn64DirtyBit.IsDirty || CommonReg.RegArrayCarrierDirtyBit.IsDirty || 
                    CommonReg.RegArrayCommonCarrierDirtyBit.IsDirty || CommonReg.RegArrayCommonDirtyBit.IsDirty;
			}
		}

		/// <summary>
		/// reset status of all register so that none of registers is flagged as dirty
		/// </summary>
		public override void ClearDirtyRegSettings()
		{
			// Only the five array flags are cleared here after the base; group dirty bits of
			// register sets are not touched.
			base.ClearDirtyRegSettings();

            CommonReg.RegArrayPlugInDirtyBit.IsDirty = false;
            CommonReg.RegArrayPlugIn64DirtyBit.IsDirty = false;
			CommonReg.RegArrayCarrierDirtyBit.IsDirty = false;
			CommonReg.RegArrayCommonCarrierDirtyBit.IsDirty = false;
            CommonReg.RegArrayCommonDirtyBit.IsDirty = false;
		}
		
		// This is called during capture, right before the registers are applied.
		// This is the only chance in capture to add new messages.
		/// <see cref="ICoreModule.BeforeApply"/>
		public override void BeforeApply()
		{
			// The base runs first. The checks that follow rely on the driver cache having been
			// flushed by that point, as the comments below require.
			base.BeforeApply();

			// With polling disabled the thermal checks are skipped entirely.
			if (!GetBooleanValue("pollingenabled", true))
			{
				return;
			}
            // Check for thermal shutdown
            // This check MUST happen after the driver level cache has
            // been flushed which happens before checking for temp alarms
            // because the ABUS status registry is accessed by the
            // temp alarm check
            IBitField thermalShutdownBitField = base.ThermalShutdownBitField;
            if ((thermalShutdownBitField != null) && (thermalShutdownBitField.Read() != 0))
            {
                // A NaN temperature together with a shutdown bit is logged as a sensor problem
                // instead of raising a thermal shutdown.
                if (Double.IsNaN(MostRecentTemperature))
                {
                    Exception ex = new InternalApplicationException(
                        String.Format(CultureInfo.InvariantCulture, "Issue found with temperature sensor reading from {0} in slot {1}. Temperature {2}",
                        ModelNumber,Slot,MostRecentTemperature));
                    ErrorLog.AddError(ex);
                }
                else
                {
                    if (StatusEvents != null)
                    {
                        StatusEvents.SetStatusEvent(CoreStatusEventEnum.ModuleThermalShutdown);
                    }
                    OnHardwareEvent(this, new CoreHardwareEventArgs(CoreHardwareEventTypes.Thermal, "Thermal shutdown", true));
                    // A confirmed shutdown sets the status event and raises a hardware event
                    // before throwing, so listeners are told even though the apply stops.
                    ErrorLog.ThrowException(new ThermalShutdownException(
                        String.Format(CultureInfo.InvariantCulture, "{0}. Module {1} in slot {2}. Temperature {3:0.0}",
                        ModularErrorEnums.ModuleThermalShutdown.GetAttribute(),
                        ModelNumber, Slot, MostRecentTemperature)));
                }
            }
            // Check for thermal warning
            // This check MUST happen after the driver level cache has
            // been flushed which happens before checking for temp alarms
            // because the ABUS status registry is accessed by the
            // temp alarm check
            IBitField thermalWarningBitField = base.ThermalWarningBitField;
            if ((thermalWarningBitField != null) && (thermalWarningBitField.Read() != 0))
            {
                // The warning path mirrors the shutdown path, but the warning is only logged and
                // the apply continues.
                if (Double.IsNaN(MostRecentTemperature))
                {
                    Exception ex = new InternalApplicationException(
                        String.Format(CultureInfo.InvariantCulture, "Issue found with temperature sensor reading from {0} in slot {1}. Temperature {2}",
                        ModelNumber, Slot, MostRecentTemperature));
                    ErrorLog.AddError(ex);
                }
                else
                {
                    if (StatusEvents != null)
                    {
                        StatusEvents.SetStatusEvent(CoreStatusEventEnum.ModuleThermalWarning);
                    }
                    OnHardwareEvent(this, new CoreHardwareEventArgs(CoreHardwareEventTypes.Warning, "Thermal warning", true));
                    var ex = new ThermalWarningException(
                        String.Format(CultureInfo.InvariantCulture, "{0}. Module {1} in slot {2}. Temperature {3:0.0}",
                        ModularErrorEnums.ModuleThermalWarning.GetAttribute(),
                        ModelNumber, Slot, MostRecentTemperature));
					ErrorLog.AddError(ex);
                }
            }

		}
		/// <summary>
		/// (Re)set triggering and alignment controers in VSA to default values.
		/// </summary>
		protected void ResetCommonRegs()
		{
			// Both trigger thresholds are returned to zero.
			CommonReg.TrigThreshld1.Value = 0;
			CommonReg.TrigThreshld2.Value = 0;
		}

		protected void ResetCommonCarrierRegs()
		{
			// Only carrier register sets that have a power control register are affected; for
			// anything else the call does nothing.
			var carrierReg = CommonReg as CommonCarrierReg;
            if (carrierReg != null && carrierReg.PwrCntrl != null)
			{
				carrierReg.PwrCntrl.Value = 0;
			}
		}


		/// <summary>
		/// Writes dirty register groups in a fixed order: plug-in, carrier and common-carrier
		/// arrays, then register sets, and the common array with its trigger resources last. Dirty
		/// flags are read from CommonReg, but the writes go through the reg argument.
		/// </summary>
		protected void ApplyRegValuesToHw(IRegDriver driver, CommonReg reg, bool forceApply)
		{
			// The 32-bit and 64-bit plug-in flags share one apply call, so both are cleared
			// together.
			if (forceApply || CommonReg.RegArrayPlugInDirtyBit.IsDirty || CommonReg.RegArrayPlugIn64DirtyBit.IsDirty)
			{
				reg.ApplyPlugInRegs(driver, forceApply);
				CommonReg.RegArrayPlugInDirtyBit.IsDirty = false;
                CommonReg.RegArrayPlugIn64DirtyBit.IsDirty = false;
			}
			if (forceApply || CommonReg.RegArrayCarrierDirtyBit.IsDirty)
			{
				reg.ApplyCarrierRegs(driver, forceApply);
				CommonReg.RegArrayCarrierDirtyBit.IsDirty = false;
			}
			if (forceApply || CommonReg.RegArrayCommonCarrierDirtyBit.IsDirty)
			{
				reg.ApplyCommonCarrierRegs(driver, forceApply);
				CommonReg.RegArrayCommonCarrierDirtyBit.IsDirty = false;
			}
			// Register sets are written only when their group is dirty, even when forceApply is
			// set; forceApply is passed on to RegApply.
			foreach (IRegisterSet rs in RegManager.GetRegisterSets())
			{
				if (rs.GroupDirtyBit.IsDirty)
				{
					RegApply(driver, rs.Registers, forceApply);	// write out only dirty registers
				}
			}
			// Trigger resources are applied only inside this block, so a dirty trigger is written
			// only when the common array is dirty or the apply is forced.
			if (forceApply || CommonReg.RegArrayCommonDirtyBit.IsDirty)
			{
				reg.ApplyCommonReg(driver, forceApply);
				foreach (var trig in TriggerResources)
				{
					if (trig.AnyRegSettingsDirty || forceApply)
						trig.ApplyRegValuesToHw(forceApply);
				}
				CommonReg.RegArrayCommonDirtyBit.IsDirty = false;
			}
		}
		#endregion

		#region Module Requirements

        /// <summary>
        /// Gets the geographic address value.
        /// </summary>
        protected override int GeographicAddress
        {
            // The geographic address is the low 5 bits of the version slot register, giving
            // values 0 to 31.
            get { return RegDriver.RegRead(CommonRegisterSet.VERSION_SLOT) & 0x1f; }
        }
        #endregion

		#region IModuleServices

        /// <see cref="ICoreModule.Slot"/>
		public override int Slot
		{
			// The slot number comes from the SlotId field of the version-slot register.
			get { return CommonReg.VersionSlot.Field(CommonVersionSlotBF.SlotId).Value; }
		}

        /// <see cref="ICoreModule.Chassis"/>
		public override int Chassis
		{
			// The chassis number is read from the VISA session attribute, not from a module
			// register.
			get { return PxiSessionBAR0.GetSessionAttribute((int)FeatureNIVisaAttribute.Chassis); }
		}
		#endregion

        #region ICoreModuleOLD Advanced/Detailed Diagnostic Information

	    protected override string GetAdvancedAbout(int boardIndex)
	    {
	        // Advanced About text is the board type followed by ", ", for example "C02, ".
	        return String.Format("{0}, ", GetBoardTypeVersion(boardIndex));
	    }

		/// <see cref="ICoreModuleOLD.About(bool)"/>
		public override string About(bool detailed)
		{

			if (detailed)
			{
				// Detailed output replaces "Model - " with "Kernel: version; Model", so the
				// separator after the model number is dropped.
				return base.About(true).Replace(ModelNumber + " - ",
					string.Format("Kernel: {0}; {1}", KernelLibraryVersion, ModelNumber)
				);
			}
			
			// Brief output replaces a text such as "n/a (C02)" with "FPGA: version"; when that
			// text is absent the base string is returned unchanged.
			return base.About(false).Replace(string.Format("n/a ({0})", GetBoardTypeVersion((int)CoreBoardIndex.Carrier)), string.Format("FPGA: {0}", GetFpgaVersion((int)CoreBoardIndex.Carrier)));
		}
		#endregion

		#region Flash (such as carrier and plugin)

        /// <summary>
        /// Creates nonvolatile file information for a carrier board.
        /// </summary>
        /// <returns>List of nonvolatile file information.</returns>
		protected override List<NonvolatileFileInfo> CreateCarrierFlashFileInfo()
		{
			// Carrier files are laid out across flash blocks 127 to 130. Block 128 holds the small
			// text files packed end to end; the others each hold one 32768-byte XML file.
			var nonvolatileFileInfo = new List<NonvolatileFileInfo>(3);

			// In block 128 the fourth and fifth arguments chain, each file starting where the
			// previous one ends: 0+64=64 and 64+60=124.
			var info = new NonvolatileFileInfo(
				(int)NonvolatileFileIdentifier.BoardVersion,
				NonvolatileFileType.Text,
				128,
				0,
				64,
				"BoardVersion",
				true);

			nonvolatileFileInfo.Add(info);

			info = new NonvolatileFileInfo(
				(int)NonvolatileFileIdentifier.SerialNumber,
				NonvolatileFileType.Text,
				128,
				64,
				60,
				"SerialNumber",
				true);

            nonvolatileFileInfo.Add(info);

            // Notes starts at 124 and takes 8192, ending at 8316, where the next entry begins.
            info = new NonvolatileFileInfo(
                (int)NonvolatileFileIdentifier.Notes,
                NonvolatileFileType.Text,
                128,
                124,
                8192,
                "Notes",
                true);

            nonvolatileFileInfo.Add(info);

            info = new NonvolatileFileInfo(
                (int)NonvolatileFileIdentifier.ObsoleteModuleSerialNumber,
                NonvolatileFileType.Text,
                128,
                8316,
                64,
                "ObsoleteModuleSerialNumber",
                false);

			nonvolatileFileInfo.Add(info);

			// This entry starts at 8384, four past the end of the previous one (8316+64=8380).
			info = new NonvolatileFileInfo(
				(int)NonvolatileFileIdentifier.MaximumTemperature,
				NonvolatileFileType.Text,
				128,
				8384,
				64,
				"MaximumTemperature",
				false);

			nonvolatileFileInfo.Add(info);

			// The license store sits alone in block 129.
			info = new NonvolatileFileInfo(
				(int)NonvolatileFileIdentifier.LicenseStore,
				NonvolatileFileType.Xml,
				129,
				0,
				32768,
				"LicenseStore",
				true);

            nonvolatileFileInfo.Add(info);

            // Secure settings and their backup are in separate blocks, 127 and 130.
            info = new NonvolatileFileInfo(
                (int)NonvolatileFileIdentifier.SecureSettings,
                NonvolatileFileType.Xml,
                127,
                0,
                32768,
                "SecureSettings",
                true);

            nonvolatileFileInfo.Add(info);

            info = new NonvolatileFileInfo(
                (int)NonvolatileFileIdentifier.SecureSettingsBackup,
                NonvolatileFileType.Xml,
                130,
                0,
                32768,
                "SecureSettingsBackup",
                true);

            nonvolatileFileInfo.Add(info);

			return nonvolatileFileInfo;
		}

        /// <summary>
        /// Creates nonvolatile file information for plugins.
        /// </summary>
        /// <param name="pluginIndex">Plugin board index.</param>
        /// <returns>List of nonvolatile file information.</returns>
        protected override List<NonvolatileFileInfo> CreatePlugInFlashFileInfo(int pluginIndex)
        {
            // Uses block 31 when no block is given.
            return CreatePlugInFlashFileInfo(pluginIndex, (ushort)31);
        }

        /// <summary>
        /// Creates nonvolatile file information for plugins.
        /// </summary>
        /// <param name="pluginIndex">Plugin board index.</param>
        /// <param name="block">Flash block for non-volatile memory.</param>
        /// <returns>List of nonvolatile file information.</returns>
        protected virtual List<NonvolatileFileInfo> CreatePlugInFlashFileInfo(int pluginIndex, ushort block)
        {
            // Plug-in text files share one block at fixed offsets 0, 1024, 2048 and 10240; the
            // Notes entry ends at 10240.
            var nonvolatileFileInfo = new List<NonvolatileFileInfo>(3);

            var info = new NonvolatileFileInfo(
                (int)NonvolatileFileIdentifier.BoardVersion,
                NonvolatileFileType.Text,
                block,
                0,
                64,
                "BoardVersion",
                true);

            nonvolatileFileInfo.Add(info);

            info = new NonvolatileFileInfo(
                (int)NonvolatileFileIdentifier.SerialNumber,
                NonvolatileFileType.Text,
                block,
                1024,
                64,
                "SerialNumber",
                true);

            nonvolatileFileInfo.Add(info);

            info = new NonvolatileFileInfo(
                (int)NonvolatileFileIdentifier.Notes,
                NonvolatileFileType.Text,
                block,
                2048,
                8192,
                "Notes",
                true);

            nonvolatileFileInfo.Add(info);

            info = new NonvolatileFileInfo(
                (int)NonvolatileFileIdentifier.MaximumTemperature,
                NonvolatileFileType.Text,
                block,
                10240,
                64,
                "MaximumTemperature",
                false);

            nonvolatileFileInfo.Add(info);

            return nonvolatileFileInfo;
        }

        /// <summary>
        /// Creates a board nonvolatile file system using information provided by <see cref="CreatePlugInFlashFileInfo"/>.
        /// </summary>
        /// <param name="pluginIndex">Plugin board index.</param>
        /// <param name="flash">Flash driver to be used by the nonvolatile file system.</param>
        /// <returns>Board nonvolatile file system driver.</returns>
		protected override INonvolatileFileSystem CreatePlugInFlashFileSystem(int pluginIndex, AbstractFlash flash)
        {
            // Places the files in the last flash block; for example 64 first-region and 8
            // second-region blocks give block 71.
            var lastBlock = flash.Block1Count + flash.Block2Count - 1;
            var nonvolatileFileInfo = CreatePlugInFlashFileInfo(pluginIndex, (ushort) lastBlock);

            return new FlashFileSystem(flash, nonvolatileFileInfo);
        }
		#endregion

		#region Board Creation

		/// <summary>
		/// Create carrier.
		/// </summary>
		/// <param name="flashError">Carrier flash error bit.</param>
		/// <param name="minimumFpgaVersion">Minimum FPGA version.</param>
		/// <returns>Carrier board.</returns>
		protected override AbstractBoard CreateBoardCarrier(IBitField flashError, string minimumFpgaVersion)
		{
			// Carrier creation is always left to subclasses; calling this base version throws.
			throw new NotImplementedException("Please use CommonCarrier.CreateCarrier() or Carrier.CreateCarrier()");
		}

		/// <summary>
		/// Create plugin.
		/// </summary>
		/// <param name="plugInJtagEnable">PlugIn JTAG enable bit.</param>
        /// <param name="flashError">Plugin flash error bit.</param>
		/// <param name="flashCmdReg">Plugin flash command register.</param>
		/// <param name="flashLockReg">Plugin flash lock register.</param>
		/// <param name="minimumFpgaVersion">Minimum FPGA version.</param>
		/// <returns>Plugin board.</returns>
		protected override AbstractBoard CreateBoardPlugIn(IBitField plugInJtagEnable, IBitField flashError, Reg32T<CommonPluginFlashCmdBF> flashCmdReg,
			Reg32 flashLockReg, string minimumFpgaVersion)
		{
            // Uses the field-version format by default.
            return CreateBoardPlugIn(plugInJtagEnable, flashError, flashCmdReg, flashLockReg, minimumFpgaVersion, BoardVersionFormats.FieldVersion);
		}

        protected AbstractBoard CreateBoardPlugIn(IBitField plugInJtagEnable, IBitField flashError, Reg32T<CommonPluginFlashCmdBF> flashCmdReg,
          Reg32 flashLockReg, string minimumFpgaVersion, BoardVersionFormats boardVersionFormat)
        {
            // The shadow-register refresh command and busy bits come from the common registers and
            // are shared by this plug-in.
            var refreshShadowCommand = CommonReg.Command.Field(CommonCommandBF.RefreshShadowRegisters);
            var refreshShadowBusy = CommonReg.Status.Field(CommonStatusBF.ShadowRegistersBusy);

            // Flash busy, the slug flash buffer and the slug FPGA version register come from the
            // common registers. The JTAG loop position is 0 and its length 1.
            return CreateBoardPlugIn(plugInJtagEnable, flashError, CommonReg.Status.Field(CommonStatusBF.FlashBusy), flashCmdReg, flashLockReg, CommonReg.SlugFlashBuf,
                            refreshShadowCommand, refreshShadowBusy,
                            minimumFpgaVersion, CommonReg.SlugFpgaVersion, boardVersionFormat, 0, 1);
        }

        protected AbstractBoard CreateBoardPlugIn(IBitField plugInJtagEnable, IBitField flashError, IBitField flashBusy, Reg32T<CommonPluginFlashCmdBF> flashCmdReg,
            Reg32 flashLockReg, Buffer32 flashBuffer, IBitField refreshShadowCommand, IBitField refreshShadowBusy, string minimumFpgaVersion, Reg32T<CommonPluginFpgaVerBF> versionSlot,
            BoardVersionFormats boardVersionFormat, int jtagLoopPosition, int jtagLoopLength)
        {
            // A null JTAG enable means no plug-in is built; the caller gets null.
            if (plugInJtagEnable == null)
            {
                return null;
            }

            AbstractFlash flash = new AtmelFlash(flashBuffer, flashError, flashBusy, flashCmdReg, flashLockReg);

            // The file system is always created with plug-in index 1, and the board version,
            // subboard type and subtype come from fields of the version register.
            var board = new BoardPlugIn(CreatePlugInFlashFileSystem(1, flash), flash, null, 4,
                                        versionSlot.Field(CommonPluginFpgaVerBF.SlotBoardVersion),
                                        versionSlot.Field(CommonPluginFpgaVerBF.SlotSubboardType),
                                        versionSlot.Field(CommonPluginFpgaVerBF.SlotBoardSubtype), this, plugInJtagEnable, refreshShadowCommand, refreshShadowBusy,
                                        minimumFpgaVersion, boardVersionFormat, jtagLoopPosition, jtagLoopLength);
            return board;
        }

        protected AbstractBoard CreateBoardPlugIn(IBitField flashError, IBitField flashBusy, Reg32T<CommonPluginFlashCmdBF> flashCmdReg,
            Reg32 flashLockReg, Buffer32 flashBuffer, IBitField refreshRegCommand, IBitField refreshRegBusy, string minimumFpgaVersion, Reg32T<CommonPluginFpgaVerBF> versionSlot)
        {
            // Wraps the single refresh command and busy bits into one-element arrays for the
            // overload that takes arrays.
            var refreshRegCommands = new[] { refreshRegCommand };
            var refreshRegBusys = new[] { refreshRegBusy };

            return CreateBoardPlugIn(flashError, flashBusy, flashCmdReg, flashLockReg, flashBuffer,
                            refreshRegCommands, refreshRegBusys,
                            minimumFpgaVersion, versionSlot);
        }
		#endregion

		#region Board Access

		/// <see cref="ICoreModule.PlugInPresent"/>
		public override bool PlugInPresent
		{
			get
			{
				IBitField plugInStatusBF = null;
				// Reports false without reading hardware when the first plug-in index is outside
				// the board count or no board object exists there.
				if ((int)CoreBoardIndex.Plugin1 < GetBoardCount() &&
					GetBoard((int)CoreBoardIndex.Plugin1) != null)
				{
					plugInStatusBF = CommonReg.Status.Field(CommonStatusBF.PlugInPresent);
				}

				return (plugInStatusBF == null) ? false : (plugInStatusBF.Read() == 1);
			}
		}

		/// <see cref="ICoreModule.GetBoard(int)"/>
		public override ICoreBoard GetBoard(int boardIndex)
		{
			// Returns null for the first plug-in index when the board array is too short to hold
			// it, instead of passing the index on to the base.
			if ((boardIndex == (int)CoreBoardIndex.Plugin1) && (mBoards.Length <= (int)CoreBoardIndex.Plugin1))
			{
				return null;
			}
			return base.GetBoard(boardIndex);
		}
		#endregion

		#region IModuleServicesState

        /// <see cref="ICoreModule.SetActive(bool)"/>
		public override void SetActive(bool IsActive)
		{
			// An active module blinks its front panel LED and an inactive one turns it off.
			FrontPanelLed(IsActive ? LedColors.Blinking : LedColors.Off);
		}
		#endregion

		#region Hardware Simulation

        /// <summary>
        /// Initializes hardware simulation.
        /// </summary>
        /// <param name="visaSession">Mock VISA session.</param>
		protected override void SetupHardwareSimulation(ISession visaSession)
		{
			var mockSession = visaSession as MockSession;

			// Hooking only when no write handler exists yet keeps the simulation from being
			// attached twice to the same mock session.
			if ((mockSession != null) && (mockSession.WriteNotify == null))
			{
				// Nonvolatile simulation is off unless the NonvolatileSimulation option is set.
				var nonvolatileSimulation = GetBooleanValue("NonvolatileSimulation", false);
				mHardwareSimulation = new HardwareSimulation(mockSession, ModelNumber, nonvolatileSimulation);
				mockSession.WriteNotify = mHardwareSimulation.WriteNotify;
			}
		}
		#endregion

		#region IDisposable

        /// <see cref="AbstractModule.Dispose(bool)"/>
		protected override void Dispose(bool disposing)
		{
			// Set the module back to polling.
			if (mABus != null)
			{
				// VSA doesn't explicitly reset modules afterwards.
				// So put the module back in polling mode when the module closes.
				lock (HardwareResources)
				{
					try
					{
						// Polling is enabled and the temperature refreshed under the hardware
						// lock; an error here is logged so that disposal continues.
						mABus.EnablePolling = true;
						RefreshMostRecentTemperature();
					}
					catch (Exception e)
					{
						ErrorLog.AddInternalError(string.Format("Error occurred while reading temperature during dispose: {0}", e));
					}
				}
			}

			if (Triggers != null)
			{
				// Each trigger that implements IDisposable is disposed; the analog triggers sit in
				// both arrays, so they are reached again in the second loop.
				foreach (var item in Triggers)
				{
					var disp = item as IDisposable;
					if (disp != null)
					{
						disp.Dispose();
					}
				}
			}

			// Both arrays are set to null after disposal, and base disposal runs last.
			Triggers = null;

			if (TriggerResources != null)
			{
				foreach (var item in TriggerResources)
				{
					var disp = item as IDisposable;
					if (disp != null)
					{
						disp.Dispose();
					}
				}
			}

			TriggerResources = null;

			base.Dispose(disposing);
		}
		#endregion

        #region IResetAbility Member

        /// <see cref="AbstractCoreModule.Reset"/>
		public override void Reset()
		{
			// Events are rearmed only when the event system becomes idle within 100 ms; otherwise
			// the event state is left as it is.
			if (CoreEvents.WaitForIdle(100))
				// check if core event system has any outstanding jobs start on "hardware resources lock" section
			{
				CoreEvents.DisableAllEvents();
				// A module specific event can never be trigger driven, so this is all we need.
				CoreEvents.EnableSubscribedEvents();
			}

			if (mABus != null)
			{
				try
				{
					// A temperature read failure during reset is logged and does not stop the base
					// reset.
					RefreshMostRecentTemperature();
				}
				catch (Exception e)
				{
					ErrorLog.AddInternalError(string.Format("Error occurred while reading temperature during module reset: {0}", e));
				}
			}

			base.Reset();
		}
		#endregion

		#region Calibration

		/// <summary>
		/// Calibs the module.
		/// </summary>
		/// <param name="cal">module calibration data storage interface (from IModularInstrument.Calibration.GetSubmodule())</param>
		/// <param name="setup">calibration setup number (0=auto detection, 2=50Ohm)</param>
		public virtual void RunAlignment(object cal, int setup) 
        {
            // Subclasses must override this; the base version always throws.
            throw new NotImplementedException("RunAlignment not implemented (should be overridden)");
        }

		#endregion

        #region Hardware Specific Testing

        protected virtual string TestIoTiming()
        {
            StringBuilder sb = new StringBuilder();

            // Times the Event and ABusSmplPer registers of the Common group and appends both
            // results to one string.
            MeasureIoTiming("Common", "Event", sb);
            MeasureIoTiming("Common", "ABusSmplPer", sb);

            return sb.ToString();
        }
        #endregion

        #region Private Support

        /// <summary>
        /// NOTE: THIS FUNCTION/METHOD IS FOR TESTING ONLY, NOT FOR PRODUCTION USE!
        /// Writes files to flash.
        /// </summary>
        /// <param name="board">Service for a board's flash and/or FPGA.</param>
        /// <param name="startBlock">Starting flash block.</param>
        /// <param name="numBlocks">Maximum number of flash blocks.</param>
        /// <param name="extendedAddress">Extended flash address.</param>
        /// <param name="dataSwapping">Specifies how to swap data when read/writing from/to flash.</param>
        /// <param name="path">Nonvolatile file path.</param>
        protected virtual void RawFlashWrite(ICoreBoard board, uint startBlock, uint numBlocks, int extendedAddress, DataSwapping dataSwapping, string path)
        {
            // numBlocks caps the writer, while the amount written is the full file length.
            var writer = new FlashWriter(board.Flash, startBlock, numBlocks);

            if (board.Flash.ExtendedAddress != null)
            {
                board.Flash.ExtendedAddress.Value = extendedAddress;
            }

		    // The whole file is read into memory, swapped in place when requested, then written
		    // starting at offset 0 of the writer's range.
		    var data = File.ReadAllBytes(path);

		    if (dataSwapping != DataSwapping.Nothing)
		    {
                AbstractFpgaBitFile.DataSwap(data, 0, dataSwapping);
            }
		    writer.Write(0, data, 0, data.Length);
        }
        #endregion

        #region Model File Retrieval

        public virtual Stream AbusTestConfiguration
		{
			get
			{
				Stream ms = null;
				try
				{
					// The name is a pattern built from the model number, matching files like
					// Model_AbusTestConfiguration…txt.
					string name = string.Format("{0}_AbusTestConfiguration.*\\.txt", ModelNumber);

                    // Create Stream from internal file system
                    IFileSystem internalSystem = ((FileSystems == null) ? FileSystem : FileSystems[0]);
                    if (internalSystem != null)
                    {
                        var items = internalSystem.FindFiles(name);
                        if (items.Count > 0)
                        {
                            // Only the first matching file is read.
                            byte[] data = internalSystem.Read(items[0].Name);
                            if (data != null)
                                ms = new MemoryStream(data);
                        }
                    }
				}
				catch
				{
					// eat this
				}
				// Null when the file system is missing, nothing matches, the read returns null or
				// any step throws.
				return ms;
			}
		}

		#endregion

		#region Self Test Implementations

		/// <summary>
		/// Runs the module "SelfTest" function.
		/// </summary>
		/// <param name="code">Integer indicating the SelfTest result</param>
		/// <param name="message">String passed back from the module indicating the SelfTest result</param>
		public override void SelfTest(out int code, out string message)
		{
			try
			{
				// The parameter string carries the fast test set and the IsSMI flag as name=value
				// pairs.
				var param = string.Format("{0}={1},{2}={3}", "TestSet", TestSets.Fast, "IsSMI", true);
				if (TestManager == null)
				{
					throw new InternalApplicationException("TestManager has not been instantiated");
				}
				TestManager.Start(InternalTestType.SelfTest, param);

				int statusCode;
				string statusMessage;
				// Waits with a timeout of -1; any final status other than Complete sets the abort
				// request.
				if (TestManager.WaitUntilComplete(-1, out statusCode, out statusMessage) != TestStatus.Complete)
				{
					TestManager.AbortRequest = true;
				}
			}
			catch (Exception ex)
			{
				// Exceptions are logged as self-test failures and are not rethrown; the results
				// are still filled in by the finally block.
				ErrorLog.AddError(new SelfTestFailedException(string.Format(CultureInfo.InvariantCulture,
					"An exception occurred running module {0} SelfTest: ({1}).", ModelNumber, ex.Message)));
			}
			finally
			{
				// Both out values are always assigned here: a missing TestManager gives the Other
				// error code; otherwise the results are read, the log is saved and SelfTestLog is
				// updated.
				if (TestManager == null)
				{
					code = (int)ModuleSelfTestErrorCodes.Other;
					message = "Selftest failed, TestManager not instantiated.";
				}
				else
				{
					TestManager.GetResults(out code, out message, out var log);
					TestManager.SaveTestLog(ModelNumber, SerialNumber);
					SelfTestLog = log;
				}
			}
		}
        #endregion

        #region Power On Self Test Implementation

        /// <summary>
        /// Executes the Power On SelfTest (if any).
        /// </summary>
        public override void PowerOnTest()
		{
			try
			{
				string compatibleVersions;
				string fpgaVersion;
				string minimum;
				// Plug-in checks run only when a plug-in is present: first the minimum FPGA
				// version, then compatibility with the supported versions.
				if (PlugInPresent)
				{
					minimum = GetMinimumFpgaVersion((int)CoreBoardIndex.Plugin1);
					fpgaVersion = GetFpgaVersion((int)CoreBoardIndex.Plugin1);
					if (Support.CompareFpgaVersion(fpgaVersion, minimum) < 0)
					{
						// Version problems are added to the error log and not thrown, so
						// initialization continues.
						ErrorLog.AddError(new FirmwareUpdateRequiredException(
							string.Format("{0} plugin board FPGA version {1} does not meet minimum requirement of version {2}.", ModelNumber, fpgaVersion, minimum)));
					}

					compatibleVersions = CompatibleFpgaVersions((int)CoreBoardIndex.Plugin1);
					fpgaVersion = GetFpgaVersion((int)CoreBoardIndex.Plugin1);
                    if (!Support.IsCompatibleVersion(fpgaVersion, compatibleVersions))
                    {
						ErrorLog.AddError(new SoftwareVersionIncompatibilityException(
							string.Format("{0} plugin FPGA version {1} is incompatible with supported versions ({2}).", ModelNumber, fpgaVersion, compatibleVersions)));
					}
				}

				// The carrier always gets the same minimum-version and compatibility checks as the
				// plug-in.
				minimum = GetMinimumFpgaVersion((int)CoreBoardIndex.Carrier);
				fpgaVersion = GetFpgaVersion((int)CoreBoardIndex.Carrier);

				if (Support.CompareFpgaVersion(fpgaVersion, minimum) < 0)
				{
					ErrorLog.AddError(new FirmwareUpdateRequiredException(
						string.Format("{0} carrier board FPGA version {1} does not meet minimum requirement of version {2}.", ModelNumber, fpgaVersion, minimum)));
				}

				fpgaVersion = GetFpgaVersion((int)CoreBoardIndex.Carrier);
				compatibleVersions = CompatibleFpgaVersions((int)CoreBoardIndex.Carrier);
                if (!Support.IsCompatibleVersion(fpgaVersion, compatibleVersions))
                {
					ErrorLog.AddError(new SoftwareVersionIncompatibilityException(
						string.Format("{0} carrier FPGA version {1} is incompatible with supported versions ({2}).", ModelNumber, fpgaVersion, compatibleVersions)));
				}
				var reg = CommonReg.GetRegCommon(eCommonReg.CarrierStatus);
				if (reg != null)
				{
					// A set fail-safe bit means the application image is running from the factory
					// location; this is logged as an error.
					var failsafeMode = reg.GetField((uint)CarrierStatusBF.CarrierFailSafeMode);
					if (failsafeMode != null && failsafeMode.Read() == 1)
					{
						ErrorLog.AddError(
							new InternalApplicationException(
								string.Format("{0} carrier FPGA application image is running in factory image location. This will prevent FPGA updates. Please re-program the factory image.",
								ModelNumber)));
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception during these checks is logged as a self-test failure and is not
				// rethrown.
				ErrorLog.AddError(new SelfTestFailedException(string.Format("An error occurred while performing power on test operations. {0}", ex.Message)));
			}
		}

		#endregion
	}
}

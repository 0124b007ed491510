using Keysight.ModularInstruments.Core.Settings;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Trigger;
using System;

namespace Keysight.ModularInstruments.Core.Breckenridge.Module
{
	/// <summary>
	/// Software defined trigger resource for PXI high speed trigger.
	/// 
	/// Note this class uses late-binding, therefore you must always access a resource through the HardwareTrigger property
	/// instead of a direct field access. This allows the binding and unbinding of physical PXI backplane triggers that
	/// this instance can use. If the hardware resource is not available it will throw.
	/// </summary>
	public class PxiBackplaneTrigger : SettingsBase, ICoreTrigger
	{
		protected ICoreTrigger mHardwareTrigger = null; //internal storage for the real hardware resource required to run.

		private readonly ICoreTrigger[] mBackplaneTriggerResources; // the PXI trigger resources available on a carrier.
		private readonly PxiTrigger mPxiTriggerID; // associated PXI backplane trigger line
		private readonly IErrorLog mErrorLog; // needed to throw exceptions
		private readonly string mName; //this resource's name.

		// These member variables are used to record settings set by the software if there is no hardware trigger
		// attached to this instance when they are changed by software. Upon binding to a hardware resource they
		// are set on that resource (i.e. Apply).
		protected bool mEnabled; //Enabled
		protected bool mInvert; //Invert
		protected TriggerMode mMode; //Mode
		protected TriggerDirection mDirection; //Direction
		protected double mDuration = 1e-6; //Duration
		protected TriggerPolarity mPolarity = TriggerPolarity.ActiveHigh; //Polarity
		protected bool mOutputDriveEnabled; //OutputDriveEnabled
		protected TriggerSource mOutputPortSource; //OutputPortSource
		protected TriggerTimeoutMode mTimeoutMode; //TimeoutMode
		protected int mTimeout; //Timeout


		public PxiBackplaneTrigger(PxiTrigger triggerID, ICoreTrigger[] resources, IErrorLog errorLog)
		{
			mPxiTriggerID = triggerID;
			mBackplaneTriggerResources = resources;
			mErrorLog = errorLog;
			mName = Keysight.ModularInstruments.Utility.Description.GetAttribute(triggerID);
		}

		/// <summary>
		/// Copies every cached setting onto the free resource and then binds it. Enabled is forced
		/// true here because the resource only runs while bound. PxiBackplaneBinding is what marks
		/// the resource as taken for FindAvailableTrigger.
		/// </summary>
		private void AttachHardwareTrigger(ICoreTrigger hwTrigger)
		{
			var pxiTrig = hwTrigger as PxiTriggerResource;
			if (pxiTrig != null)
			{
				// Initialize the physical trigger with the current state of the front panel trigger
				pxiTrig.Enabled = true;
				pxiTrig.Direction = mDirection;
				pxiTrig.Mode = mMode;
				pxiTrig.Invert = mInvert;
				pxiTrig.Polarity = mPolarity;
				pxiTrig.Duration = mDuration;
				pxiTrig.PxiBackplaneBinding = this;
				pxiTrig.PxiTriggerSelect = mPxiTriggerID;
				pxiTrig.OutputDriveEnabled = mOutputDriveEnabled;
				pxiTrig.OutputPortSource = mOutputPortSource;
				pxiTrig.TimeoutMode = mTimeoutMode;
				pxiTrig.Timeout = mTimeout;
				// Set last, so that until this point the cached fields, not the resource, answer
				// the property getters.
				HardwareTrigger = pxiTrig;
			}
			else
			{
				mErrorLog.ThrowException(new InternalApplicationException("A PxiBackplaneTrigger must be attached to PxiTriggeResource."));
			}
		}

		/// <summary>
		/// Clears the binding so that FindAvailableTrigger can hand this resource to another
		/// backplane trigger. Does nothing when unbound or when the bound object is not a
		/// PxiTriggerResource.
		/// </summary>
		private void DetachHardwareTrigger()
		{
			var pxiResource = mHardwareTrigger as PxiTriggerResource;
			if (pxiResource != null)
			{
				pxiResource.Enabled = false;
				pxiResource.PxiBackplaneBinding = null;
				mHardwareTrigger = null;
			}
		}

		/// <summary>
		/// The underlying hardware resource of this object, can be null if not bound.
		/// </summary>
		public ICoreTrigger HardwareTrigger
		{
			// Only members that may run unbound check mHardwareTrigger first. Validate and
			// GenerateTrigger go through here and so fail through the error log while no resource
			// is bound.
			get
			{
				// the hardware resource must have been set, users must set the Enabled property
				// to true before anything else.
				if (mHardwareTrigger != null)
				{
					return mHardwareTrigger;
				}

				mErrorLog.ThrowException(new InternalApplicationException("The physical hardware backplane trigger has not been set."));
				// Reached only if ThrowException returns.
				return null;
			}
			private set
			{
				mHardwareTrigger = value;
			}
		}

		/// <summary>
		/// Takes the first resource whose PxiBackplaneBinding is null, so the lowest free index
		/// wins. Entries that are not PxiTriggerResource are skipped. If the array is empty or
		/// fully bound, this throws HardwareResourceException.
		/// </summary>
		private ICoreTrigger FindAvailableTrigger()
		{
			// loop over each of the backplane trigger resources looking for one that isn't currently bound.
			foreach (ICoreTrigger trig in mBackplaneTriggerResources)
			{
				var pxiTrig = trig as PxiTriggerResource;
				if (pxiTrig != null && pxiTrig.PxiBackplaneBinding == null)
				{
					return pxiTrig;
				}
			}

			// if we got here then no free lines are available.
			throw new HardwareResourceException("No PXI hardware triggers are available to attach the requested PXI trigger line to.");
		}

		#region ISettings Members

		public string Name { get { return mName;}}

		/// <summary>
		/// Reset the settings to the hardware's default value.
		/// </summary>
		public void Reset()
		{
			Reset(false);
		}

		/// <summary>
		/// Reset the settings to the hardware's default value.
		/// </summary>
		public void Reset(bool SetDefaultRegValues)
		{
			if (mHardwareTrigger != null)
			{
				mHardwareTrigger.Reset();

				// set the enabled state of the physical trigger.
				mHardwareTrigger.Enabled = false;
				// Clearing the public Enabled also detaches the resource and frees it for other
				// lines, after the resource itself has been reset.
				Enabled = false;

			}
		}

		public override void ResetProperties()
		{
			//This method is used by the software to indicate that the calculation of the RegValues should now discard
			//the current hardware state and begin at a known state. RegValues are then passed to the hardware.
			if (mHardwareTrigger != null)
			{
				// The resource is reset and disabled before it is detached, so the next binding
				// starts from default properties.
				mHardwareTrigger.ResetProperties();

				// set the enabled state of the physical trigger. Note that
				// the enabled property is never modified by the software.
				mHardwareTrigger.Enabled = false;

				// As in Reset, clearing the public Enabled detaches the resource.
				Enabled = false;
			}
		}

		public void ResetDefaultRegValues()
		{
			//Set the RegValues to something that won't have any effect, but won't damage the hardware.
			if (mHardwareTrigger != null)
			{
				mHardwareTrigger.ResetDefaultRegValues();
			}
		}

		public override void Validate()
		{
			// Unlike the other ISettings members, this does not skip the unbound case.
			HardwareTrigger.Validate();
		}

		public bool AnyPropertyChangePending
		{
			get
			{
				//if the hardware resource is not bound then this object can't have pending property changes.
				return (mHardwareTrigger != null) && mHardwareTrigger.AnyPropertyChangePending;
			}
		}

		public bool AnyRegSettingsDirty
		{
			get
			{
				return (mHardwareTrigger != null) && mHardwareTrigger.AnyRegSettingsDirty;
			}
		}

		public void ClearDirtyRegSettings()
		{
			//Reset the Dirty flags in the Reg object's BitFields.
			//From this point on, AnyRegSettingsChanged() should return false, until changes are applied.

			if (mHardwareTrigger != null)
			{
				mHardwareTrigger.ClearDirtyRegSettings();
			}
		}

		public override void UpdateRegValues(bool ForceApply)
		{
			if (mHardwareTrigger != null)
			{
				mHardwareTrigger.UpdateRegValues(ForceApply);
			}
		}

		public override void ApplyRegValuesToHw(bool ForceApply)
		{
			if (mHardwareTrigger != null)
			{
				mHardwareTrigger.ApplyRegValuesToHw(ForceApply);
			}
			//else nothing to apply
		}

		/// <summary>
		/// Both Apply overloads do nothing while unbound. The cached values reach hardware only
		/// through AttachHardwareTrigger when Enabled is set.
		/// </summary>
		public void Apply(bool ForceApply)
		{
			if (mHardwareTrigger != null)
			{
				HardwareTrigger.Apply(ForceApply);
			}
			//else nothing to apply
		}

		public void Apply()
		{
			if (mHardwareTrigger != null)
			{
				mHardwareTrigger.Apply();
			}
			//else nothing to apply
		}
		#endregion


		#region ICoreTrigger Members

		/// <summary>
		/// Enable or disable the Backplane trigger. Set to true to bind a hardware trigger.
		/// if there are none available an exception will be thrown.
		/// </summary>
		public bool Enabled
		{
			get { return mEnabled; }
			set
			{
				if (value == mEnabled)
					return; // state hasn't changed.

				// Binding happens before mEnabled is set, so if FindAvailableTrigger throws
				// because every resource is taken, or the resource is not a PxiTriggerResource,
				// Enabled stays false and no state changes.
				if (value == true)
				{
					// try to attach a backplane resource hw trigger, throws if none available.
					AttachHardwareTrigger(FindAvailableTrigger());
					mEnabled = true;

				}
				else
				{
					DetachHardwareTrigger();
					mEnabled = false;
				}
			}
		}

		public LogicalTrigger TriggerId
		{
			get
			{
				if (mHardwareTrigger != null)
				{
					return HardwareTrigger.TriggerId;
				}
				return LogicalTrigger.Undefined;
			}
		}

		public string TriggerType
		{
			get { return "PxiBackplaneTrigger"; }
		}

		public double Duration
		{
			get
			{
				if (mHardwareTrigger != null)
				{
					return HardwareTrigger.Duration;
				}
				else
				{
					return mDuration;
				}
			}
			// The cache is written even while bound, so a later rebind to a different resource
			// keeps the value.
			set
			{
				if (mHardwareTrigger != null)
				{
					HardwareTrigger.Duration = value;
				}
				mDuration = value;
			}
		}

		/// <summary>
		/// Limits come from resource 0, so this assumes all resources share one range and the array
		/// is not empty. A fresh two-element array is returned so that callers cannot modify the
		/// resource's array.
		/// </summary>
		public double[] DurationLimits
		{
			get
			{
				var durations = mBackplaneTriggerResources[0].DurationLimits;
				return new double[] { durations[0], durations[1] };
			}
		}

		public bool Invert
		{
			get
			{
				if (mHardwareTrigger != null)
				{
					return HardwareTrigger.Invert;
				}
				return mInvert;
			}
			set
			{
				if (mHardwareTrigger != null)
				{
					HardwareTrigger.Invert = value;
				}
				mInvert = value;
			}
		}

		public TriggerMode Mode
		{
			get
			{
				if (mHardwareTrigger != null)
				{
					return HardwareTrigger.Mode;
				}
				else
				{
					return mMode;
				}
			}
			set
			{
				if (mHardwareTrigger != null)
				{
					HardwareTrigger.Mode = value;
				}
				mMode = value;
			}
		}

		public TriggerDirection Direction
		{
			get
			{
				if (mHardwareTrigger != null)
				{
					return HardwareTrigger.Direction;
				}
				else
				{
					return mDirection;
				}
			}
			set
			{
				if (mHardwareTrigger != null)
				{
					HardwareTrigger.Direction = value;
				}
				mDirection = value;
			}
		}

		public TriggerPolarity Polarity
		{
			get
			{
				if (mHardwareTrigger != null)
				{
					return HardwareTrigger.Polarity;
				}
				else
				{
					return mPolarity;
				}
			}
			set
			{
				if (mHardwareTrigger != null)
				{
					HardwareTrigger.Polarity = value;
				}
				mPolarity = value;
			}
		}

		//this trigger type does not have this attribute
		public TriggerTermination InputTermination
		{
			get
			{
				throw new NotImplementedException();
			}
			set
			{
				throw new NotImplementedException();
			}
		}

		//this trigger type does not have this attribute
		public double Threshold
		{
			get
			{
				throw new NotImplementedException();
			}
			set
			{
				throw new NotImplementedException();
			}
		}

		//this trigger type does not have this attribute
		public double[] ThresholdLimits
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		public bool OutputDriveEnabled
		{
			get
			{
				if (mHardwareTrigger != null)
				{
					return HardwareTrigger.OutputDriveEnabled;
				}
				else
				{
					return mOutputDriveEnabled;
				}
			}
			set
			{
				if (mHardwareTrigger != null)
				{
					HardwareTrigger.OutputDriveEnabled = value;
				}
				mOutputDriveEnabled = value;
			}
		}

		public PxiTrigger PxiTriggerSelect
		{
			get
			{
				if (mHardwareTrigger != null)
				{
					return HardwareTrigger.PxiTriggerSelect;
				}
				return mPxiTriggerID;
			}
			// The line is fixed at construction and AttachHardwareTrigger copies it to the
			// resource, so it cannot be changed here.
			set
			{
				throw new NotImplementedException();
			}
		}

		public TriggerSource OutputPortSource
		{
			get
			{
				if (mHardwareTrigger != null)
				{
					return HardwareTrigger.OutputPortSource;
				}
				return mOutputPortSource;
			}
			set
			{
				if (mHardwareTrigger != null)
				{
					HardwareTrigger.OutputPortSource = value;
				}
				mOutputPortSource = value;
			}
		}

		public TriggerSource[] SupportedOutputPortSource
		{
			get
			{
				//this is stored by the hardware resource itself because the value can change over time.
				if (mHardwareTrigger != null)
				{
					return HardwareTrigger.SupportedOutputPortSource;
				}
				// While unbound, this returns a single default-valued entry rather than an empty
				// array.
				return new TriggerSource[1];
			}
		}

		public TriggerTimeoutMode TimeoutMode
		{
			get
			{
				if (mHardwareTrigger != null)
				{
					return HardwareTrigger.TimeoutMode;
				}
				return mTimeoutMode;
			}
			set
			{
				if (mHardwareTrigger != null)
				{
					HardwareTrigger.TimeoutMode = value;
				}
				mTimeoutMode = value;
			}
		}

		public int Timeout
		{
			get
			{
				if (mHardwareTrigger != null)
				{
					return HardwareTrigger.Timeout;
				}
				return mTimeout;
			}
			set
			{
				if (mHardwareTrigger != null)
				{
					HardwareTrigger.Timeout = value;
				}
				mTimeout = value;
			}
		}

		public void GenerateTrigger()
		{
			HardwareTrigger.GenerateTrigger();
		}
		#endregion

	}
}

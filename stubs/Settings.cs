// Stand-in for the instrument framework's settings layer (Core.Settings): SettingsBase with
// pending-change flags kept per flags enum, and the secure settings store, which keeps the asset
// number in the secure-settings file of the carrier's nonvolatile file system.
// Choices: Reset(true) resets the properties and then the default register values; the secure
// settings file holds "AssetNumber=<value>".
using System;
using System.Collections.Generic;
using System.Linq;
using Keysight.ModularInstruments.Core.Flash;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Core.Utility.Log;

namespace Keysight.ModularInstruments.Core.Settings
{
    public interface ICoreSettings
    {
        void ResetProperties();
    }

    public abstract class SettingsBase : ICoreSettings
    {
        private readonly Dictionary<Type, ulong> mPending = new Dictionary<Type, ulong>();

        protected ILogger mLogger = LogManager.RootLogger;

        public IErrorLog ErrorLog { get; set; }

        private static ulong Bits(Enum flag)
        {
            return unchecked((ulong)Convert.ToInt64(flag));
        }

        public virtual bool AnyPropertyChangePending
        {
            get { lock (mPending) { return mPending.Values.Any(v => v != 0); } }
        }

        public bool PropertyChangePending(Enum flag)
        {
            lock (mPending)
            {
                return mPending.TryGetValue(flag.GetType(), out var bits) && (bits & Bits(flag)) != 0;
            }
        }

        protected void SetPropertyChangePending(Enum flag)
        {
            lock (mPending)
            {
                mPending.TryGetValue(flag.GetType(), out var bits);
                mPending[flag.GetType()] = bits | Bits(flag);
            }
        }

        protected void ClearPropertyChangePending(Enum flag)
        {
            lock (mPending)
            {
                mPending.TryGetValue(flag.GetType(), out var bits);
                mPending[flag.GetType()] = bits & ~Bits(flag);
            }
        }

        /// <summary>Sets the field, and the flag, only when the value differs.</summary>
        protected void SetIfPropertyChanged<T>(ref T field, T value, Enum flag)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                SetPropertyChangePending(flag);
            }
        }

        public virtual bool AnyRegSettingsDirty { get; set; }

        public virtual void ClearDirtyRegSettings()
        {
            AnyRegSettingsDirty = false;
        }

        public virtual void Reset(bool setDefaultRegValues)
        {
            ResetProperties();
            if (setDefaultRegValues)
            {
                ResetDefaultRegValues();
            }
        }

        public virtual void ResetProperties()
        {
        }

        public virtual void ResetDefaultRegValues()
        {
        }

        public virtual void Validate()
        {
        }

        public virtual void UpdateRegValues(bool forceApply)
        {
        }

        public virtual void ApplyRegValuesToHw(bool forceApply)
        {
        }
    }

    public enum SecureWriteType
    {
        AssetNumber,
    }

    public interface ISecureSettings
    {
        string AssetNumber { get; }
        string PendingAssetNumber { get; set; }
        string Passphrase { get; }
        void Clear();
        void Write(SecureWriteType type, string passphrase);
    }

    /// <summary>Secure settings kept in one file of a nonvolatile file system.</summary>
    public class SecureSettings : ISecureSettings
    {
        private const string AssetNumberKey = "AssetNumber=";
        private readonly INonvolatileFileSystem mFileSystem;
        private readonly int mFileId;

        public SecureSettings(INonvolatileFileSystem fileSystem, int fileId)
        {
            mFileSystem = fileSystem;
            mFileId = fileId;
        }

        public string AssetNumber
        {
            get
            {
                string content = mFileSystem.ReadFileAsString(mFileId) ?? string.Empty;
                return content.StartsWith(AssetNumberKey, StringComparison.Ordinal) ? content.Substring(AssetNumberKey.Length) : string.Empty;
            }
        }

        public string PendingAssetNumber { get; set; }

        public string Passphrase { get { return string.Empty; } }

        public void Clear()
        {
            PendingAssetNumber = null;
        }

        public void Write(SecureWriteType type, string passphrase)
        {
            if (type == SecureWriteType.AssetNumber && PendingAssetNumber != null)
            {
                mFileSystem.WriteFile(mFileId, AssetNumberKey + PendingAssetNumber);
            }
        }
    }
}

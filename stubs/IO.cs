// Stand-in for the instrument framework's VISA session layer (Common.IO) and for the module
// hardware: MockSession holds the module's BAR0 register space as memory, the bytes of the
// module's flash devices, and the session attributes that the caller sets. It is the only "hardware" in this build.
// Choices: FeatureNIVisaAttribute.Chassis is an attribute id like the BAR0-size id src uses.
using System;
using System.Collections.Generic;

namespace Keysight.ModularInstruments.Common.IO
{
    public enum AddressSpace
    {
        BAR0,
    }

    public enum FeatureNIVisaAttribute
    {
        Chassis = 0x3FFF0206,
    }

    /// <summary>Called after a driver write to BAR0, so the simulated device can react.</summary>
    public delegate void WriteNotifyDelegate(int offset, int value);

    public interface ISession
    {
        bool IsSessionLocked { get; }
        int GetSessionAttribute(int attribute);
        void LockSession(bool shared, int timeoutMilliseconds, string key);
        void UnlockSession();
    }

    /// <summary>
    /// A session on simulated hardware: BAR0 is a sparse array of 32-bit words. The indexer is the
    /// hardware's own side (no notification); Read32/Write32 are the driver's side.
    /// </summary>
    public class MockSession : ISession
    {
        private readonly Dictionary<int, int> mBar0 = new Dictionary<int, int>();
        private readonly Dictionary<int, int> mAttributes = new Dictionary<int, int>();
        private readonly Dictionary<int, Dictionary<long, byte[]>> mFlashes = new Dictionary<int, Dictionary<long, byte[]>>();

        public WriteNotifyDelegate WriteNotify { get; set; }

        public bool IsSessionLocked { get; private set; }

        public int this[int offset]
        {
            get { lock (mBar0) { return mBar0.TryGetValue(offset, out var value) ? value : 0; } }
            set { lock (mBar0) { mBar0[offset] = value; } }
        }

        public int Read32(int offset)
        {
            return this[offset];
        }

        public void Write32(int offset, int value)
        {
            this[offset] = value;
            WriteNotify?.Invoke(offset, value);
        }

        /// <summary>The pages of a flash device on the module, identified by its buffer's BAR0 offset.</summary>
        public Dictionary<long, byte[]> FlashPages(int flashId)
        {
            lock (mFlashes)
            {
                if (!mFlashes.TryGetValue(flashId, out var pages))
                {
                    pages = new Dictionary<long, byte[]>();
                    mFlashes[flashId] = pages;
                }
                return pages;
            }
        }

        public void SetSessionAttribute(int attribute, int value)
        {
            mAttributes[attribute] = value;
        }

        public int GetSessionAttribute(int attribute)
        {
            return mAttributes.TryGetValue(attribute, out var value) ? value : 0;
        }

        public void LockSession(bool shared, int timeoutMilliseconds, string key)
        {
            IsSessionLocked = true;
        }

        public void UnlockSession()
        {
            IsSessionLocked = false;
        }
    }
}

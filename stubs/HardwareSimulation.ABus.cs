// Stand-in for the module's analog bus (ABus) capture hardware, a part of HardwareSimulation.
// A driver write of the Command register (0x000) with the capture bit (bit 0) set starts a
// capture: the selected node is ABusCntrl (0x01C) bits 16..25, the sample count is bits 0..10
// plus one. The capture fills ABusBuf (0x2000) with the raw ADC words the caller set for that
// node (zero past the words set), then clears the busy bit (Status_Breckenridge 0x450 bit 0,
// which polling reads as busy while it is 1) and raises the capture-complete event (0x2 in 0x464).
// Choices: a capture completes at once; the complete event is raised only while it is enabled
// (0x2 in 0x468), so a polled capture leaves no stale event for a later interrupt-mode capture;
// while ABusCaptureHangs is set a capture sets the busy bit and never completes.
using System.Collections.Generic;

namespace Keysight.ModularInstruments.Core.Module
{
    public partial class HardwareSimulation
    {
        private const int ABusCommand = 0x000, ABusControl = 0x01C, ABusStatus = 0x450, ABusBuffer = 0x2000;
        private const int ABusCaptureBit = 0x1, ABusBusyBit = 0x1, ABusCompleteEvent = 0x2;

        private readonly Dictionary<int, int[]> mABusSamples = new Dictionary<int, int[]>();

        /// <summary>While set, a capture starts but never completes.</summary>
        public bool ABusCaptureHangs { get; set; }

        /// <summary>Sets the raw ADC words that a capture of the node returns.</summary>
        public void SetABusSamples(int node, params int[] rawWords)
        {
            lock (mABusSamples)
            {
                mABusSamples[node] = rawWords;
            }
        }

        partial void OnABusWrite(int offset, int value)
        {
            if (offset != ABusCommand || (value & ABusCaptureBit) == 0)
            {
                return;
            }
            mSession[ABusStatus] |= ABusBusyBit;
            if (ABusCaptureHangs)
            {
                return;
            }
            int control = mSession[ABusControl];
            int node = (control >> 16) & 0x3FF;
            int samples = (control & 0x7FF) + 1;
            int[] words;
            lock (mABusSamples)
            {
                words = mABusSamples.TryGetValue(node, out var set) ? set : new int[0];
            }
            for (int i = 0; i < samples; i++)
            {
                mSession[ABusBuffer + 4 * i] = i < words.Length ? words[i] : 0;
            }
            mSession[ABusStatus] &= ~ABusBusyBit;
            if ((mSession[EventEnable] & ABusCompleteEvent) != 0)
            {
                RaiseEvent(ABusCompleteEvent);
            }
        }
    }
}

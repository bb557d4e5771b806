/*
 * Remembers an integer tag for each combination of exposure register values and pipeline-bypass
 * flag, packed into one long key, and looks the tag back up. All dictionary access is under a lock
 * on the dictionary itself.
 */
using System.Collections.Generic;
using System.Linq;

namespace EvoInterfaceControl.AptinaControl
{
    internal class ExposureTagManager
    {
        public int RecoverExposureAndGainTag(ExposureRegisterValues exposureRegisterValues, bool fpgaPipelineBypassed)
        {
            long key = HashKey(exposureRegisterValues, fpgaPipelineBypassed);
            lock (m_exposureDictionary)
            {
                if (!m_exposureDictionary.TryGetValue(key, out var value))
                {
                    // A miss returns -1, the same value as ExposureTags.ExposureTagUnkown.
                    value = -1;
                }
                return value;
            }
        }

        public void RememberExposureTag(ExposureRegisterValues exposureRegisterValues, bool fpgaPipelineBypassed, int tag)
        {
            long key = HashKey(exposureRegisterValues, fpgaPipelineBypassed);
            lock (m_exposureDictionary)
            {
                if (m_exposureDictionary.ContainsKey(key))
                {
                    m_exposureDictionary[key] = tag;
                }
                else
                {
                    m_exposureDictionary.Add(key, tag);
                }
                // Drops every other key holding the same tag, so a tag maps to at most one
                // setting; remembering tag 5 for a new setting forgets its old one.
                var keysToRemove = m_exposureDictionary.Where(kvp => kvp.Value == tag && kvp.Key != key).Select(kvp => kvp.Key).ToArray();
                foreach (var k in keysToRemove)
                {
                    m_exposureDictionary.Remove(k);
                }
            }
        }

        private readonly Dictionary<long, int> m_exposureDictionary = new Dictionary<long, int>();

        private static long HashKey(ExposureRegisterValues exposureRegisterValues, bool fpgaPipelineBypassed)
        {
            long t = exposureRegisterValues.CoarseIntegrationTime;
            long g = exposureRegisterValues.AnalogGainFactor;
            long d = exposureRegisterValues.GlobalGain;
            // Bit 15 of t would shift to bit 63, where the bypass flag goes, so such a value is
            // refused.
            if ((t & 0x8000) != 0)
            {
                throw new System.Exception("Bit clash.");
            }

            // Layout: bypass at bit 63, t at bits 48–62, g from bit 16, d from bit 0. For example,
            // t=0x0100, g=1, d=0x80, not bypassed, gives 0x0100000000010080.
            long key = (fpgaPipelineBypassed ? 1L : 0L) << 63 | (t << 48) | (g << 16) | d;
            return key;
        }
    }
}

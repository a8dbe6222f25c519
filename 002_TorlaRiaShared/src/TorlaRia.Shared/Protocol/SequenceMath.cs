/*
 * Compares wrapping 32-bit sequence numbers: a candidate is newer when ahead of baseline by 1 to
 * 2^31-1, so 0 beats 0xFFFFFFFF.
 */
namespace TorlaRia.Shared.Protocol;

public static class SequenceMath
{
    public static bool IsNewer(uint candidate, uint baseline)
    {
        if (candidate == baseline) return false;
        unchecked
        {
            return candidate - baseline < 0x8000_0000u;
        }
    }

    public static bool IsNewerOrEqual(uint candidate, uint baseline) => candidate == baseline || IsNewer(candidate, baseline);
}

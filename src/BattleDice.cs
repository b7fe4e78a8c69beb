using System;

/// <summary>
/// The dice a battle rolls with. Two players fighting each other build their battles from the
/// same seed, so both screens roll the same numbers in the same order and the two battles stay
/// in step. The numbers come from splitmix64, written out here, because System.Random does not
/// promise the same sequence on every runtime.
/// </summary>
public class BattleDice
{
    private ulong state;

    /// <summary>Dice that roll the sequence this seed gives, the same on every machine.</summary>
    public BattleDice(ulong seed)
    {
        state = seed;
    }

    /// <summary>Dice for a battle nobody else shares, seeded from a fresh Guid.</summary>
    public static BattleDice Loose()
    {
        return new BattleDice(BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0));
    }

    /// <summary>A new roll in [0, 1) on every read.</summary>
    public float Value
    {
        // The top 24 bits, which is all a float holds, so the result can never round up to 1.
        get { return (Next() >> 40) * (1f / 16777216f); }
    }

    /// <summary>
    /// A whole number from minInclusive up to but not including maxExclusive. An empty range gives
    /// minInclusive and rolls nothing.
    /// </summary>
    public int Range(int minInclusive, int maxExclusive)
    {
        if (maxExclusive <= minInclusive) return minInclusive;
        ulong span = (ulong)((long)maxExclusive - minInclusive);
        // The top 32 bits scaled into the span: 32 bits times a span below 2^32 fits in 64 bits.
        return (int)((long)minInclusive + (long)(((Next() >> 32) * span) >> 32));
    }

    /// <summary>A number between min and max, as far along as one roll of Value says.</summary>
    public float Range(float min, float max)
    {
        return min + (max - min) * Value;
    }

    /// <summary>The next 64 bits of splitmix64.</summary>
    private ulong Next()
    {
        unchecked
        {
            state += 0x9E3779B97F4A7C15UL;
            ulong z = state;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
    }
}

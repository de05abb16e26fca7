/*
 * Holds the parts of the Gold Fish that never touch the game: the roll test, the copy's value, the
 * wear it costs, the set of rolled valuables for the level and the settings description. The charm
 * passes them plain numbers and ids and acts on what they return.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CharmGoldFish.Domain
{
    /// <summary>The Gold Fish arithmetic, pure.</summary>
    internal static class LuckyCatchMath
    {
        /// <summary>
        /// One roll: a win when the roll, expressed in percent (0 to 100), is below the
        /// chance that copies are allowed at all (0 = never, 100 = always).
        /// </summary>
        internal static bool Wins(float chancePercent, double roll)
        {
            // The test is strictly less than: a chance of 0 never wins, and a chance of 100 always
            // wins because NextDouble stays below 1.
            return roll * 100.0 < chancePercent;
        }

        /// <summary>
        /// The value awarded to the copy: the found valuable's current value, never more
        /// (a value below 1 means no copy is made at all).
        /// </summary>
        internal static int CopyValue(float currentValue)
        {
            // NaN and values below 1 give 0, which the charm treats as no copy; values at or above
            // int.MaxValue are clamped before the cast so it cannot overflow.
            if (float.IsNaN(currentValue) || currentValue < 1f)
            {
                return 0;
            }
            if (currentValue >= int.MaxValue)
            {
                return int.MaxValue;
            }
            // Rounds down, so 1234.9 becomes 1234.
            return (int)Math.Floor(currentValue);
        }

        /// <summary>
        /// The wear on the Gold Fish for making that copy: a percentage of what the copy
        /// pays out, relative to the fish's original value. 0 = the copy costs the fish
        /// nothing, 100 = the fish loses exactly the value the copy is worth (and breaks when
        /// it cannot pay). The damage is never more than 100%.
        /// </summary>
        internal static float WearForCopy(int copyValue, float fishOriginalValue, float chargePercent)
        {
            // Any input of zero or less gives no wear, so a fish value of 0 is never divided by.
            if (copyValue <= 0 || fishOriginalValue <= 0f || chargePercent <= 0f)
            {
                return 0f;
            }
            // Capped at 100: a copy of 5000 against a fish originally worth 2000 at 100% works out
            // to 250 and is returned as 100.
            return Math.Min(copyValue * chargePercent / fishOriginalValue, 100f);
        }
    }

    /// <summary>
    /// The valuables already rolled on this level. Only this memory exists for the
    /// charm: nothing is ever written to the save file.
    /// </summary>
    internal sealed class RolledValuables
    {
        private readonly HashSet<int> ids = new HashSet<int>();

        internal int Count => ids.Count;

        /// <summary>
        /// True the first time a valuable id is offered, and remembers it: the piece can
        /// reach the charm on several clients and on later discoveries.
        /// </summary>
        internal bool TryClaim(int id)
        {
            // HashSet.Add returns false for an id already present, so a repeat is refused without
            // a separate lookup.
            return ids.Add(id);
        }

        internal void Clear()
        {
            ids.Clear();
        }
    }

    internal static class LuckyCatchText
    {
        internal static string Describe(float chancePercent, float wearPercent)
        {
            string description =
                Number(chancePercent) + "% chance to duplicate valuables you find first.";
            // Example: chance 20 and wear 50 read "20% chance to duplicate valuables you find
            // first. The fish pays 50% of their value."; wear 0 drops the second sentence, and a
            // wear of exactly 100 reads "pays their value".
            if (wearPercent <= 0f)
            {
                return description;
            }
            if (wearPercent != 100f)
            {
                return description + " The fish pays " + Number(wearPercent) + "% of their value.";
            }
            return description + " The fish pays their value.";
        }

        private static string Number(float value)
        {
            // The invariant culture and "0.##" print at most two decimals with a dot, so 12.5
            // prints as 12.5 and 20 as 20.
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}

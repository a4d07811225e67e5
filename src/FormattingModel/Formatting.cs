using System;

namespace FenveNor.FormattingModel
{

    /// <summary>
    /// Has no access modifier, so it is internal to its assembly.
    /// </summary>
    class Formatting
    {
        /// <summary>
        /// Used to round double values to the nearest integer.
        /// </summary>

        public static double RoundToOne(double d)
        {
            // Rounds halves away from zero: 2.5 gives 3 and -2.5 gives -3.
            double sign = d < 0 ? -1 : 1;

            d = Math.Abs(d) + .5; // convert to positive double and round up
            // The cast truncates toward zero, so adding .5 first gives rounding: 2.4 + .5 = 2.9
            // gives 2.
            d = (long) d;			// truncate to long
            d *= sign;				// reapply sign

            return d;
        }

        /// <summary>
        /// Rounds a double value to the nearest 0.5 value.
        /// </summary>
        public static double RoundToPointFive(double d)
        {
            // Fractions below .25 drop, from .25 to below .75 become .5, and the rest round up. 2.2
            // gives 2, 2.3 and 2.7 give 2.5, 2.8 gives 3, and -2.8 gives -3.
            double sign = d < 0 ? -1 : 1;		// determine sign

            d = Math.Abs(d);					// convert to positive
            double whole  = (long) d;			// truncate to whole part

            double frac = d - whole;		// extract fractional part 0.0 - 0.9
            if (frac < 0.25)
            {
                frac = 0;
            }
            else if (frac < 0.75)
            {
                frac = 0.5;
            }

            if (frac >= 0.75)
            {
                whole++;
                frac = 0;
            }

            d = (whole + frac) * sign;		// remerge and reapply sign

            return d;
        }

        /// <summary>
        /// Rounds a double value to the nearest 0.1 value.
        /// </summary>
        /// <param name="d"> The valueto round.</param>
        /// <returns>The rounded value.</returns>
        public static double RoundToPointOne(double d)
        {
            double sign = d < 0 ? -1 : 1;

            // Example: 1.25 * 10 + .5 = 13, truncated to 13 and divided back to 1.3.
            d = Math.Abs(d) * 10 + .5; // convert to positive double and round up
            d = (long)d;               // truncate to long
            d = d / 10;                // divide back to 1 decimal places
            d *= sign;				 // reapply sign

            return d;
        }

        /// <summary>
        /// Rounds a double value to the nearest 0.01 value. ie 2 DP
        /// </summary>
        /// <param name="d"> The value to round.</param>
        /// <returns>The rounded value.</returns>
        public static double RoundToPointZeroOne(double d)
        {
             double sign = d < 0 ? -1 : 1;

            // Example: 3.125 * 100 + .5 = 313, divided back to 3.13. Negative values round by
            // magnitude and then take their sign back.
            d = Math.Abs(d) * 100 + .5; // convert to positive double and round up
            d = (long)d;				// truncate to long
            d = d / 100;				// divide back to 2 decimal places
            d *= sign;					// reapply sign

            return d;
        }
    }
}

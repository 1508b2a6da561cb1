/*
 * Turns each address-invalidity reason into a short lowercase message string, with a generic
 * fallback text.
 */
using System;

namespace FennoVex.elements
{
    public static class InvalidAddress {
        /// <summary>
        /// Explicit values 0 to 3 fix the number behind each reason.
        /// </summary>
        public enum InvalidReasons { AddressConflict = 0, NoPredecessor = 1, PredecessorInvalid = 2, AddressTooHigh=3 }
        public static String GetString(InvalidReasons reason) {
            switch (reason) {
                case InvalidReasons.AddressConflict:
                    return "address conflict";
                case InvalidReasons.AddressTooHigh:
                    return "relative address too high";
                case InvalidReasons.NoPredecessor:
                    return "no predecessor";
                case InvalidReasons.PredecessorInvalid:
                    return "predecessor has invalid address";
                // Reached only for numbers outside the four named reasons, e.g. (InvalidReasons)7.
                default:
                    return "invalid address";
            }
        }
    }
}

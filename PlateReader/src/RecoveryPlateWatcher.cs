using System;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    public class RecoveryPlateWatcher : IRecoveryPlateWatcher
    {
        public string RecoveryPlateNumber { get; set; }

        public event Action RecoveryPlateReceived;

        public void OnPlateRead(string plateNumber)
        {
            var recoveryPlateNumber = RecoveryPlateNumber;
            if (recoveryPlateNumber == null || plateNumber == null)
            {
                return;
            }

            if (AreMatchingWithAtMostOneDifference(recoveryPlateNumber, plateNumber))
            {
                RecoveryPlateReceived?.Invoke();
            }
        }

        /// returns true if the two strings equals or if there are one missing or inserted or substituted character
        private static bool AreMatchingWithAtMostOneDifference(string s1, string s2)
        {
            if (s1 == s2)
                return true;
            if (s1.Length == s2.Length)
                return AreMatchingWithOnlyOneSubstitution(s1, s2);
            if (s1.Length == s2.Length + 1)
                return AreMatchingWithOnlyOneInsertion(s2, s1);
            return (s2.Length == s1.Length + 1) && AreMatchingWithOnlyOneInsertion(s1, s2);
        }

        private static bool AreMatchingWithOnlyOneInsertion(string smallString, string longString)
        {
            var nbErrors = 0;
            var iLong = 0;
            var iSmall = 0;
            while (iLong < longString.Length)
            {
                // if (the compared characters are equal) then (we move to next character) else (we assume that it comes from an insertion, we skip the character in the long string and we count an error)
                if (iSmall < smallString.Length && longString[iLong] == smallString[iSmall])
                {
                    iSmall++;
                }
                else
                {
                    nbErrors++;
                }

                iLong++;
            }

            return nbErrors <= 1;
        }

        private static bool AreMatchingWithOnlyOneSubstitution(string s1, string s2)
        {
            var nbErrors = 0;
            for (var i = 0; i < s1.Length; ++i)
            {
                if (s1[i] != s2[i])
                {
                    ++nbErrors;
                    if (nbErrors > 1)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}

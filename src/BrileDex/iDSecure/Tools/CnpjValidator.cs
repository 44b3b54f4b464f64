/*
 * Checks Brazilian CNPJ numbers. Input is stripped of separators and uppercased, and must be
 * twelve uppercase letters or digits followed by two digits. Both trailing check digits must then
 * match the mod-11 digits computed from the weighted characters before them.
 */
using System;
using System.Text.RegularExpressions;

namespace BrileDex.iDSecure.Tools
{
    public static class CnpjValidator
    {
        private static readonly Regex CnpjRegex = new Regex(@"^[A-Z0-9]{12}[0-9]{2}$", RegexOptions.Compiled);
        private static readonly int[] FirstDigitWeights = { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
        private static readonly int[] SecondDigitWeights = { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };

        public static string Normalize(string cnpj)
        {
            if (cnpj == null)
            {
                return null;
            }
            return Regex.Replace(cnpj, "[\\s./-]", "").ToUpperInvariant();
        }

        public static bool IsValid(string cnpj)
        {
            // Normalize passes null through, so a null input fails on the empty check below.
            cnpj = Normalize(cnpj);
            if (string.IsNullOrEmpty(cnpj) || !CnpjRegex.IsMatch(cnpj))
            {
                return false;
            }

            int firstDigit = CalculateDigit(cnpj, FirstDigitWeights);
            // A letter counts as its character code minus 48, so 'A' weighs in as 17.
            if (firstDigit != cnpj[12] - '0')
            {
                return false;
            }

            int secondDigit = CalculateDigit(cnpj, SecondDigitWeights);
            return secondDigit == cnpj[13] - '0';
        }

        /// <summary>
        /// For example, a weighted sum of 102 leaves remainder 3, which gives digit 8. Remainders 0
        /// and 1 give 0.
        /// </summary>
        private static int CalculateDigit(string cnpj, int[] weights)
        {
            int sum = 0;
            for (int i = 0; i < weights.Length; i++)
            {
                sum += (cnpj[i] - '0') * weights[i];
            }

            int remainder = sum % 11;
            return remainder < 2 ? 0 : 11 - remainder;
        }
    }
}

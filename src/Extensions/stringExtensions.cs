/*
 * Small string helpers that pick one field out of a delimited string, count occurrences of a
 * substring and reverse characters; SID uses Extract to read text SID fields and Reverse to find
 * the last dash.
 */
using System;
using System.Runtime.InteropServices;

namespace Extensions
{
    [ComVisible(false)]
    [ClassInterface(ClassInterfaceType.None)]
    public static class stringExtensions
    {
        public static string Extract(this string str, string delimiter, int index)
        {
            string[] Token = { delimiter };
            // StringSplitOptions.None keeps empty fields, so field positions stay stable:
            // "S-1-5-32".Extract("-", 2) gives "5", and an index outside the split, such as 9,
            // gives an empty string instead of throwing.
            string[] result = str.Split(Token, StringSplitOptions.None);

            string Value = string.Empty;
            if (index >= 0 && index < result.Length)
            {
                Value = result[index];
            }

            return Value;
        }

        public static string Extract(this string str, string[] delimiters, int index)
        {
            string[] result = str.Split(delimiters, StringSplitOptions.None);

            string Value = string.Empty;
            if (index >= 0 && index < result.Length)
            {
                Value = result[index];
            }

            return Value;
        }

        public static int CharacterCount(this string str, string substring)
        {
            // Each removal shortens the string by the substring's length, so "a--b--c" with "--"
            // gives (7 - 3) / 2 = 2 non-overlapping matches.
            return ((str.Length - str.Replace(substring, "").Length) / substring.Length);
        }


        public static string Reverse(this string str)
        {
            char[] chars = str.ToCharArray();//get chars
            Array.Reverse(chars);//reverse chars
            return new String(chars);//return new string
        }
    }
}

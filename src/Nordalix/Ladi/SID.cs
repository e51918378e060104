/*
 * Converts Windows security identifiers between the text form S-R-A-S1-...-Sn and the binary
 * layout. That layout is a revision byte, a sub-authority count byte, a six-byte big-endian
 * authority, then four-byte little-endian sub-authorities. Instances hold a normalised text SID
 * and convert it on each call. The static helpers also produce the escaped byte string for LDAP
 * filters and read or replace the last sub-authority as a primary group ID.
 */
using System;
using System.Runtime.InteropServices;
using Extensions;
using System.Text;
namespace Nordalix.Ladi
{
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    [ComVisibleAttribute(false)]
    public class SID
    {
        private string _data = string.Empty;

        public SID(string SID)
        {
            // Doubled dashes are collapsed to one, both here and before each text conversion.
            _data = SID.Replace("--", "-");
        }

        public SID(byte[] SID)
        {
            _data = ConvertSIDBinary2Text(SID).Replace("--", "-");
        }

        public static string ConvertSIDBinary2Text(byte[] binarySID)
        {
            string textSID = "S-" + Convert.ToInt32(binarySID[0]).ToString();

            byte[] tempBytes = new byte[8];
            // The six authority bytes at offsets 2 to 7 go into the top of an eight-byte buffer;
            // reversing turns big-endian into the little-endian order that ToInt64 reads.
            Array.Copy(binarySID, 2, tempBytes, 2, 6);
            Array.Reverse(tempBytes);

            textSID = textSID + "-" + BitConverter.ToInt64(tempBytes, 0).ToString();

            tempBytes = new byte[4];

            // The number of sub-authorities comes from the array length, not from byte 1: a
            // 12-byte array has upper bound 11, so only offset 8 is read.
            for (int v = 0; 8 + v * 4 <= binarySID.GetUpperBound(0); v++)
            {
                Array.Copy(binarySID, 8 + v * 4, tempBytes, 0, 4);
                textSID = textSID + "-" + BitConverter.ToUInt32(tempBytes, 0).ToString();
            }

            return textSID;
        }

        public static byte[] ConvertSIDText2Binary(string textSID)
        {
            byte[] sidBytes = null;

            textSID = textSID.Replace("--", "-");

            //count the dashes

            int dashCount = textSID.Length - textSID.Replace("-", "").Length;

            // Two dashes, as in S-1-5, mean no sub-authorities. Otherwise each dash after the
            // second adds one four-byte sub-authority, so S-1-5-32-545, with four dashes, gets 16
            // bytes.
            if (dashCount == 2)
            {
                sidBytes = new byte[8];
            }
            else if (dashCount == 3)
            {
                sidBytes = new byte[12];
            }
            else
            {
                sidBytes = new byte[12 + ((dashCount - 3) * 4)];
            }

            byte[] tempBytes;

            tempBytes = BitConverter.GetBytes(Convert.ToInt32(textSID.Extract("-", 1)));
            sidBytes[0] = tempBytes[0];

            tempBytes = BitConverter.GetBytes(dashCount - 2);
            sidBytes[1] = tempBytes[0];

            tempBytes = BitConverter.GetBytes(Convert.ToInt64(textSID.Extract("-", 2)));
            // Reversed, the eight little-endian bytes become big-endian, and indices 2 to 7 then
            // hold the low six bytes of the authority.
            Array.Reverse(tempBytes);

            for (int i = 2; i < 8; i++)
            {
                sidBytes[i] = tempBytes[i];

            }

            for (int i = 1; i <= (dashCount - 2); i++)
            {
                tempBytes = BitConverter.GetBytes(Convert.ToUInt32(textSID.Extract("-", i + 2)));
                // Sub-authority i lands at offset 4 + 4i, so the first starts at 8; for
                // S-1-5-32-545, 32 goes to offset 8 and 545 to offset 12.
                tempBytes.CopyTo(sidBytes, 4 + (i * 4));
            }

            return sidBytes;
        }

        public static string ConvertSIDText2BinaryForLDAP(string textSID)
        {
            // BitConverter.ToString gives hex pairs joined by dashes, such as 01-02. Swapping the
            // dashes for backslashes and adding a leading one yields \01\02, the escaped byte form
            // an LDAP filter accepts.
            return @"\" + (BitConverter.ToString(ConvertSIDText2Binary(textSID))).Replace(@"-", @"\");
        }

        public static Int32 ConvertSIDText2PrimaryGroupID(string textSID)
        {
            byte[] binarySID = ConvertSIDText2Binary(textSID);

            // The last four bytes are the final sub-authority, so S-1-5-32-545 gives 545.
            return BitConverter.ToInt32(binarySID, (binarySID.GetLength(0) - 4));
        }

        public static string ConvertPrimaryGroupID2SIDText(string textSID, Int32 primaryGroupID)
        {
            // Reversing locates the last dash. For S-1-5-21-7-8-9-1104 the reversed string starts
            // 4011-, so IndexOf gives 4, and the kept prefix ends with that dash, ready for the
            // new ID.
            string extSidText = textSID.Substring(0, textSID.Length - textSID.Reverse().IndexOf('-'));

            if ((primaryGroupID & 0x8000000) != 0)
            {
                Int32 extension = (primaryGroupID & 0x8000000);
                extension += 29;

                return extSidText + extension.ToString();
            }

            return extSidText + primaryGroupID.ToString();
        }

		public byte[] ToBinary()
		{
			return ConvertSIDText2Binary(_data);
		}

		public string ToBinaryForLDAP()
		{
			return ConvertSIDText2BinaryForLDAP(_data);
		}

		public Int32 ToPrimaryGroupID()
		{
			return ConvertSIDText2PrimaryGroupID(_data);
		}

        public override string ToString()
        {
            return _data;
        }
    }
}

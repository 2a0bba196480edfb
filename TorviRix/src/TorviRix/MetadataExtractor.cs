/*
 * Pulls Base64 payloads out of metadata XML text, and cuts the rule section out of a binary
 * configuration block. Both methods return null instead of throwing when the input does not fit.
 */
using System;
using System.Text;
using VideoOS.Platform;

namespace TorviRix
{
    public class MetadataExtractor
    {
        public static byte[] GetVCData(string origData)
        {
            try
            {
                string tag = "OriginalData";
                int start = origData.IndexOf("<" + tag + ">");
                int end = origData.IndexOf("</" + tag + ">");
                // The extra 2 covers the angle brackets, so start plus tagLength is the first
                // character of the content.
                int tagLength = tag.Length + 2;
                // The second tag is tried only when the first lacks either its opening or its
                // closing tag, and only the first occurrence of each tag is used.
                if (start == -1 || end == -1)
                {
                    tag = "IxdalinOrigData";
                    start = origData.IndexOf("<" + tag + ">");
                    end = origData.IndexOf("</" + tag + ">");
                    tagLength = tag.Length + 2;
                }
                if (start != -1 && end != -1)
                    return Convert.FromBase64String(origData.Substring(start + tagLength, end - (start + tagLength)));
            }

            catch (Exception ex)
            {
                EnvironmentManager.Instance.Log(true, "Ixdalin metadata", "Cannot extract metadata " + ex);
                return null;
            }
			return null;
        }

        // Get the Ixdalin camera side configuration without the header, eventually
        public static byte[] GetRuleConfig(byte[] vcaConfig)
        {
            try
            {
                ushort temp = BitConverter.ToUInt16(vcaConfig, 6);
                // Bytes 6–7 hold a big-endian length, and the swap turns the little-endian read
                // into it; bytes 0x00,0x10 read as 0x1000 and swap to 16.
                ushort sizeofVCA = (ushort)(((temp & 0xFF) << 8) | ((temp & 0xFF00) >> 8));
                ushort size1 = BitConverter.ToUInt16(vcaConfig, 8 + sizeofVCA + 2);
                ushort len1 = (ushort)(((size1 & 0xFF) << 8) | ((size1 & 0xFF00) >> 8));
                // With sizeofVCA 16, the second length is read at offset 26. The stored length
                // includes the one byte skipped after that field, so copying starts at 29 with one
                // byte fewer. A stored length of 0 wraps to 65535 here and ends in the catch.
                len1--;
                byte[] VCAConfigData = new byte[len1];
                Array.ConstrainedCopy(vcaConfig, 8 + sizeofVCA + 2 + 2 + 1, VCAConfigData, 0, len1);
                return VCAConfigData;
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}

// Replacement of the z-base-32 encoder the program used (not available): z-base-32 as its public
// specification defines it. The bits are taken most significant first in groups of five, each
// group names one character of the alphabet, the last group is filled up with zero bits, and no
// padding characters are added; six bytes give ten characters.
namespace System.Text {
    public class ZBase32Encoder {
        private const string Alphabet = "ybndrfg8ejkmcpqxot1uwisza345h769";

        public string Encode(byte[] data) {
            StringBuilder result = new StringBuilder((data.Length * 8 + 4) / 5);
            int bits = 0;
            int bitCount = 0;
            foreach (byte b in data) {
                bits = (bits << 8) | b;
                bitCount += 8;
                while (bitCount >= 5) {
                    bitCount -= 5;
                    result.Append(Alphabet[(bits >> bitCount) & 31]);
                }
                bits &= (1 << bitCount) - 1;
            }
            if (bitCount > 0) {
                result.Append(Alphabet[(bits << (5 - bitCount)) & 31]);
            }
            return result.ToString();
        }
    }
}

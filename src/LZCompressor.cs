/*
 * Compresses a byte array greedily. At each position it searches the preceding 256 bytes for the
 * longest match. A match longer than three bytes becomes the marker 15, the length, and the low
 * byte of the match position; shorter matches are copied as literals. The output is trimmed to the
 * bytes written.
 */
namespace XVIDTOOL {
    internal static class LZCompressor {
        public static byte[] Compress(byte[] input) {
            // The worst case is every byte being a literal 15, which takes two bytes each; empty
            // input returns an empty array.
            byte[] output = new byte[input.Length * 2];
            int opos = 0;
            int wstart = 0;
            int i;
            for(i = 0;i < input.Length;i++) {
                // The window spans at most 256 consecutive positions, so the low byte written for
                // matchPos is distinct within it.
                if(i > 256) {
                    wstart = i - 256;
                }
                int matchLength = 0;
                int matchPos = 0;
                int j;
                int k;
                int l;
                for(j = wstart;j < i;j++) {
                    if(input[j] == input[i]) {
                        k = 0;
                        l = i;
                        // A match may run past i into bytes it is itself matching, so six equal
                        // bytes give one literal and then a reference of length five.
                        for(int z = j;l < input.Length;l++) {
                            if(input[z] != input[l]) {
                                break;
                            } else {
                                k++;
                            }
                            z++;
                        }
                        if(k > matchLength) {
                            matchLength = k;
                            matchPos = j;
                        }
                    }
                }
                if(matchLength > 255) {
                    matchLength = 255;
                }
                // Only matches of four or more bytes become a reference, since a reference costs
                // three bytes; shorter ones are copied as they are, except that a literal 15 is
                // written as 15, 0, since no reference has length zero.
                if(matchLength > 3) {
                    output[opos++] = 15;
                    output[opos++] = (byte)matchLength;
                    output[opos++] = (byte)(matchPos & 0xFF);
                    // This skips the covered bytes, and the loop's own increment supplies the last
                    // one.
                    i += matchLength - 1;
                } else {
                    output[opos++] = input[i];
                    if(input[i] == 15) {
                        output[opos++] = 0;
                    }
                }
            }
            byte[] final = new byte[opos];
            for(int h = 0;h < opos;h++) {
                final[h] = output[h];
            }
            return final;
        }
    }
}

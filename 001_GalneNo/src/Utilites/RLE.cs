/*
 * Compresses bytes with run-length encoding that uses an escape marker, chosen as the least
 * frequent byte value and written as the first output byte. After the marker byte, a plain byte
 * stands for itself. An escape marker is followed either by 0 to 2, meaning 1 to 3 copies of the
 * marker itself, or by a stored length of 3 or more and then the repeated symbol. The encode
 * helpers write at a shared output position they advance, and the caller must size the output
 * array.
 */
namespace GalneNo.Utilites
{
    public static class RLE
    {
        /// <summary>
        /// Runs of up to three non-marker bytes are cheaper as plain copies. Longer runs store
        /// count minus 1 in one byte, or in two bytes from 128 upward with the top bit of the first
        /// byte flagging the long form. A run of 300 stores 299 as 129, 43, then the symbol.
        /// </summary>
        public static void encodeRepetition(byte[] output, ref uint outputPosition, byte marker, byte symbol, uint count)
        {
            uint position = outputPosition;

            if (count <= 3)
            {
                if (symbol == marker)
                {
                    output[position++] = marker;
                    output[position++] = (byte)(count - 1);
                }
                else
                {
                    for (uint i = 0; i < count; i++)
                    {
                        output[position++] = symbol;
                    }
                }
            }
            else
            {
                output[position++] = marker;
                count--;
                if (count >= 128) // 7+ bits
                {
                    output[position++] = (byte)(count >> 8 | 128);
                }
                output[position++] = (byte)(count & 255);
                output[position++] = symbol;
            }

            outputPosition = position;
        }

        public static void encodeNonRepetition(byte[] output, ref uint outputPosition, byte marker, byte symbol)
        {
            uint position = outputPosition;

            if (symbol == marker)
            {
                output[position++] = marker;
                output[position++] = 0;
            }
            else
            {
                output[position++] = symbol;
            }

            outputPosition = position;
        }

        public static int Compress(byte[] input, ref byte[] output, uint inputSize)
        {
            byte symbolA, symbolB, marker;
            uint i, outputPos, pos, n;
            uint[] occurrences = new uint[256];

            // Empty input returns 0 without writing anything, not even the marker.
            if (inputSize < 1)
                return 0;

            // Подсчет встречаемости символов
            for (i = 0; i < 256; i++)
                occurrences[i] = 0;
            for (i = 0; i < inputSize; i++)
                occurrences[input[i]]++;

            // Поиск наименее встречаемого символа
            marker = 0;
            // Strict less-than keeps the lowest byte value among ties, and any byte absent from
            // the input wins, so no escapes are then needed.
            for (i = 1; i < 256; i++)
                if (occurrences[i] < occurrences[marker])
                    marker = (byte)i;

            // Первый элемент - маркер RLE
            output[0] = marker;
            outputPos = 1;

            symbolA = input[0];
            pos = 1;
            n = 1;

            if (inputSize >= 2)
            {
                symbolB = input[pos++];
                n = 2;

                do
                {
                    if (symbolA == symbolB)
                    {
                        // Extends the run while bytes match, up to 32768, the most the 15-bit
                        // stored length can hold. Each pass also counts the byte just read, so
                        // when a different byte ends the run, n is one more than the run length.
                        for (; pos < inputSize && (symbolA == symbolB && n < 32768); n++)
                        {
                            symbolB = input[pos++];
                        }

                        if (symbolA == symbolB)
                        {
                            encodeRepetition(output, ref outputPos, marker, symbolA, n);
                            if (pos < inputSize)
                            {
                                symbolA = input[pos++];
                                n = 1;
                            }
                            else
                            {
                                // n = 0 marks that nothing is pending, which ends the loop and
                                // skips the final literal.
                                n = 0;
                            }
                        }
                        else
                        {
                            encodeRepetition(output, ref outputPos, marker, symbolA, n - 1);
                            symbolA = symbolB;
                            n = 1;
                        }
                    }
                    else
                    {
                        encodeNonRepetition(output, ref outputPos, marker, symbolA);
                        symbolA = symbolB;
                        n = 1;
                    }

                    if (pos < inputSize)
                    {
                        symbolB = input[pos++];
                        n = 2;
                    }

                } while (pos < inputSize || n >= 2);
            }

            if (n == 1)
            {
                encodeNonRepetition(output, ref outputPos, marker, symbolA);
            }

            return (int)outputPos;
        }
    }
}

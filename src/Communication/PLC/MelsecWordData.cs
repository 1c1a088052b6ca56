/*
 * Holds a block of 16-bit PLC words and shows it as ASCII text, a 32-bit integer, a float or a
 * double, converting between the word list and each typed view when asked. Each typed getter
 * decodes from the current word list once and caches the result in its own field. Each setter
 * clears every cache through ClearData and rebuilds the word list from the new value. The number
 * of words comes from Points, so Points must be set (or a word list assigned) before any typed
 * setter, or the rebuilt list is empty. Byte order inside a word follows BitConverter, which is
 * the machine's order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Calmefen.Common.Communication.PLC
{
    public class MelsecWordData
    {
        /// <summary>
        /// Source for every typed view; each typed setter replaces it with a new list.
        /// </summary>
        private IList<ushort> _WordDataList;
        private string _StringData;
        /// <summary>
        /// The numeric caches are boxed in object fields so that null can mean not yet decoded for
        /// value types.
        /// </summary>
        private object _IntegerData;
        private object _FloatData;
        private object _DoubleData;

        /// <summary>
        /// When true, the second byte of each word is taken as the first character, swapping each
        /// character pair in StringData.
        /// </summary>
        public bool IsReverseAsciiByteOrder { get; set; }

        /// <summary>
        /// Number of words a typed setter writes; longer values are cut, and shorter ones are
        /// padded with spaces (text) or zero words (numbers).
        /// </summary>
        public int Points { get; set; }

        public IList<ushort> WordDataList
        {
            get
            {
                return _WordDataList;
            }
            set
            {
                // ClearData runs first so that no cache from the old data survives; Points then
                // follows the new list's length.
                ClearData();
                _WordDataList = value;
                Points = _WordDataList.Count;
            }
        }

        private void ClearData()
        {
            _WordDataList = null;
            _StringData = null;
            _IntegerData = null;
            _FloatData = null;
            _DoubleData = null;
        }

        public string StringData
        {
            get
            {
                if (_StringData != null)
                    return _StringData;

                var sb = new StringBuilder();
                foreach (var word in _WordDataList)
                {
                    // BitConverter gives the word's bytes in machine order; on a little-endian
                    // host the low byte comes first, so word 0x4241 reads as AB, or BA when
                    // reversed.
                    byte[] bytes = BitConverter.GetBytes(word);

                    if (IsReverseAsciiByteOrder)
                    {
                        sb.Append(Encoding.ASCII.GetString(bytes, 1, 1));
                        sb.Append(Encoding.ASCII.GetString(bytes, 0, 1));
                    }
                    else
                    {
                        sb.Append(Encoding.ASCII.GetString(bytes, 0, 1));
                        sb.Append(Encoding.ASCII.GetString(bytes, 1, 1));
                    }
                }

                // The decoded text, including any padding spaces or NUL characters from zero
                // bytes, stays cached until the next set.
                return _StringData = sb.ToString();
            }
            set
            {
                ClearData();

                _WordDataList = new List<ushort>();
                _StringData = value;

                // The text is fitted to exactly two characters per word: with Points 3, ABCD
                // becomes ABCD plus two spaces, and ABCDEFGH becomes ABCDEF.
                if (Points * 2 > _StringData.Length)
                    _StringData = _StringData.PadRight(Points * 2);
                else
                    _StringData = _StringData.Substring(0, Points * 2);

                for (int index = 0; index < Points; index++)
                {
                    if (index * 2 < _StringData.Length)
                    {
                        // Encoding.ASCII turns characters outside ASCII into '?'; each pair is
                        // packed low byte first (high first when reversed), the inverse of the
                        // getter.
                        var bytes = Encoding.ASCII.GetBytes(_StringData.Substring(index * 2, 2));

                        if (IsReverseAsciiByteOrder)
                            _WordDataList.Add((ushort)(bytes[1] + bytes[0] * 256));
                        else
                            _WordDataList.Add((ushort)(bytes[0] + bytes[1] * 256));
                    }
                    else
                        _WordDataList.Add(0);
                }
            }
        }

        public int IntegerData
        {
            get
            {
                if (_IntegerData == null)
                {
                    // Word 0 is the low half and word 1 the high half: {1, 2} gives 1 + 2*65536 =
                    // 131073; a high word of 0x8000 or more wraps to a negative int in the default
                    // unchecked context.
                    if (_WordDataList.Count >= 2)
                        _IntegerData = _WordDataList[0] + _WordDataList[1] * 65536;
                    else if (_WordDataList.Count >= 1)
                        _IntegerData = (int)_WordDataList[0];
                    else
                        _IntegerData = 0;
                }

                return (int)_IntegerData;
            }
            set
            {
                ClearData();

                _WordDataList = new List<ushort>();
                _IntegerData = value;

                // Each word takes two bytes of the int in BitConverter order; with Points 1 only
                // the low word is written, though the cached value keeps all 32 bits, and words
                // after the second are zero.
                var bytes = BitConverter.GetBytes(value);

                for (int index = 0; index < Points; index++)
                {
                    if (index < 2)
                        _WordDataList.Add(BitConverter.ToUInt16(bytes, index * 2));
                    else
                        _WordDataList.Add(0);
                }
            }
        }

        public Int16 IntegerData16
        {
            get
            {
                // The truncating cast keeps only the low 16 bits of IntegerData.
                return (Int16)IntegerData;
            }
            set
            {
                // The short is sign-extended, so -1 is stored as words 0xFFFF, 0xFFFF when Points
                // is 2.
                IntegerData = value;
            }
        }

        public UInt16 UIntegerData16
        {
            get
            {
                return (UInt16)IntegerData;
            }
            set
            {
                // The ushort is zero-extended, so 65535 is stored as words 0xFFFF, 0x0000 when
                // Points is 2.
                IntegerData = value;
            }
        }

        public UInt32 UIntegerData
        {
            get
            {
                return (uint)IntegerData;
            }
            set
            {
                // The cast keeps the bits: 4294967295 is stored as int -1, and the getter casts it
                // back.
                IntegerData = (int)value;
            }
        }

        public float FloatData
        {
            get
            {
                if (_FloatData == null)
                {
                    // The first two words, in list order, form the four bytes of an IEEE single;
                    // fewer than two words decode as 0.
                    if (_WordDataList.Count >= 2)
                    {
                        var bytes = new byte[4];
                        for (int i = 0; i < 2; i++)
                        {
                            var wordBytes = BitConverter.GetBytes(_WordDataList[i]);
                            Array.Copy(wordBytes, 0, bytes, i * 2, 2);
                        }

                        _FloatData = BitConverter.ToSingle(bytes, 0);
                    }
                    else
                        _FloatData = 0.0F;
                }

                return (float)_FloatData;
            }
            set
            {
                ClearData();

                _WordDataList = new List<ushort>();
                _FloatData = value;

                var bytes = BitConverter.GetBytes(value);

                for (int index = 0; index < Points; index++)
                {
                    if (index < 2)
                        _WordDataList.Add(BitConverter.ToUInt16(bytes, index * 2));
                    else
                        _WordDataList.Add(0);
                }
            }
        }

        public double DoubleData
        {
            get
            {
                if (_DoubleData == null)
                {
                    // Four words, in list order, form the eight bytes of the double; fewer than
                    // four decode as 0.0.
                    if (_WordDataList.Count >= 4)
                    {
                        var bytes = new byte[8];
                        for (int i = 0; i < 4; i++)
                        {
                            var wordBytes = BitConverter.GetBytes(_WordDataList[i]);
                            Array.Copy(wordBytes, 0, bytes, i * 2, 2);
                        }

                        _DoubleData = BitConverter.ToDouble(bytes, 0);
                    }
                    else
                        _DoubleData = 0.0;
                }

                return (double)_DoubleData;
            }
            set
            {
                ClearData();

                _WordDataList = new List<ushort>();
                _DoubleData = value;

                var bytes = BitConverter.GetBytes(value);

                for (int index = 0; index < Points; index++)
                {
                    // Words 0 to 3 carry the double's bytes; any further words up to Points are
                    // zero.
                    if (index < 4)
                        _WordDataList.Add(BitConverter.ToUInt16(bytes, index * 2));
                    else
                        _WordDataList.Add(0);
                }
            }
        }
    }
}

using System;

namespace SWModules
{
    public static class Utils
    {
        private static readonly DateTime epoch = new DateTime(1970, 1, 1);

        /// <summary>
        /// Puts field n (counted from 0) of the record into field, as an array of exactly that
        /// field's bytes, and returns its length. Returns 0, with field empty, when the record has no
        /// field n.
        /// </summary>
        public static int getField(byte[] record, byte delimiter, int n, ref byte[] field)
        {
            int start = 0;
            for (int i = 0; i < n; i++)
            {
                start = Array.IndexOf(record, delimiter, start) + 1;
                if (start == 0)
                {
                    field = new byte[0];
                    return 0;
                }
            }
            int end = Array.IndexOf(record, delimiter, start);
            if (end < 0) end = record.Length;
            field = new byte[end - start];
            Array.Copy(record, start, field, 0, field.Length);
            return field.Length;
        }

        /// <summary>
        /// True when the count bytes from each offset are equal; false when either array is too
        /// short.
        /// </summary>
        public static bool CompareArray(byte[] a, int aOffset, byte[] b, int bOffset, int count)
        {
            if (a.Length < aOffset + count || b.Length < bOffset + count) return false;
            for (int i = 0; i < count; i++)
                if (a[aOffset + i] != b[bOffset + i]) return false;
            return true;
        }

        public static uint dateTimeToPosixTime(DateTime time)
        {
            return (uint) (time - epoch).TotalSeconds;
        }

        public static uint SecondsSinceEpoch
        {
            get { return dateTimeToPosixTime(DateTime.Now); }
        }
    }
}

/*
 * Read-only list of data source names with a default position; Entries and DefaultIndexValue are
 * filled from inside the assembly.
 */
using System;
using System.Collections;

namespace ImageGear.TWAIN
{
    public class ImGearDataSources
    {
        internal int DefaultIndexValue = 0;
        internal ArrayList Entries = new ArrayList();
        public ImGearDataSources()
        {
        }
        /// <summary>
        /// The default index is returned as stored and is not checked against Count; with no
        /// entries it still reads 0.
        /// </summary>
        public Int32 DefaultIndex {
            get {
                return DefaultIndexValue;
            }
        }
        public Int32 Count {
            get {
                return Entries.Count;
            }
        }
        public String this[int index] {
            get {
                // Entries is untyped, so each element is cast to String; an index outside 0 to
                // Count - 1 makes ArrayList throw ArgumentOutOfRangeException.
                return (String)Entries[index];
            }
        }
    }
}

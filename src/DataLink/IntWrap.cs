/*
 * Wraps one int so it can pass through a DataLink using the Serializeable Read/Write pair, with
 * static helpers for single values.
 */
namespace CYRIVO.DataGate.DataLink
{
    class IntWrap : Serializeable
    {
        internal IntWrap() : this(0) { }
        internal IntWrap(int val) { Value = val; }
        internal int Value { get; private set; }

        public void Read(DataLink dataLink) { Value = dataLink.GetLong(); }
        public void Write(DataLink dataLink) { dataLink.PutLong(Value); }

        internal static void Put(DataLink dl, int intVal) { new IntWrap(intVal).Write(dl); }
        /// <summary>
        /// Builds a zero-valued wrapper, fills it from the link and returns only the int, so
        /// callers never hold an IntWrap.
        /// </summary>
        internal static int Get(DataLink dl)              
        { 
            IntWrap wrapper = new IntWrap(); 
            wrapper.Read(dl); 
            return wrapper.Value; 
        }
    }
}

/*
 * A growable byte buffer that writes and reads primitives, strings and jagged arrays up to three
 * levels deep, in sequence, plus a reflection-based encoder and decoder for whole object graphs.
 * Writes go through the private Add methods, which grow Buffer by doubling and advance Pos and
 * Length. Reads go through OffsetPos, which hands back the current Pos and moves it past the
 * value. Writer and reader must agree on FloatPrecision, ArrayHeadByteLength and
 * StrHeadByteLength, and values must be read back in the order they were written. Encode and
 * Decode walk a type's shape recursively: integers are tagged with their width, collections are
 * counted, and object fields are marked by index with a closing 255 byte. A value declared as
 * object is tagged with its type name and is only rebuilt when IsDecodableType accepts that type.
 */
namespace SyvaNex
{
    /// <summary>
    /// Pos is the one cursor shared by reads and writes, while Length counts the valid bytes and is
    /// what GetRealSizeBytes, Contact and CopyTo work from. To read back what was just written, the
    /// caller must set Pos to 0 first; FromStreamRead and Reset do this themselves.
    /// </summary>
    public class FBytes
    {
        /// <summary>
        /// byte缓冲
        /// </summary>
        public byte[] Buffer;
        /// <summary>
        /// 写入、读取的字节位置
        /// </summary>
        public int Pos;
        /// <summary>
        /// 有效buffer的长度
        /// </summary>
        public int Length { get; private set; }
        /// <summary>
        /// 浮点数精度
        /// 100=保留小数点后2位，1000=保留小数点后3位，以此类推
        /// 设置为0代表不使用精度，将以字节原生形式获取
        /// </summary>
        public uint FloatPrecision = 10000;
        /// <summary>
        /// 数组头部字节长度
        /// 字节数<=255的数组请设为1，二进制字节=1
        /// 字节数<=65535的数组请设为2，二进制字节=2
        /// 字节数<=4294967295的数组请设为4，二进制字节=4
        /// </summary>
        public int ArrayHeadByteLength = 2;
        /// <summary>
        /// 字符串头部字节长度
        /// 字节数<=255的字符串请设为1，二进制字节=1
        /// 字节数<=65535的字符串请设为2，二进制字节=2
        /// 字节数<=4294967295的字符串请设为4，二进制字节=4
        /// </summary>
        public int StrHeadByteLength = 4;
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="capacity">初始化容量(并不是实际长度),长度会按长度*2,长了都会进行扩容，可以传入合理的长度来初始化</param>
        public FBytes(int capacity = 32)
        {
            // The buffer starts at 32 bytes and doubles until it holds capacity, so capacity 100
            // gives 32, 64, then 128; a capacity of 0 or less still gives 32.
            var len= 32;
            while (len < capacity) len <<= 1;
            // Pos and Length stay 0 here; the buffer only reserves room.
            Buffer = new byte[len];
        }
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="bytes"></param>
        public FBytes(byte[] bytes) : this(bytes, 0, 0, bytes.Length) { }
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="bytes">数据</param>
        /// <param name="srcOffset">源数组，偏移开始</param>
        /// <param name="destOffset">目的数组，偏移开始</param>
        /// <param name="count">偏移数</param>
        public FBytes(byte[] bytes, int srcOffset, int destOffset, int count) : this(count + destOffset)
        {
            // Bytes before destOffset stay zero, and Pos stays 0, so reading begins at index 0 of
            // the buffer rather than at destOffset.
            System.Buffer.BlockCopy(bytes, srcOffset, Buffer, destOffset, count);
            // Length is set to count alone, not destOffset plus count.
            Length = count;
        }

        /// <summary>
        /// Doubles from the current size until it reaches to, then copies the old content over.
        /// With a 32-byte buffer, to = 33 gives 64, and to = 200 gives 64, 128, then 256. A to at
        /// or below the current size changes nothing.
        /// </summary>
        private void AllocateMore(int to = 0)
        {
            if (Buffer.Length < to)
            {
                var len = Buffer.Length << 1;
                while (len < to) len <<= 1;
                byte[] newBytes = new byte[len];
                System.Buffer.BlockCopy(Buffer, 0, newBytes, 0, Buffer.Length);
                Buffer = newBytes;
            }
        }

        /// <summary>
        /// Length is raised by one for every added byte whatever Pos is, and the buffer is grown to
        /// that Length before the byte goes to Pos. SetPosAndOffsetBuffer relies on this to bring
        /// Length back up when its gap is filled.
        /// </summary>
        private void Add(byte v) { AllocateMore(++Length); Buffer[Pos++] = v; }
        /// <summary>
        /// The same rule applies to a block: Length grows by the block size, the buffer is grown to
        /// fit, then the block is copied at Pos and Pos moves past it.
        /// </summary>
        private void Add(byte[] v) { Length += v.Length; AllocateMore(Length); System.Buffer.BlockCopy(v, 0, Buffer, Pos, v.Length); Pos += v.Length; }
        /// <summary>
        /// Only header widths 1, 2 and 4 write anything. The casts keep only the low bytes, so a
        /// length must fit the width, for example at most 65535 for width 2. Any other width writes
        /// no header at all.
        /// </summary>
        private void WriteLength(int length, int byteLength) { if (byteLength == 2) Write((ushort)length); else if (byteLength == 4) Write(length); else if (byteLength == 1) Write((byte)length); }
        /// <summary>
        /// Reads the header in the same width WriteLength used; any other width reads nothing and
        /// returns -1.
        /// </summary>
        private int ReadLength(int byteLength) { if (byteLength == 2) return ReadUShort(); else if (byteLength == 4) return ReadInt(); else if (byteLength == 1) return ReadByte(); else return -1; }
        /// <summary>
        /// Returns the index where the value starts and moves Pos past it, so each Read method
        /// indexes Buffer at the old position while the cursor is already advanced.
        /// </summary>
        private int OffsetPos(int v) { var oldPos = Pos; Pos += v; return oldPos; }

        /// <summary>
        /// 从流中读取指定的长度数据，并设置pos=0
        /// </summary>
        /// <param name="stream"></param>
        public void FromStreamRead(System.IO.Stream stream, int startPos, int count)
        {
            // Grows Buffer only if it is smaller than count; the stream data then lands in it from
            // index 0.
            AllocateMore(count);
            // Setting Position is skipped when it already matches, so a stream that can't seek
            // still works as long as it is already at startPos.
            if (stream.Position != startPos) stream.Position = startPos;
            // Read may return fewer bytes than asked, so it is called until count or the stream's end.
            int read = 0, n;
            while (read < count && (n = stream.Read(Buffer, read, count - read)) > 0) read += n;
            // Length becomes the number of bytes actually read, which is less than count if the
            // stream ended first.
            Pos = 0; Length = read;
        }

        /// <summary>
        /// 重置
        /// </summary>
        /// <param name="capacity">初始化容量(并不是实际长度),长度会按长度*2,长了都会进行扩容，可以传入合理的长度来初始化</param>
        public void Reset(int capacity = 32)
        {
            // The content is dropped by zeroing Pos and Length.
            Pos = 0; Length = 0;
            // A capacity of 0 or less keeps the old buffer and its bytes and only marks them
            // invalid. A positive capacity allocates afresh with the same 32-and-double rule as
            // the constructor.
            if (capacity > 0)
            {
                var len = 32;
                while (len < capacity) len <<= 1;
                Buffer = new byte[len];
            }
        }
        /// <summary>
        /// 获取真实大小的byte[]
        /// </summary>
        /// <returns></returns>
        public byte[] GetRealSizeBytes()
        {
            // Copies the first Length bytes, independent of where Pos is.
            byte[] bytes = new byte[Length];
            System.Buffer.BlockCopy(Buffer, 0, bytes, 0, bytes.Length);
            return bytes;
        }
        /// <summary>
        /// 根据实际内容长度，对数组进行修整
        /// </summary>
        public void Trim()
        {
            // Buffer becomes exactly Length bytes long; a later write grows it again by doubling.
            Buffer = GetRealSizeBytes();
        }
        /// <summary>
        /// 连接字节数组末尾
        /// </summary>
        /// <param name="bytes"></param>
        public void Contact(FBytes bytes)
        {
            // Appending always starts at the end of the valid bytes, whatever Pos was, and leaves
            // Pos after the appended bytes.
            Pos = Length;
            // The other buffer's valid bytes are copied out before Add grows this one, so passing
            // this instance to itself doubles its content.
            Add(bytes.GetRealSizeBytes());
        }
        /// <summary>
        /// 复制数组
        /// </summary>
        /// <param name="destBytes">目标数组</param>
        /// <param name="srcIndex">源数组,开始索引</param>
        /// <param name="destIndex">目标数组,开始索引</param>
        /// <param name="copyCount">复制的总数</param>
        public void CopyTo(FBytes destBytes, int srcIndex, int destIndex, int copyCount)
        {
            // Grows the destination to hold the copy and raises its Length only when the copy ends
            // past it: a destination Length of 10 with destIndex 8 and copyCount 5 gives 13.
            // Neither buffer's Pos is moved.
            destBytes.AllocateMore(destIndex + copyCount);
            if (destIndex + copyCount > destBytes.Length) destBytes.Length = destIndex + copyCount;
            System.Buffer.BlockCopy(Buffer, srcIndex, destBytes.Buffer, destIndex, copyCount);
        }
        /// <summary>
        /// 将新位置往后移，offset个长度
        /// </summary>
        /// <param name="newPos"></param>
        /// <param name="offset"></param>
        public void SetPosAndOffsetBuffer(int newPos, int offset)
        {
            // Opens a gap of offset bytes at newPos by shifting the bytes from newPos to Length -
            // 1 right by offset, so that new data can then be written there through the Write
            // methods.
            Pos = newPos;
            // Room for Length + offset bytes is made before the shift.
            AllocateMore(Length + offset);
            //倒叙
            for (int i = Length + offset - 1; i >= newPos + offset; i--)
            {
                // The copy runs from the end backwards so each source byte is read before the
                // shifted range overwrites it. With Length 10, newPos 4 and offset 3, bytes 4..9
                // move to 7..12. Length stays at 10, and writing the 3 gap bytes through Add
                // raises it to 13.
                Buffer[i] = Buffer[i - offset];
            }
        }



        /// <summary>
        /// 写入byte，1字节
        /// </summary>
        /// <param name="v"></param>
        public void Write(byte v) { Add(v); }
        /// <summary>
        /// 写入byte[]
        /// </summary>
        /// <param name="v"></param>
        public void Write(byte[] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (byte f in v) Write(f); }
        /// <summary>
        /// 写入byte[][]
        /// </summary>
        /// <param name="v"></param>
        public void Write(byte[][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (byte[] f in v) Write(f); }
        /// <summary>
        /// 写入byte[][][]
        /// </summary>
        /// <param name="v"></param>
        public void Write(byte[][][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (byte[][] f in v) Write(f); }


        /// <summary>
        /// 读取byte，1字节
        /// </summary>
        /// <returns></returns>
        public byte ReadByte() { return Buffer[OffsetPos(1)]; }
        /// <summary>
        /// 读取byte[]
        /// </summary>
        /// <returns></returns>
        public byte[] ReadByteArr() { byte[] arr = new byte[ReadLength(ArrayHeadByteLength)]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadByte(); return arr; }
        /// <summary>
        /// 读取byte[][]
        /// </summary>
        /// <returns></returns>
        public byte[][] ReadByteArr2() { byte[][] arr = new byte[ReadLength(ArrayHeadByteLength)][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadByteArr(); return arr; }
        /// <summary>
        /// 读取byte[][][]
        /// </summary>
        /// <returns></returns>
        public byte[][][] ReadByteArr3() { byte[][][] arr = new byte[ReadLength(ArrayHeadByteLength)][][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadByteArr2(); return arr; }

        /// <summary>
        /// 读取byte[]并赋值,arr的长度要一样
        /// </summary>
        /// <param name="arr"></param>
        /// <param name="arrayOffset">存取的偏移</param>
        public void ReadByteArr(ref byte[] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadByte(); } }
        /// <summary>
        /// 读取byte[][]并赋值,arr的长度要一样
        /// </summary>
        /// <param name="arr"></param>
        /// <param name="arrayOffset">存取的偏移</param>
        public void ReadByteArr2(ref byte[][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadByteArr(); } }
        /// <summary>
        /// 读取byte[][][]并赋值,arr的长度要一样
        /// </summary>
        /// <param name="arr"></param>
        /// <param name="arrayOffset">存取的偏移</param>
        public void ReadByteArr3(ref byte[][][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadByteArr2(); } }
        /// <summary>
        /// A bool takes one byte: 1 for true, 0 for false.
        /// </summary>
        public void Write(bool v) { Add((byte)(v ? 1 : 0)); }
        /// <summary>
        /// Every array level carries its own length header of ArrayHeadByteLength bytes before its
        /// items. With the default width 2 on a little-endian machine, bool[][] {{true},{}} becomes
        /// 02 00, 01 00, 01, 00 00.
        /// </summary>
        public void Write(bool[] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (bool f in v) Write(f); }
        public void Write(bool[][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (bool[] f in v) Write(f); }
        public void Write(bool[][][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (bool[][] f in v) Write(f); }

        /// <summary>
        /// Only the byte 1 reads as true; any other value reads as false.
        /// </summary>
        public bool ReadBool() { return ReadByte() == 1; }
        /// <summary>
        /// The header fixes the array size. A reader whose ArrayHeadByteLength differs from the
        /// writer's gets a wrong count and misreads everything after it.
        /// </summary>
        public bool[] ReadBoolArr() { bool[] arr = new bool[ReadLength(ArrayHeadByteLength)]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadBool(); return arr; }
        public bool[][] ReadBoolArr2() { bool[][] arr = new bool[ReadLength(ArrayHeadByteLength)][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadBoolArr(); return arr; }
        public bool[][][] ReadBoolArr3() { bool[][][] arr = new bool[ReadLength(ArrayHeadByteLength)][][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadBoolArr2(); return arr; }

        /// <summary>
        /// The ref overloads fill the given array in place, starting at arrayOffset, and never
        /// resize it. It must have at least arrayOffset plus the read count elements, or the
        /// indexer throws.
        /// </summary>
        public void ReadBoolArr(ref bool[] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadBool(); } }
        public void ReadBoolArr2(ref bool[][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadBoolArr(); } }
        public void ReadBoolArr3(ref bool[][][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadBoolArr2(); } }
        /// <summary>
        /// BitConverter writes in the machine's byte order, so the bytes match only between
        /// machines of the same endianness.
        /// </summary>
        public void Write(int v) { Add(System.BitConverter.GetBytes(v)); }
        public void Write(int[] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (int f in v) Write(f); }
        public void Write(int[][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (int[] f in v) Write(f); }
        public void Write(int[][][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (int[][] f in v) Write(f); }

        /// <summary>
        /// Reads 4 bytes at the old Pos. The bounds are those of Buffer, not Length, so reading
        /// past the valid bytes into spare capacity yields zeros rather than an error.
        /// </summary>
        public int ReadInt() { return System.BitConverter.ToInt32(Buffer, OffsetPos(4)); }
        /// <summary>
        /// Nested reads mirror the writes: first a header, then each element read the same way it
        /// was written.
        /// </summary>
        public int[] ReadIntArr() { int[] arr = new int[ReadLength(ArrayHeadByteLength)]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadInt(); return arr; }
        public int[][] ReadIntArr2() { int[][] arr = new int[ReadLength(ArrayHeadByteLength)][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadIntArr(); return arr; }
        public int[][][] ReadIntArr3() { int[][][] arr = new int[ReadLength(ArrayHeadByteLength)][][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadIntArr2(); return arr; }

        public void ReadIntArr(ref int[] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadInt(); } }
        public void ReadIntArr2(ref int[][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadIntArr(); } }
        public void ReadIntArr3(ref int[][][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadIntArr2(); } }
        public void Write(uint v) { Add(System.BitConverter.GetBytes(v)); }
        public void Write(uint[] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (uint f in v) Write(f); }
        public void Write(uint[][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (uint[] f in v) Write(f); }
        public void Write(uint[][][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (uint[][] f in v) Write(f); }

        public uint ReadUInt() { return System.BitConverter.ToUInt32(Buffer, OffsetPos(4)); }
        public uint[] ReadUIntArr() { uint[] arr = new uint[ReadLength(ArrayHeadByteLength)]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadUInt(); return arr; }
        public uint[][] ReadUIntArr2() { uint[][] arr = new uint[ReadLength(ArrayHeadByteLength)][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadUIntArr(); return arr; }
        public uint[][][] ReadUIntArr3() { uint[][][] arr = new uint[ReadLength(ArrayHeadByteLength)][][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadUIntArr2(); return arr; }

        public void ReadUIntArr(ref uint[] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadUInt(); } }
        public void ReadUIntArr2(ref uint[][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadUIntArr(); } }
        public void ReadUIntArr3(ref uint[][][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadUIntArr2(); } }
        /// <summary>
        /// No type tag is written for these fixed-width values (2 bytes for short and ushort, 4 for
        /// int and uint, 8 for long and ulong), so the reader must call the matching Read method.
        /// </summary>
        public void Write(short v) { Add(System.BitConverter.GetBytes(v)); }
        public void Write(short[] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (short f in v) Write(f); }
        public void Write(short[][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (short[] f in v) Write(f); }
        public void Write(short[][][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (short[][] f in v) Write(f); }

        public short ReadShort() { return System.BitConverter.ToInt16(Buffer, OffsetPos(2)); }
        public short[] ReadShortArr() { short[] arr = new short[ReadLength(ArrayHeadByteLength)]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadShort(); return arr; }
        public short[][] ReadShortArr2() { short[][] arr = new short[ReadLength(ArrayHeadByteLength)][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadShortArr(); return arr; }
        public short[][][] ReadShortArr3() { short[][][] arr = new short[ReadLength(ArrayHeadByteLength)][][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadShortArr2(); return arr; }

        public void ReadShortArr(ref short[] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadShort(); } }
        public void ReadShortArr2(ref short[][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadShortArr(); } }
        public void ReadShortArr3(ref short[][][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadShortArr2(); } }
        public void Write(ushort v) { Add(System.BitConverter.GetBytes(v)); }
        public void Write(ushort[] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (ushort f in v) Write(f); }
        public void Write(ushort[][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (ushort[] f in v) Write(f); }
        public void Write(ushort[][][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (ushort[][] f in v) Write(f); }

        public ushort ReadUShort() { return System.BitConverter.ToUInt16(Buffer, OffsetPos(2)); }
        public ushort[] ReadUShortArr() { ushort[] arr = new ushort[ReadLength(ArrayHeadByteLength)]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadUShort(); return arr; }
        public ushort[][] ReadUShortArr2() { ushort[][] arr = new ushort[ReadLength(ArrayHeadByteLength)][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadUShortArr(); return arr; }
        public ushort[][][] ReadUShortArr3() { ushort[][][] arr = new ushort[ReadLength(ArrayHeadByteLength)][][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadUShortArr2(); return arr; }

        public void ReadUShortArr(ref ushort[] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadUShort(); } }
        public void ReadUShortArr2(ref ushort[][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadUShortArr(); } }
        public void ReadUShortArr3(ref ushort[][][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadUShortArr2(); } }
        public void Write(long v) { Add(System.BitConverter.GetBytes(v)); }
        public void Write(long[] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (long f in v) Write(f); }
        public void Write(long[][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (long[] f in v) Write(f); }
        public void Write(long[][][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (long[][] f in v) Write(f); }

        public long ReadLong() { return System.BitConverter.ToInt64(Buffer, OffsetPos(8)); }
        public long[] ReadLongArr() { long[] arr = new long[ReadLength(ArrayHeadByteLength)]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadLong(); return arr; }
        public long[][] ReadLongArr2() { long[][] arr = new long[ReadLength(ArrayHeadByteLength)][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadLongArr(); return arr; }
        public long[][][] ReadLongArr3() { long[][][] arr = new long[ReadLength(ArrayHeadByteLength)][][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadLongArr2(); return arr; }

        public void ReadLongArr(ref long[] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadLong(); } }
        public void ReadLongArr2(ref long[][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadLongArr(); } }
        public void ReadLongArr3(ref long[][][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadLongArr2(); } }
        public void Write(ulong v) { Add(System.BitConverter.GetBytes(v)); }
        public void Write(ulong[] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (ulong f in v) Write(f); }
        public void Write(ulong[][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (ulong[] f in v) Write(f); }
        public void Write(ulong[][][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (ulong[][] f in v) Write(f); }

        public ulong ReadULong() { return System.BitConverter.ToUInt64(Buffer, OffsetPos(8)); }
        public ulong[] ReadULongArr() { ulong[] arr = new ulong[ReadLength(ArrayHeadByteLength)]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadULong(); return arr; }
        public ulong[][] ReadULongArr2() { ulong[][] arr = new ulong[ReadLength(ArrayHeadByteLength)][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadULongArr(); return arr; }
        public ulong[][][] ReadULongArr3() { ulong[][][] arr = new ulong[ReadLength(ArrayHeadByteLength)][][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadULongArr2(); return arr; }

        public void ReadULongArr(ref ulong[] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadULong(); } }
        public void ReadULongArr2(ref ulong[][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadULongArr(); } }
        public void ReadULongArr3(ref ulong[][][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadULongArr2(); } }
        /// <summary>
        /// With FloatPrecision set, a float is stored as a 4-byte int of v times the precision,
        /// rounded. With the default 10000, 1.23456 becomes 12345.6, rounds to 12346 and reads back
        /// as 1.2346. The scaled value must fit an int, which at 10000 limits the magnitude to
        /// about 214748. With precision 0, the raw 4 float bytes are written instead.
        /// </summary>
        public void Write(float v) { if (FloatPrecision != 0) Write((int)System.Math.Round(v * FloatPrecision)); else Add(System.BitConverter.GetBytes(v)); }
        public void Write(float[] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (float f in v) Write(f); }
        public void Write(float[][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (float[] f in v) Write(f); }
        public void Write(float[][][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (float[][] f in v) Write(f); }

        /// <summary>
        /// The reader must use the writer's FloatPrecision, including 0, or it will read the same 4
        /// bytes in the other form. The int is divided as a float, so the result carries float
        /// rounding.
        /// </summary>
        public float ReadFloat() { if (FloatPrecision != 0) return ReadInt() / (float)FloatPrecision; else return System.BitConverter.ToSingle(Buffer, OffsetPos(4)); }
        public float[] ReadFloatArr() { float[] arr = new float[ReadLength(ArrayHeadByteLength)]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadFloat(); return arr; }
        public float[][] ReadFloatArr2() { float[][] arr = new float[ReadLength(ArrayHeadByteLength)][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadFloatArr(); return arr; }
        public float[][][] ReadFloatArr3() { float[][][] arr = new float[ReadLength(ArrayHeadByteLength)][][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadFloatArr2(); return arr; }

        public void ReadFloatArr(ref float[] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadFloat(); } }
        public void ReadFloatArr2(ref float[][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadFloatArr(); } }
        public void ReadFloatArr3(ref float[][][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadFloatArr2(); } }
        /// <summary>
        /// A double is scaled into an 8-byte long, so at precision 10000 its magnitude must stay
        /// below about 9.2e14 to fit.
        /// </summary>
        public void Write(double v) { if (FloatPrecision != 0) Write((long)System.Math.Round(v * FloatPrecision)); else Add(System.BitConverter.GetBytes(v)); }
        public void Write(double[] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (double f in v) Write(f); }
        public void Write(double[][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (double[] f in v) Write(f); }
        public void Write(double[][][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (double[][] f in v) Write(f); }

        /// <summary>
        /// The long is divided as a double; precision 0 reads the raw 8 double bytes.
        /// </summary>
        public double ReadDouble() { if (FloatPrecision != 0) return (double)ReadLong() / FloatPrecision; else return System.BitConverter.ToDouble(Buffer, OffsetPos(8)); }
        public double[] ReadDoubleArr() { double[] arr = new double[ReadLength(ArrayHeadByteLength)]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadDouble(); return arr; }
        public double[][] ReadDoubleArr2() { double[][] arr = new double[ReadLength(ArrayHeadByteLength)][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadDoubleArr(); return arr; }
        public double[][][] ReadDoubleArr3() { double[][][] arr = new double[ReadLength(ArrayHeadByteLength)][][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadDoubleArr2(); return arr; }

        public void ReadDoubleArr(ref double[] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadDouble(); } }
        public void ReadDoubleArr2(ref double[][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadDoubleArr(); } }
        public void ReadDoubleArr3(ref double[][][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadDoubleArr2(); } }
        /// <summary>
        /// Null is written as an empty string, so it reads back as "" and not as null. The header
        /// counts UTF-8 bytes, not characters, in StrHeadByteLength bytes (4 by default): "ab"
        /// becomes 02 00 00 00 61 62 on a little-endian machine.
        /// </summary>
        public void Write(string v) { if (v == null) v = ""; var bts = System.Text.Encoding.UTF8.GetBytes(v); WriteLength(bts.Length, StrHeadByteLength); Add(bts); }
        public void Write(string[] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (string s in v) Write(s); }
        public void Write(string[][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (string[] s in v) Write(s); }
        public void Write(string[][][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (string[][] s in v) Write(s); }

        /// <summary>
        /// Pos moves past the string's bytes before they are decoded, so an empty string consumes
        /// only its header.
        /// </summary>
        public string ReadStr() { var len = ReadLength(StrHeadByteLength); var oldPos = Pos; Pos += len; return System.Text.Encoding.UTF8.GetString(Buffer, oldPos, len); }
        /// <summary>
        /// String arrays use ArrayHeadByteLength for the counts and StrHeadByteLength for each
        /// string inside.
        /// </summary>
        public string[] ReadStrArr() { string[] arr = new string[ReadLength(ArrayHeadByteLength)]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadStr(); return arr; }
        public string[][] ReadStrArr2() { string[][] arr = new string[ReadLength(ArrayHeadByteLength)][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadStrArr(); return arr; }
        public string[][][] ReadStrArr3() { string[][][] arr = new string[ReadLength(ArrayHeadByteLength)][][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadStrArr2(); return arr; }

        public void ReadStrArr(ref string[] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadStr(); } }
        public void ReadStrArr2(ref string[][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadStrArr(); } }
        public void ReadStrArr3(ref string[][][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) { arr[i + arrayOffset] = ReadStrArr2(); } }
        /// <summary>
        /// 自动类型写入整数
        /// </summary>
        /// <param name="v"></param>
        public void WriteInteger(long v)
        {
            // Picks the first width whose range holds v, writes its TypeCode as a one-byte tag,
            // then writes the value. 5 gives Byte plus 1 byte; -1 and 300 give Int16 plus 2 bytes;
            // 40000 gives UInt16; 70000 gives Int32; 3000000000 gives UInt32; anything beyond uint
            // gives Int64 plus 8 bytes. Negative numbers never use Byte, since byte.MinValue is 0.
            if (v >= byte.MinValue && v <= byte.MaxValue) { Add((byte)System.TypeCode.Byte); Add((byte)v); }
            else if (v >= short.MinValue && v <= short.MaxValue) { Add((byte)System.TypeCode.Int16); Add(System.BitConverter.GetBytes((short)v)); }
            else if (v >= ushort.MinValue && v <= ushort.MaxValue) { Add((byte)System.TypeCode.UInt16); Add(System.BitConverter.GetBytes((ushort)v)); }
            else if (v >= int.MinValue && v <= int.MaxValue) { Add((byte)System.TypeCode.Int32); Add(System.BitConverter.GetBytes((int)v)); }
            else if (v >= uint.MinValue && v <= uint.MaxValue) { Add((byte)System.TypeCode.UInt32); Add(System.BitConverter.GetBytes((uint)v)); }
            else { Add((byte)System.TypeCode.Int64); Add(System.BitConverter.GetBytes((long)v)); }
        }
        /// <summary>
        /// 自动类型写入整数
        /// </summary>
        public void WriteInteger(long[] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (long f in v) WriteInteger(f); }
        public void WriteInteger(long[][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (long[] f in v) WriteInteger(f); }
        public void WriteInteger(long[][][] v) { WriteLength(v.Length, ArrayHeadByteLength); foreach (long[][] f in v) WriteInteger(f); }
        /// <summary>
        /// 自动类型读取整数
        /// </summary>
        /// <returns>long.MinValue为读取失败</returns>
        public long ReadInteger()
        {
            // The tag is the TypeCode written by WriteInteger and chooses how many bytes follow,
            // so the two methods must keep the same set of codes.
            System.TypeCode type = (System.TypeCode)ReadByte();
            switch (type)
            {
                case System.TypeCode.Byte: return ReadByte();
                case System.TypeCode.Int16: return ReadShort();
                case System.TypeCode.UInt16: return ReadUShort();
                case System.TypeCode.Int32: return ReadInt();
                case System.TypeCode.UInt32: return ReadUInt();
                case System.TypeCode.Int64: return ReadLong();
                // An unknown tag consumes only the tag byte and returns long.MinValue, leaving Pos
                // at whatever followed it.
                default: return long.MinValue;
            }
        }
        /// <summary>
        /// 自动类型读取整数
        /// </summary>
        public long[] ReadIntegerArr() { long[] arr = new long[ReadLength(ArrayHeadByteLength)]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadInteger(); return arr; }
        public long[][] ReadIntegerArr2() { long[][] arr = new long[ReadLength(ArrayHeadByteLength)][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadIntegerArr(); return arr; }
        public long[][][] ReadIntegerArr3() { long[][][] arr = new long[ReadLength(ArrayHeadByteLength)][][]; for (int i = 0; i < arr.Length; i++) arr[i] = ReadIntegerArr2(); return arr; }

        public void ReadIntegerArr(ref long[] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) arr[i + arrayOffset] = ReadInteger(); }
        public void ReadIntegerArr2(ref long[][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) arr[i + arrayOffset] = ReadIntegerArr(); }
        public void ReadIntegerArr3(ref long[][][] arr, int arrayOffset = 0) { var len = ReadLength(ArrayHeadByteLength); for (int i = 0; i < len; i++) arr[i + arrayOffset] = ReadIntegerArr2(); }


        /// <summary>
        /// A new 32-byte buffer is used unless one is passed in; if one is passed, the encoding is
        /// written at its current Pos.
        /// </summary>
        public static FBytes Encode(object obj, FBytes bytes = null)
        {
            if (bytes == null) bytes = new FBytes(32);
            // The top value is encoded under its runtime type with no type name, so Decode must be
            // given that same type.
            EncodeWrite(bytes, obj, obj.GetType());
            return bytes;
        }
        private static void EncodeWrite(FBytes bytes, object obj, System.Type t)
        {
            // Integer types and enums share the tagged WriteInteger form, with an enum converted
            // to its underlying number by Convert.ToInt64.
            if (t == typeof(int) || t == typeof(byte) || t == typeof(short) || t == typeof(ushort) || t == typeof(uint) || t == typeof(long) || t.IsEnum) bytes.WriteInteger(System.Convert.ToInt64(obj));
            else if (t == typeof(bool)) bytes.Write((bool)obj);
            else if (t == typeof(float)) bytes.Write((float)obj);
            else if (t == typeof(double)) bytes.Write((double)obj);
            else if (t == typeof(string)) bytes.Write((string)obj);
            else if (t == typeof(object))
            {
                // A value declared as object is written as its runtime type's full name followed
                // by the value encoded under that type. DecodeRead reads that name to rebuild it.
                System.Type type = obj.GetType();
                bytes.Write(type.FullName);
                EncodeWrite(bytes, obj, type);
            }
            else if (t.IsArray)
            {
                var arr = obj.T<System.Array>();
                // Items are encoded by the array's declared element type, not by each item's
                // runtime type, unless that element type is object.
                var elementType = t.GetElementType();
                // The count uses the tagged integer form, not the ArrayHeadByteLength header that
                // Write(int[]) and its siblings use, so the two formats can't be read with each
                // other's methods.
                bytes.WriteInteger(arr.Length);
                foreach (object item in arr) EncodeWrite(bytes, item, elementType);
            }
            else if (t.IsGenericType && t.GetGenericTypeDefinition().IsAssignableFrom(typeof(System.Collections.Generic.Dictionary<,>)))
            {
                var dictionary = obj.T<System.Collections.IDictionary>();
                var genericTypes = t.GetGenericArguments();
                // The count is followed by key and value pairs in the dictionary's enumeration
                // order.
                bytes.WriteInteger(dictionary.Count);
                foreach (System.Collections.DictionaryEntry keyValuePair in dictionary)
                {
                    // Keys and values are encoded by the dictionary's declared type arguments.
                    EncodeWrite(bytes, keyValuePair.Key, genericTypes[0]);
                    EncodeWrite(bytes, keyValuePair.Value, genericTypes[1]);
                }
            }
            else if (t.IsGenericType && t.GetGenericTypeDefinition().IsAssignableFrom(typeof(System.Collections.Generic.List<>)))
            {
                var list = obj.T<System.Collections.IList>();
                var elementType = t.GetGenericArguments();
                // Like arrays, a list is written as a tagged count followed by each item under the
                // declared element type.
                bytes.WriteInteger(list.Count);
                foreach (var item in list) EncodeWrite(bytes, item, elementType[0]);
            }
            else
            {
                // Any other type is written field by field from GetFields: each non-null field as
                // its one-byte index in that array followed by its value, with the byte 255
                // closing the object. With fields a, b and c where b is null, the output is 0, a's
                // value, 2, c's value, 255.
                System.Reflection.FieldInfo[] fs = t.GetFields();
                for (byte i = 0; i < fs.Length; i++)
                {
                    object v = fs[i].GetValue(obj);
                    // Null fields are left out, so after decoding they keep whatever value the new
                    // instance starts with.
                    if (v != null)
                    {
                        bytes.Write(i);
                        EncodeWrite(bytes, v, fs[i].FieldType);
                    }
                }
                // Because 255 ends the field list, it can't serve as a field index.
                bytes.Write(byte.MaxValue);
            }
        }
        /// <summary>
        /// Reads under the given type, which must be the type Encode used for the top value.
        /// </summary>
        public static T Decode<T>(FBytes bytes) => (T)DecodeRead(bytes, typeof(T));
        public static object Decode(FBytes bytes, System.Type t) => DecodeRead(bytes, t);
        private static object DecodeRead(FBytes bytes, System.Type t)
        {
            object v = null;
            // Convert.ChangeType turns the long into the wanted type and throws OverflowException
            // if it doesn't fit, for example 300 into a byte.
            if (t == typeof(int) || t == typeof(byte) || t == typeof(short) || t == typeof(ushort) || t == typeof(uint) || t == typeof(long)) v = System.Convert.ChangeType(bytes.ReadInteger(), t);
            else if (t.IsEnum) v = System.Enum.ToObject(t, bytes.ReadInteger());
            else if (t == typeof(bool)) v = bytes.ReadBool();
            else if (t == typeof(float)) v = bytes.ReadFloat();
            else if (t == typeof(double)) v = bytes.ReadDouble();
            else if (t == typeof(string)) v = bytes.ReadStr();
            else if (t == typeof(object))
            {
                // Reads the type name written by the object branch of EncodeWrite and resolves it
                // through Runtime.GetType.
                var typeName = bytes.ReadStr();
                var type = SyvaNex.Runtime.GetType(typeName, false);
                // Only types accepted by IsDecodableType are built. Other types, and names that
                // resolve to null, stop the decode with an exception before any instance is made.
                if (!IsDecodableType(type)) throw new System.Exception("FBytes Decode type not allowed : " + typeName);
                v = DecodeRead(bytes, type);
            }
            else if (t.IsArray)
            {
                var elementType = t.GetElementType();
                // The array is sized by the tagged count before its elements are read.
                var array = System.Array.CreateInstance(elementType, bytes.ReadInteger());
                for (int i = 0; i < array.Length; i++) array.SetValue(DecodeRead(bytes, elementType), i);
                v = array;
            }
            else if (t.IsGenericType && t.GetGenericTypeDefinition().IsAssignableFrom(typeof(System.Collections.Generic.Dictionary<,>)))
            {
                var genericTypes = t.GetGenericArguments();
                // The dictionary comes from Runtime.Instance for the declared type and is filled
                // through the non-generic interface, with entries added in encoded order.
                var dictionary = SyvaNex.Runtime.Instance(t).T<System.Collections.IDictionary>();
                long len = bytes.ReadInteger();
                for (int i = 0; i < len; i++) dictionary.Add(DecodeRead(bytes, genericTypes[0]), DecodeRead(bytes, genericTypes[1]));
                v = dictionary;
            }
            else if (t.IsGenericType && t.GetGenericTypeDefinition().IsAssignableFrom(typeof(System.Collections.Generic.List<>)))
            {
                var genericTypes = t.GetGenericArguments();
                // The list is filled the same way, each item read under the declared element type.
                var list = SyvaNex.Runtime.Instance(t).T<System.Collections.IList>();
                long len = bytes.ReadInteger();
                for (int i = 0; i < len; i++) list.Add(DecodeRead(bytes, genericTypes[0]));
                v = list;
            }
            else
            {
                // The instance comes from Runtime.Instance, and its fields are then set from the
                // stream until the closing 255.
                v = SyvaNex.Runtime.Instance(t);
                var fs = t.GetFields();
                // Field indexes refer to the reader's GetFields of t, so the reader's type must
                // list the same fields in the same order as the writer's; an index past the array
                // throws.
                for (byte i = bytes.ReadByte(); i != byte.MaxValue; i = bytes.ReadByte())
                {
                    // Each value is read under the field's declared type, matching how EncodeWrite
                    // wrote it.
                    fs[i].SetValue(v, DecodeRead(bytes, fs[i].FieldType));
                }
            }
            return v;
        }

        /// <summary>
        /// A type named by the bytes is created only when it is a primitive, string, object or enum,
        /// an array, List or Dictionary of such types, or a type of an assembly added to Runtime.
        /// </summary>
        private static bool IsDecodableType(System.Type t)
        {
            // A null type means the name didn't resolve, and it is refused.
            if (t == null) return false;
            // Arrays are judged by their element type, at any depth.
            if (t.IsArray) return IsDecodableType(t.GetElementType());
            // Every type argument must pass too, both for List and Dictionary and for any other
            // generic type.
            if (t.IsGenericType && !System.Array.TrueForAll(t.GetGenericArguments(), IsDecodableType)) return false;
            // List and Dictionary themselves need no assembly check once their arguments pass.
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>) || t.GetGenericTypeDefinition() == typeof(System.Collections.Generic.Dictionary<,>))) return true;
            // An enum passes from any assembly; any other non-primitive type besides string and
            // object needs its assembly in AssemblyList.
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(object) || SyvaNex.Runtime.AssemblyList.Contains(t.Assembly);
        }
    }
}

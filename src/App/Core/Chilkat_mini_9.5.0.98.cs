/*
 * Provides two read-only list types, a System.Drawing-style Image and Bitmap pair backed by
 * Avalonia bitmaps, and a parser for a fixed-layout binary header. ReadOnlyArray exposes a
 * caller's array through the generic and non-generic collection interfaces, and SingleItemList
 * does the same for one value. Every mutating member of both types throws NotSupportedException.
 * Image and Bitmap wrap an Avalonia bitmap built from a stream, from a new zero-filled buffer, or
 * from caller pixel bytes, and map its format back to App.Core.PixelFormat. ImageHeader reads its
 * fields at fixed offsets from a start index and sets IsValid only after every field has been
 * read.
 */
namespace App.Core {
    /// <summary>
    /// Every interface is implemented explicitly, so callers reach members only through an
    /// interface reference. Reads are delegated to the wrapped array's own interface
    /// implementations.
    /// </summary>
    internal sealed class ReadOnlyArray<T> : System.Collections.IEnumerable, System.Collections.ICollection, System.Collections.IList, System.Collections.Generic.IEnumerable<T>, System.Collections.Generic.IReadOnlyCollection<T>, System.Collections.Generic.IReadOnlyList<T>, System.Collections.Generic.ICollection<T>, System.Collections.Generic.IList<T> {
        private readonly T[] items;
        /// <summary>
        /// Stores the reference without copying, so later writes to the array show through this
        /// wrapper. Null is not checked, so a null array fails only on the first member access.
        /// </summary>
        public ReadOnlyArray(T[] items) {
            this.items = items;
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return ((System.Collections.IEnumerable)items).GetEnumerator();
        }
        bool System.Collections.ICollection.IsSynchronized => false;
        /// <summary>
        /// The wrapper itself is returned as the lock object, and IsSynchronized reports false.
        /// </summary>
        object System.Collections.ICollection.SyncRoot => this;
        int System.Collections.ICollection.Count {
            get {
                return items.Length;
            }
        }
        void System.Collections.ICollection.CopyTo(System.Array array, int index) {
            ((System.Collections.ICollection)items).CopyTo(array, index);
        }
        /// <summary>
        /// Plain array indexing, so an index outside 0..Length-1 throws IndexOutOfRangeException.
        /// The setter always throws.
        /// </summary>
        object System.Collections.IList.this[int index] {
            get {
                return items[index];
            }
            set {
                throw new System.NotSupportedException();
            }
        }
        bool System.Collections.IList.IsFixedSize {
            get {
                return true;
            }
        }
        bool System.Collections.IList.IsReadOnly {
            get {
                return true;
            }
        }
        int System.Collections.IList.Add(object value) {
            throw new System.NotSupportedException();
        }
        void System.Collections.IList.Clear() {
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// Relies on the array's IList implementation, which compares elements by Equals.
        /// </summary>
        bool System.Collections.IList.Contains(object value) {
            return ((System.Collections.IList)items).Contains(value);
        }
        int System.Collections.IList.IndexOf(object value) {
            return ((System.Collections.IList)items).IndexOf(value);
        }
        void System.Collections.IList.Insert(int index, object value) {
            throw new System.NotSupportedException();
        }
        void System.Collections.IList.Remove(object value) {
            throw new System.NotSupportedException();
        }
        void System.Collections.IList.RemoveAt(int index) {
            throw new System.NotSupportedException();
        }
        System.Collections.Generic.IEnumerator<T> System.Collections.Generic.IEnumerable<T>.GetEnumerator() {
            return ((System.Collections.Generic.IEnumerable<T>)items).GetEnumerator();
        }
        int System.Collections.Generic.IReadOnlyCollection<T>.Count {
            get {
                return items.Length;
            }
        }
        T System.Collections.Generic.IReadOnlyList<T>.this[int index] {
            get {
                return items[index];
            }
        }
        int System.Collections.Generic.ICollection<T>.Count {
            get {
                return items.Length;
            }
        }
        bool System.Collections.Generic.ICollection<T>.IsReadOnly {
            get {
                return true;
            }
        }
        void System.Collections.Generic.ICollection<T>.Add(T item) {
            throw new System.NotSupportedException();
        }
        void System.Collections.Generic.ICollection<T>.Clear() {
            throw new System.NotSupportedException();
        }
        bool System.Collections.Generic.ICollection<T>.Contains(T item) {
            return ((System.Collections.Generic.ICollection<T>)items).Contains(item);
        }
        void System.Collections.Generic.ICollection<T>.CopyTo(T[] array, int index) {
            ((System.Collections.Generic.ICollection<T>)items).CopyTo(array, index);
        }
        bool System.Collections.Generic.ICollection<T>.Remove(T item) {
            throw new System.NotSupportedException();
        }
        T System.Collections.Generic.IList<T>.this[int index] {
            get {
                return items[index];
            }
            set {
                throw new System.NotSupportedException();
            }
        }
        int System.Collections.Generic.IList<T>.IndexOf(T item) {
            return ((System.Collections.Generic.IList<T>)items).IndexOf(item);
        }
        void System.Collections.Generic.IList<T>.Insert(int index, T item) {
            throw new System.NotSupportedException();
        }
        void System.Collections.Generic.IList<T>.RemoveAt(int index) {
            throw new System.NotSupportedException();
        }
    }
    /// <summary>
    /// Acts as a fixed list of exactly one element: Count is 1, only index 0 is valid, and equality
    /// uses EqualityComparer&lt;T&gt;.Default.
    /// </summary>
    internal sealed class SingleItemList<T> : System.Collections.IEnumerable, System.Collections.ICollection, System.Collections.IList, System.Collections.Generic.IEnumerable<T>, System.Collections.Generic.IReadOnlyCollection<T>, System.Collections.Generic.IReadOnlyList<T>, System.Collections.Generic.ICollection<T>, System.Collections.Generic.IList<T> {
        private readonly T item;
        public SingleItemList(T item) {
            this.item = item;
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return new SingleItemList<T>.SingleItemEnumerator(item);
        }
        bool System.Collections.ICollection.IsSynchronized => false;
        object System.Collections.ICollection.SyncRoot => this;
        int System.Collections.ICollection.Count {
            get {
                return 1;
            }
        }
        /// <summary>
        /// Writes the single item at the given index and nothing else. Bounds and element-type
        /// checks come from Array.SetValue.
        /// </summary>
        void System.Collections.ICollection.CopyTo(System.Array array, int index) {
            array.SetValue((object)item, index);
        }
        /// <summary>
        /// Any index other than 0 throws IndexOutOfRangeException. For example, index 1 throws even
        /// though Count is 1.
        /// </summary>
        object System.Collections.IList.this[int index] {
            get {
                if (index != 0) {
                    throw new System.IndexOutOfRangeException();
                }
                return item;
            }
            set {
                throw new System.NotSupportedException();
            }
        }
        bool System.Collections.IList.IsFixedSize {
            get {
                return true;
            }
        }
        bool System.Collections.IList.IsReadOnly {
            get {
                return true;
            }
        }
        int System.Collections.IList.Add(object value) {
            throw new System.NotSupportedException();
        }
        void System.Collections.IList.Clear() {
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// The object is cast to T first, so a value of another type throws InvalidCastException.
        /// Null with a value-type T throws as well, instead of returning false.
        /// </summary>
        bool System.Collections.IList.Contains(object value) {
            return System.Collections.Generic.EqualityComparer<T>.Default.Equals(item, (T)value);
        }
        int System.Collections.IList.IndexOf(object value) {
            if (!System.Collections.Generic.EqualityComparer<T>.Default.Equals(item, (T)value)) {
                return -1;
            }
            return 0;
        }
        void System.Collections.IList.Insert(int index, object value) {
            throw new System.NotSupportedException();
        }
        void System.Collections.IList.Remove(object value) {
            throw new System.NotSupportedException();
        }
        void System.Collections.IList.RemoveAt(int index) {
            throw new System.NotSupportedException();
        }
        System.Collections.Generic.IEnumerator<T> System.Collections.Generic.IEnumerable<T>.GetEnumerator() {
            return new SingleItemList<T>.SingleItemEnumerator(item);
        }
        int System.Collections.Generic.IReadOnlyCollection<T>.Count {
            get {
                return 1;
            }
        }
        T System.Collections.Generic.IReadOnlyList<T>.this[int index] {
            get {
                if (index != 0) {
                    throw new System.IndexOutOfRangeException();
                }
                return item;
            }
        }
        int System.Collections.Generic.ICollection<T>.Count {
            get {
                return 1;
            }
        }
        bool System.Collections.Generic.ICollection<T>.IsReadOnly {
            get {
                return true;
            }
        }
        void System.Collections.Generic.ICollection<T>.Add(T value) {
            throw new System.NotSupportedException();
        }
        void System.Collections.Generic.ICollection<T>.Clear() {
            throw new System.NotSupportedException();
        }
        bool System.Collections.Generic.ICollection<T>.Contains(T value) {
            return System.Collections.Generic.EqualityComparer<T>.Default.Equals(item, value);
        }
        /// <summary>
        /// Stores only at array[index]. An index outside the array throws through normal array
        /// indexing.
        /// </summary>
        void System.Collections.Generic.ICollection<T>.CopyTo(T[] array, int index) {
            array[index] = item;
        }
        bool System.Collections.Generic.ICollection<T>.Remove(T value) {
            throw new System.NotSupportedException();
        }
        T System.Collections.Generic.IList<T>.this[int index] {
            get {
                if (index != 0) {
                    throw new System.IndexOutOfRangeException();
                }
                return item;
            }
            set {
                throw new System.NotSupportedException();
            }
        }
        int System.Collections.Generic.IList<T>.IndexOf(T value) {
            if (!System.Collections.Generic.EqualityComparer<T>.Default.Equals(item, value)) {
                return -1;
            }
            return 0;
        }
        void System.Collections.Generic.IList<T>.Insert(int index, T value) {
            throw new System.NotSupportedException();
        }
        void System.Collections.Generic.IList<T>.RemoveAt(int index) {
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// Each GetEnumerator call creates a new instance, so separate enumerations do not share
        /// the moved flag.
        /// </summary>
        private sealed class SingleItemEnumerator : System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerator<T> {
            private readonly T value;
            private bool moved;
            public SingleItemEnumerator(T value) {
                this.value = value;
            }
            /// <summary>
            /// Returns the value whatever the position, including before the first MoveNext and
            /// after the end.
            /// </summary>
            object System.Collections.IEnumerator.Current {
                get {
                    return value;
                }
            }
            T System.Collections.Generic.IEnumerator<T>.Current {
                get {
                    return value;
                }
            }
            /// <summary>
            /// Yields exactly one step. The first call sets moved and returns true, and every later
            /// call returns false until Reset.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext() {
                if (!moved) {
                    return moved = true;
                }
                return false;
            }
            /// <summary>
            /// Clears moved, so the next MoveNext returns true again.
            /// </summary>
            void System.Collections.IEnumerator.Reset() {
                moved = false;
            }
            void System.IDisposable.Dispose() {
            }
        }
    }
}
namespace System.Drawing {
    /// <summary>
    /// Exposes a System.Drawing-like surface over an Avalonia bitmap. Sizes and format are read
    /// from TheImage on every access, not cached.
    /// </summary>
    public class Image : System.IDisposable {
        public Avalonia.Media.Imaging.Bitmap TheImage {
            get;
        }
        /// <summary>
        /// Size is a double, and the int cast drops any fractional part.
        /// </summary>
        public int Width {
            get {
                return (int)TheImage.Size.Width;
            }
        }
        public int Height {
            get {
                return (int)TheImage.Size.Height;
            }
        }
        /// <summary>
        /// Only two Avalonia formats are recognised: Rgb565 maps to Rgb5652 and Rgb32 maps to
        /// Bgra32. A null format, or any other format, gives Undefined.
        /// </summary>
        public App.Core.PixelFormat PixelFormat {
            get {
                System.Nullable<Avalonia.Platform.PixelFormat> f = TheImage.Format;
                Avalonia.Platform.PixelFormat i = Avalonia.Platform.PixelFormat.Rgb565;
                if (f.HasValue ? f.GetValueOrDefault() == i : false) {
                    return App.Core.PixelFormat.Rgb5652;
                }
                f = TheImage.Format;
                i = Avalonia.Platform.PixelFormat.Rgb32;
                if (f.HasValue ? f.GetValueOrDefault() == i : false) {
                    return App.Core.PixelFormat.Bgra32;
                }
                return App.Core.PixelFormat.Undefined;
            }
        }
        public Image(Avalonia.Media.Imaging.Bitmap theImage) {
            TheImage = theImage;
        }
        /// <summary>
        /// Both branches allocate width*height*4 bytes as Bgra8888 at 96 DPI with a stride of
        /// width*4. For a 10x5 image that is 200 bytes and a stride of 40. Only the alpha mode
        /// differs between the branches.
        /// </summary>
        public unsafe Image(int width, int height, App.Core.PixelFormat pixelFormat) {
            if (pixelFormat == App.Core.PixelFormat.Bgra32) {
                // Bgra32 is marked opaque. Every other requested format, including Undefined,
                // falls through to the unpremultiplied branch below.
                fixed (byte* p = new byte[width * height * 4]) {
                    nint intPtr = (nint)(void*)p;
                    TheImage = new Avalonia.Media.Imaging.Bitmap(Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque, intPtr, new Avalonia.PixelSize(width, height), new Avalonia.Vector(96d, 96d), width * 4);
                }
                return;
            }
            fixed (byte* p2 = new byte[width * height * 4]) {
                nint intPtr2 = (nint)(void*)p2;
                TheImage = new Avalonia.Media.Imaging.Bitmap(Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Unpremul, intPtr2, new Avalonia.PixelSize(width, height), new Avalonia.Vector(96d, 96d), width * 4);
            }
        }
        /// <summary>
        /// Passes Undefined, so the result is an unpremultiplied Bgra8888 bitmap.
        /// </summary>
        public Image(int width, int height) : this(width, height, App.Core.PixelFormat.Undefined) { }
        public Image(System.IO.Stream stream) {
            TheImage = new Avalonia.Media.Imaging.Bitmap(stream);
        }
        public void Dispose() {
            TheImage?.Dispose();
            System.GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Returns the derived Bitmap type, so callers can use Bitmap-only members such as
        /// SetResolution.
        /// </summary>
        public static Bitmap FromStream(System.IO.Stream stream) {
            return new Bitmap(stream);
        }
    }
    public class Bitmap : Image {
        public Bitmap(int width, int height, App.Core.PixelFormat pixelFormat) : base(width, height, pixelFormat) { }
        public Bitmap(System.IO.Stream stream) : base(stream) { }
        private Bitmap(Avalonia.Media.Imaging.Bitmap theImage) : base(theImage) { }
        /// <summary>
        /// The body is empty, so the bitmap keeps the DPI it was built with.
        /// </summary>
        public void SetResolution(int xDpi, int yDpi) { }
        /// <summary>
        /// Builds a bitmap from raw 4-byte pixels with a stride of imgWidth*4. bgrOrder chooses
        /// Bgra8888 or Rgba8888 byte order, and pixelFormat chooses between opaque and
        /// unpremultiplied alpha. bmpData is expected to hold at least imgWidth*imgHeight*4 bytes.
        /// </summary>
        public static unsafe Bitmap FromBits(byte[] bmpData, int imgWidth, int imgHeight, App.Core.PixelFormat pixelFormat, bool bgrOrder = true) {
            Avalonia.Media.Imaging.Bitmap theImage;
            if (pixelFormat == App.Core.PixelFormat.Bgra32) {
                fixed (byte* p = bmpData) {
                    nint intPtr = (nint)(void*)p;
                    int num = bmpData.Length;
                    // Overwrites every fourth byte, starting at index 3, with 255, which changes
                    // the caller's own array. For a 2-pixel buffer of 8 bytes, indices 3 and 7
                    // become 255.
                    for (int i = 3; i < num; i += 4) {
                        p[i] = byte.MaxValue;
                    }
                    theImage = new Avalonia.Media.Imaging.Bitmap(bgrOrder ? Avalonia.Platform.PixelFormat.Bgra8888 : Avalonia.Platform.PixelFormat.Rgba8888, Avalonia.Platform.AlphaFormat.Opaque, intPtr, new Avalonia.PixelSize(imgWidth, imgHeight), new Avalonia.Vector(96d, 96d), imgWidth * 4);
                }
            }
            else {
                // For any format other than Bgra32 the bytes are used unchanged, and existing
                // alpha values are treated as unpremultiplied.
                fixed (byte* p2 = bmpData) {
                    nint intPtr2 = (nint)(void*)p2;
                    theImage = new Avalonia.Media.Imaging.Bitmap(bgrOrder ? Avalonia.Platform.PixelFormat.Bgra8888 : Avalonia.Platform.PixelFormat.Rgba8888, Avalonia.Platform.AlphaFormat.Unpremul, intPtr2, new Avalonia.PixelSize(imgWidth, imgHeight), new Avalonia.Vector(96d, 96d), imgWidth * 4);
                }
            }
            return new Bitmap(theImage);
        }
    }
}
namespace App.Core {
    /// <summary>
    /// Fields stay at their defaults, with IsValid false, when the identifying bytes do not match.
    /// </summary>
    public class ImageHeader {
        public bool IsValid;
        public long Length;
        public long Flags;
        public int Version;
        public string Name;
        public string Comment;
        /// <summary>
        /// Layout relative to s: bytes s and s+1 identify the header, s+2 and s+3 are skipped, and
        /// the three 32-bit values sit at s+4, s+8 and s+12. The name occupies s+16 to s+47 and the
        /// comment s+48 to s+79, so 80 bytes are read in total. A shorter array throws before
        /// IsValid is set.
        /// </summary>
        public ImageHeader(byte[] bs, int s) {
            int n = s;
            var id = bs[n];
            var i = n + 1;
            // A mismatch returns early, leaving every field unset.
            if (id != 80 || bs[i] != 77) return;
            n = n + 4;
            // BitConverter.ToUInt32 reads bytes in the machine's byte order. The result is then
            // passed through CoreHelpers.ToBigEndianUInt32 before the cast to int.
            this.Version = (int)(CoreHelpers.ToBigEndianUInt32(System.BitConverter.ToUInt32(bs, n)));

            n = n + 4;
            this.Length = (int)(CoreHelpers.ToBigEndianUInt32(System.BitConverter.ToUInt32(bs, n)));

            n = n + 4;
            this.Flags = (int)(CoreHelpers.ToBigEndianUInt32(System.BitConverter.ToUInt32(bs, n)));
            n = n + 4;

            // Name (32 bytes)
            this.Name = CoreHelpers.TrimAtNull(System.Text.Encoding.ASCII.GetString(bs, n, 32)).Trim();
            n = n + 32;

            // Comment (32 bytes)
            this.Comment = CoreHelpers.TrimAtNull(System.Text.Encoding.ASCII.GetString(bs, n, 32)).Trim();
            n = n + 32;

            // Reached only when every read above has succeeded, so IsValid true means all fields
            // are populated.
            IsValid = true;
        }
    }
}

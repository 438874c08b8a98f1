/*
 * Declares a COM interface for reading and writing named values as strings, integers or booleans.
 * Each getter and setter pair shares one dispatch ID, so the two act as one COM property.
 */
namespace RentaRel.CustomActionApi.Interop {
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// TypeIdentifier makes this an equivalent embedded interop type, matched to other definitions
    /// by its GUID.
    /// </summary>
    [ComImport, Guid("AEF39A7D-3246-4B4B-8C79-7382B24E2067"), TypeIdentifier]
    public interface IPropertyStore {
        /// <summary>
        /// Callers use store[name] in C#, while the member is named PropertyAsString in metadata.
        /// </summary>
        [IndexerName("PropertyAsString")]
        [DispId(0xcc)]
        string this[[In, MarshalAs(UnmanagedType.BStr)] string Name] {
            [DispId(0xcc), MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(0xcc), MethodImpl(MethodImplOptions.InternalCall)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }
        /// <summary>
        /// These are plain methods, so callers invoke get_ and set_ directly rather than through
        /// property syntax.
        /// </summary>
        [DispId(0xcd), MethodImpl(MethodImplOptions.InternalCall)]
        int get_PropertyAsInteger([In, MarshalAs(UnmanagedType.BStr)] string Name);
        [DispId(0xcd), MethodImpl(MethodImplOptions.InternalCall)]
        void set_PropertyAsInteger([In, MarshalAs(UnmanagedType.BStr)] string Name, [In] int Value);
        [DispId(0xcf), MethodImpl(MethodImplOptions.InternalCall)]
        bool get_PropertyAsBoolean([In, MarshalAs(UnmanagedType.BStr)] string Name);
        [DispId(0xcf), MethodImpl(MethodImplOptions.InternalCall)]
        void set_PropertyAsBoolean([In, MarshalAs(UnmanagedType.BStr)] string Name, [In] bool Value);
    }
}

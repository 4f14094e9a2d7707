// Stand-in for the COM IStream that SolidWorks hands out for a document's third-party storage.
// Dim IQ releases it with Marshal.ReleaseComObject, so it must be a real COM object: this builds
// a small native IStream (a vtable of delegates) over a byte array kept per stream name, and wraps
// it with Marshal.GetObjectForIUnknown. Read, Write, Seek and Stat work; the rest answer E_NOTIMPL.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SolidWorks.Interop.sldworks
{
    internal static class ComStream
    {
        private const int S_OK = 0, E_NOINTERFACE = unchecked((int)0x80004002), E_NOTIMPL = unchecked((int)0x80004001);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int QueryInterfaceFn(IntPtr self, ref Guid iid, out IntPtr obj);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint RefFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ReadWriteFn(IntPtr self, IntPtr buffer, uint count, IntPtr done);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int SeekFn(IntPtr self, long move, uint origin, IntPtr newPosition);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int StatFn(IntPtr self, IntPtr stat, uint flag);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int OtherFn(IntPtr self, IntPtr a, IntPtr b, IntPtr c, IntPtr d);

        private sealed class State
        {
            public Dictionary<string, byte[]> Store;
            public string Name;
            public long Position;
            public int References = 1;
        }

        private static readonly Dictionary<IntPtr, State> States = new Dictionary<IntPtr, State>();
        private static readonly List<Delegate> KeepAlive = new List<Delegate>();
        private static IntPtr _vtable;

        /// <summary>Opens the named stream: for storing it starts empty; for reading, a missing stream gives null.</summary>
        public static IStream Open(Dictionary<string, byte[]> store, string name, bool storing)
        {
            if (storing) store[name] = new byte[0];
            else if (!store.ContainsKey(name)) return null;

            IntPtr self = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(self, VTable());
            lock (States) States[self] = new State { Store = store, Name = name };
            return (IStream)Marshal.GetObjectForIUnknown(self);
        }

        private static IntPtr VTable()
        {
            if (_vtable != IntPtr.Zero) return _vtable;
            var slots = new Delegate[]
            {
                new QueryInterfaceFn(QueryInterface), new RefFn(AddRef), new RefFn(Release),
                new ReadWriteFn(Read), new ReadWriteFn(Write), new SeekFn(Seek),
                new OtherFn(NotImplemented), new OtherFn(NotImplemented), new OtherFn(NotImplemented), new OtherFn(NotImplemented),
                new OtherFn(NotImplemented), new OtherFn(NotImplemented), new StatFn(Stat), new OtherFn(NotImplemented)
            };
            KeepAlive.AddRange(slots);
            IntPtr table = Marshal.AllocHGlobal(IntPtr.Size * slots.Length);
            for (int i = 0; i < slots.Length; i++)
                Marshal.WriteIntPtr(table, i * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(slots[i]));
            return _vtable = table;
        }

        private static State Of(IntPtr self) { lock (States) return States[self]; }

        private static int QueryInterface(IntPtr self, ref Guid iid, out IntPtr obj)
        {
            if (iid == new Guid("00000000-0000-0000-C000-000000000046") || iid == typeof(IStream).GUID
                || iid == new Guid("0c733a30-2a1c-11ce-ade5-00aa0044773d"))
            {
                AddRef(self);
                obj = self;
                return S_OK;
            }
            obj = IntPtr.Zero;
            return E_NOINTERFACE;
        }

        private static uint AddRef(IntPtr self) => (uint)++Of(self).References;

        // The few bytes of a released stream are kept, so a late call through a wrapper never meets freed memory.
        private static uint Release(IntPtr self) => (uint)Math.Max(0, --Of(self).References);

        private static int Read(IntPtr self, IntPtr buffer, uint count, IntPtr done)
        {
            var state = Of(self);
            byte[] data = state.Store[state.Name];
            int n = (int)Math.Max(0, Math.Min(count, data.Length - state.Position));
            Marshal.Copy(data, (int)state.Position, buffer, n);
            state.Position += n;
            if (done != IntPtr.Zero) Marshal.WriteInt32(done, n);
            return S_OK;
        }

        private static int Write(IntPtr self, IntPtr buffer, uint count, IntPtr done)
        {
            var state = Of(self);
            byte[] data = state.Store[state.Name];
            long end = state.Position + count;
            if (end > data.Length) Array.Resize(ref data, (int)end);
            Marshal.Copy(buffer, data, (int)state.Position, (int)count);
            state.Store[state.Name] = data;
            state.Position = end;
            if (done != IntPtr.Zero) Marshal.WriteInt32(done, (int)count);
            return S_OK;
        }

        private static int Seek(IntPtr self, long move, uint origin, IntPtr newPosition)
        {
            var state = Of(self);
            long length = state.Store[state.Name].Length;
            // Any origin above 1 counts as the end, and the position may fall below zero here,
            // whereas a Windows IStream refuses a seek before the start of the stream with an
            // error.
            state.Position = origin == 0 ? move : origin == 1 ? state.Position + move : length + move;
            if (newPosition != IntPtr.Zero) Marshal.WriteInt64(newPosition, state.Position);
            return S_OK;
        }

        private static int Stat(IntPtr self, IntPtr stat, uint flag)
        {
            var state = Of(self);
            // Only the type and the size are filled in and the flag is ignored, so no name or
            // times come back; a Windows IStream's Stat also returns the stream name unless the
            // flag asks it not to.
            Marshal.StructureToPtr(new System.Runtime.InteropServices.ComTypes.STATSTG { type = 2, cbSize = state.Store[state.Name].Length }, stat, false);
            return S_OK;
        }

        private static int NotImplemented(IntPtr self, IntPtr a, IntPtr b, IntPtr c, IntPtr d) => E_NOTIMPL;
    }
}

// Stand-in for the native half of the original assembly (the instrument's C++ data layouts and
// functions): unmanaged structs with the fields that the plug-in reads, empty structs for the
// layouts it only points at, the enums it names, and the native string with its own allocation.
using System;
using System.Runtime.InteropServices;

namespace Cicada
{
    public enum Pin { None, Pin1, Pin2, Pin3, Pin4, Pin5, Pin6, Pin7, Pin8, Pin9 }

    public enum CableEnd { None, Main, Remote }

    public enum WirePair { None, Pair1, Pair2, Pair3, Pair4 }

    public enum FiberMPOMultifiberConnectorType { NotSet, MPO, MMC }

    public static class Meascop
    {
        public enum LiaId { None, Lia212, Lia213, Lia224 }
    }

    /// <summary>
    /// The native string's storage: text under 16 bytes sits inline, longer text behind _Ptr.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct StringStorage
    {
        [FieldOffset(0)] public fixed sbyte _Buf[16];
        [FieldOffset(0)] public sbyte* _Ptr;
    }

    /// <summary>
    /// The native string: its storage, its length (reserved1) and its capacity (reserved2); a
    /// capacity of 16 or more means the text is in a separate buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct NativeText
    {
        public StringStorage _Bx;
        public uint reserved1;
        public uint reserved2;

        public int size()
        {
            return (int)reserved1;
        }

        public uint _Myres()
        {
            return reserved2;
        }

        public sbyte* _Myptr()
        {
            fixed (NativeText* self = &this)
            {
                return (sbyte*)self;
            }
        }

        public sbyte* _Getpval()
        {
            return _Bx._Ptr;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct InstrumentSettings
    {
        public int m_ccv3PositiveNegative;
        public int m_nV4PositiveNegative;
        public int m_nMicrowaveType;
        public int m_nMicrowaveInternalExt;
        public int m_nRfType;
        public int m_nRfInternalExt;
        public int m_nAfg;
        public int m_nInfraredPower;
        public int m_nInfraredDetPower;
        public int m_nLedLoPower;
        public NativeText m_cComment;
        public NativeText m_cComment2;
        public NativeText m_cComment3;
        public NativeText m_cTemplateResult;
        public NativeText m_cTemplateResultExperiment;
        public NativeText m_cDevice;
        public NativeText m_cDUT;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FiberLimitValues
    {
        public int Wavelength;
    }

    /// <summary>
    /// A fibre limit: its name, its method (2 is loss/length) and its per-wavelength values, held
    /// as a native array from Values up to ValuesEnd.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct FiberLimit
    {
        public NativeText Name;
        public int Method;
        public FiberLimitValues* Values;
        public FiberLimitValues* ValuesEnd;
    }

    public struct ScaledInt { }
    public struct Fiber { }
    public struct FiberPerWl { }
    public struct FiberOtdrTest { }
    public struct FiberOtdrSettings { }
    public struct FiberOtdrSettingsPerWl { }
    public struct FiberOtdrOverallResults { }
    public struct FiberOtdrOverallResultsPerWl { }
    public struct FiberOtdrEvent { }
    public struct FiberOtdrEventTable { }
    public struct FiberOtdrPlot { }
    public struct FiberOtdrPlots { }
    public struct FiberSr4731 { }
    public struct WireMapData { }
    public struct WiremapArtifactOpen { }
    public struct WiremapArtifactSplitPair { }
    public struct MPOFiberEndface { }
    public struct TrunkResultsPerFiber { }
    public struct FiberLossLengthTestMPOTrunk { }
}

namespace Project
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Core
    {
        public Cicada.NativeText Name;
    }
}

namespace FibDbus
{
    public struct OtdrSpan { }
}

public struct MantisWiremap { }

/// <summary>
/// The native allocator: native objects and string buffers live in unmanaged memory.
/// </summary>
public static unsafe class NativeModule
{
    public static void delete(void* ptr, uint size)
    {
        Marshal.FreeHGlobal((IntPtr)ptr);
    }

    /// <summary>
    /// Frees what the limit holds (a long name's buffer and its values), not the limit itself.
    /// </summary>
    public static void DestroyFiberLimit(Cicada.FiberLimit* limit)
    {
        NativeString.Free(&limit->Name);
        if (limit->Values != null)
        {
            Marshal.FreeHGlobal((IntPtr)limit->Values);
        }
        limit->Values = null;
        limit->ValuesEnd = null;
    }
}

public static unsafe class NativeString
{
    /// <summary>
    /// Sets the string to the count bytes at text: inline under 16 bytes, else in a native buffer
    /// of its own. A buffer the string held before is freed.
    /// </summary>
    public static void Assign(Cicada.NativeText* str, sbyte* text, uint count)
    {
        sbyte* target;
        if (count < 16)
        {
            Free(str);
            target = str->_Bx._Buf;
            str->reserved2 = 15;
        }
        else
        {
            target = (sbyte*)Marshal.AllocHGlobal((int)count + 1);
            Free(str);
            str->_Bx._Ptr = target;
            str->reserved2 = count;
        }
        Buffer.MemoryCopy(text, target, count + 1, count);
        target[count] = 0;
        str->reserved1 = count;
    }

    /// <summary>
    /// Frees a long string's buffer and leaves the string empty.
    /// </summary>
    public static void Free(Cicada.NativeText* str)
    {
        if (str->reserved2 >= 16)
        {
            Marshal.FreeHGlobal((IntPtr)str->_Bx._Ptr);
        }
        str->_Bx._Ptr = null;
        str->reserved1 = 0;
        str->reserved2 = 15;
    }
}

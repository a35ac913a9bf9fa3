/*
 * Wraps a native Cicada.FiberLimit as an OtdrLimit. The pointer constructor builds one
 * MantisWavelengthLimit view for each native values entry, and the name, method and wavelength
 * lookups read the native structure directly rather than copies of it. The views point into the
 * native values array, so they stop being valid once that memory is freed, which is why Clear
 * drops them together with the pointer. Both Dispose paths end in Clear. Clear destroys and frees
 * the native limit only when m_ownMantisLimit is set, and otherwise just forgets the pointer, so
 * calling it a second time does nothing more.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using TesterInterfaceBase;

namespace TesterCicada
{
    public partial class MantisFiberLimit : OtdrLimit, IDisposable
    {
        public unsafe MantisFiberLimit(Cicada.FiberLimit* pLimitCicada)
        {
            this.m_pMantisFibLim = pLimitCicada;
            this.m_wlLimits = new List<MantisWavelengthLimit>();
            this.ParseWavelengthLimits();
        }

        /// <summary>
        /// With no native limit, IsLossLength returns false, GetName returns "", and the wavelength
        /// list stays empty, so every lookup returns null.
        /// </summary>
        public unsafe MantisFiberLimit()
        {
            this.m_pMantisFibLim = null;            
            this.m_wlLimits = new List<MantisWavelengthLimit>();
        }

        private void Destroy()
        {
            this.ReleaseNative();
        }

        private void ReleaseNative()
        {
            this.Clear();
        }

        public unsafe void Clear()
        {
            if (this.m_pMantisFibLim != null)
            {
                // When the limit is not owned, the native memory is left to whoever allocated it,
                // and only the reference is dropped below.
                if (this.m_ownMantisLimit)
                {
                    Cicada.FiberLimit* ptr = this.m_pMantisFibLim;
                    NativeModule.DestroyFiberLimit(ptr);
                    NativeModule.delete(ptr, 0xac);
                }
                this.m_pMantisFibLim = null;
            }
            // The views are cleared together with the pointer because each one points into the
            // native values array.
            this.m_wlLimits.Clear();
            // Keeps this object reachable until the native access above has finished.
            GC.KeepAlive(this);
        }

        public unsafe bool IsLossLength()
        {
            Cicada.FiberLimit* ptr = this.m_pMantisFibLim;
            // True only when the native Method equals 2. It is false without a native limit.
            return ptr != null && ptr->Method == 2;
        }

        public unsafe string GetName()
        {
            if (this.m_pMantisFibLim != null)
            {
                var name = &this.m_pMantisFibLim->Name;
                sbyte* ptr = (sbyte*)name;
                // The text is read through _Bx._Ptr when reserved2 is 16 or more. Below 16 it is
                // read from the start of the Name structure itself.
                if (16 <= name->reserved2)
                {
                    ptr = (sbyte*)name->_Bx._Ptr;
                }
                // Reads bytes up to the first zero byte, unlike GetProjectName, which takes an
                // explicit length.
                string result = new string(ptr);
                GC.KeepAlive(this);
                return result;
            }
            GC.KeepAlive(this);
            return "";
        }

        /// <summary>
        /// One wavelength view for each native value of the limit, in native order.
        /// </summary>
        private unsafe void ParseWavelengthLimits()
        {
            Cicada.FiberLimit* limit = this.m_pMantisFibLim;
            if (limit != null)
            {
                // Walks from Values up to, but not including, ValuesEnd. When ValuesEnd equals
                // Values, no views are added.
                for (Cicada.FiberLimitValues* values = limit->Values; values < limit->ValuesEnd; values++)
                {
                    this.m_wlLimits.Add(new MantisWavelengthLimit(values));
                }
            }
        }

        public int GetWavelengthCount()
        {
            return this.m_wlLimits.Count;
        }

        public MantisWavelengthLimit GetWavelenghtLimit(int i)
        {
            // An index outside 0..Count-1 returns null instead of throwing.
            if (i >= 0 && i < this.m_wlLimits.Count)
            {
                return this.m_wlLimits[i];
            }
            return null;
        }

        public override OtdrWavelengthLimit GetOtdrWavelengthLimit(int wavelength)
        {
            int index = 0;
            if (0 < this.m_wlLimits.Count)
            {
                // Linear scan that skips null entries and returns the first view whose wavelength
                // matches. With views for 850 and 1310, asking for 1310 returns the second view,
                // and asking for 1300 runs past the end and returns null.
                while (this.m_wlLimits[index] == null || this.m_wlLimits[index].Wavelength() != wavelength)
                {
                    index++;
                    if (index >= this.m_wlLimits.Count)
                    {
                        return null;
                    }
                }
                return this.m_wlLimits[index];
            }
            return null;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both branches end in Clear through Destroy or ReleaseNative, so disposing and the
            // non-disposing path release the native limit the same way.
            if (disposing)
            {
                this.Destroy();
                return;
            }
            this.ReleaseNative();
        }

        public sealed override void Dispose()
        {
            this.Dispose(true);
            // Dispose(true) has already released everything, so no finalizer pass is needed for
            // this object.
            GC.SuppressFinalize(this);
        }

        private unsafe Cicada.FiberLimit* m_pMantisFibLim;

        /// <summary>
        /// One view per native values entry, in native order. The list is filled only by the
        /// pointer constructor.
        /// </summary>
        private List<MantisWavelengthLimit> m_wlLimits;

        private bool m_ownMantisLimit;
    }
}

/*
 * Gives a wavelength view over one native FiberLimitValues entry by holding its pointer.
 * Wavelength reads the entry each time it is called, or returns 0 for a null pointer, so the entry
 * must stay allocated while the view is used.
 */
using TesterInterfaceBase;

namespace TesterCicada
{
    public class MantisWavelengthLimit : OtdrWavelengthLimit
    {
        public unsafe MantisWavelengthLimit(Cicada.FiberLimitValues* pLimVals)
        {
            this.m_pLimVals = pLimVals;
        }

        public unsafe int Wavelength()
        {
            Cicada.FiberLimitValues* limitValues = this.m_pLimVals;
            if (limitValues != null)
            {
                return limitValues->Wavelength;
            }
            return 0;
        }

        private unsafe Cicada.FiberLimitValues* m_pLimVals;
    }
}

/*
 * Holds one block of native Cicada instrument settings and translates the tester framework's
 * generic setup values to and from its fields. Open allocates and zero-fills the block. Close
 * frees its seven native strings and then the block. Every getter and setter first checks m_open
 * and the block pointer, so calls made before Open or after Close return -1 or null, or change
 * nothing. Enum values are mapped field by field, sometimes to the instrument's own numeric codes,
 * and strings are copied through a temporary ANSI buffer. The remaining overrides report fixed
 * capabilities, limits and allowed characters to the framework.
 */
using System;

using TesterInterfaceBase;
using TesterInterfaceBase.Communication;

// this is the Cicada specification
using Cicada;

using System.Runtime.InteropServices;

namespace TesterCicada
{
    // structure extended from TesterSetups
    public class CicadaSetups : TesterSetups, IDisposable
    {
        // settings pointer needs to be kept alive
        unsafe Cicada.InstrumentSettings* m_pSettings = null;

        // constructor
        public unsafe CicadaSetups() : base()
        {

        }

        // open the setups on new, zeroed native settings
        public unsafe override void Open()
        {
            // The base Open runs first. The block is then allocated only when none is held, so
            // calling Open twice keeps the current values instead of allocating a second block.
            base.Open();
            if (m_pSettings == null)
            {
                // Marshal.AllocHGlobal returns uninitialised memory, so the default-struct
                // assignment on the next line is what makes the whole block zero bytes before any
                // getter or setter reads it.
                m_pSettings = (Cicada.InstrumentSettings*)Marshal.AllocHGlobal(sizeof(Cicada.InstrumentSettings));
                *m_pSettings = new Cicada.InstrumentSettings();
            }
        }

        // close the setups and free the native settings with their string buffers
        public unsafe override void Close()
        {
            // The pointer is copied to a local and the field is cleared before anything is freed.
            // From here on the getters and setters, which test m_pSettings, see no block, and a
            // second Close skips the native release.
            var settings = m_pSettings;
            if (settings != null)
            {
                m_pSettings = null;
                // Each string member that SetSettingString can fill is released before the block
                // itself. Freeing the block first would leave any separately held string buffers
                // with nothing pointing to them.
                NativeString.Free(&settings->m_cComment);
                NativeString.Free(&settings->m_cComment2);
                NativeString.Free(&settings->m_cComment3);
                NativeString.Free(&settings->m_cTemplateResult);
                NativeString.Free(&settings->m_cTemplateResultExperiment);
                NativeString.Free(&settings->m_cDevice);
                NativeString.Free(&settings->m_cDUT);
                // The block is released, using its struct size, only after all seven strings have
                // been freed.
                NativeModule.delete(settings, (uint)sizeof(Cicada.InstrumentSettings));
            }
            // The base Close runs whether or not a block was held.
            base.Close();
        }

        /// <summary>
        /// Reached only from Dispose(bool) with disposing true. All the actual cleanup is done by
        /// Close.
        /// </summary>
        private void dispose()
        {
            // close the native settings
            Close();

        }

        // get enum arrays
        public override int[] GetEnumArray(SetupType sType)
        {
            // Returns the values a caller may offer for one enum setup type, and each value listed
            // here is handled by SetSettingEnum for the same type. Magnet, xenon, xenon power and
            // any type without a case return null, so callers must check for null before
            // iterating.
            int[] retArray = null;
            switch (sType)
            {

                case SetupType.SETUP_ENUM_MW_TYPE:
                    {
                        // Only two microwave choices exist, and GetSettingEnum reports any stored
                        // code other than NONE as GUNN.
                        int[] mwTypes = { (int)SetupEnums.SetupMicrowave.SETUP_MW_ENUM_NONE, (int)SetupEnums.SetupMicrowave.SETUP_MW_ENUM_GUNN };
                        retArray = mwTypes;
                        break;
                    }
                case SetupType.SETUP_ENUM_MW_REL:
                    {
                        // SetSettingEnum turns these two values into 1 for internal and 0 for
                        // external in the native block.
                        int[] mwRel = { (int)SetupEnums.SetupMicrowaveRel.SETUP_MW_REL_ENUM_INTERNAL, (int)SetupEnums.SetupMicrowaveRel.SETUP_MW_REL_ENUM_EXTERNAL };
                        retArray = mwRel;
                        break;
                    }

                case SetupType.SETUP_ENUM_RF_TYPE:
                    {
                        // These six RF models are the same six that GetSettingEnum passes through.
                        // A stored RF code outside this set reads back as NONE.
                        int[] rfTypes = { (int)SetupEnums.SetupRf.SETUP_RF_ENUM_NONE, (int)SetupEnums.SetupRf.SETUP_RF_ENUM_MODEL_50_200_250,
                                          (int)SetupEnums.SetupRf.SETUP_RF_ENUM_MODEL_50_500_600, (int)SetupEnums.SetupRf.SETUP_RF_ENUM_MODEL_50_1000,
                                          (int)SetupEnums.SetupRf.SETUP_RF_ENUM_OVEN_OSCILLATOR, (int)SetupEnums.SetupRf.SETUP_RF_ENUM_50_250_ROHDE_SCHWARZ };

                        retArray = rfTypes;
                        break;
                    }

                case SetupType.SETUP_ENUM_RF_REL:
                    {
                        int[] rfRel = { (int)SetupEnums.SetupRfRel.SETUP_RF_REL_ENUM_INTERNAL, (int)SetupEnums.SetupRfRel.SETUP_RF_REL_ENUM_EXTERNAL };
                        retArray = rfRel;
                        break;
                    }

                case SetupType.SETUP_V3_POS_NEG:
                    {
                        // V3 and V4 offer the same two signs, but V3 stores the enum value
                        // directly while V4 stores 1 or 0 in the native block.
                        int[] v3PosNeg = { (int)SetupEnums.SetupPosNeg.SETUP_POS_NEG_ENUM_POSITIVE, (int)SetupEnums.SetupPosNeg.SETUP_POS_NEG_ENUM_NEGATIVE };
                        retArray = v3PosNeg;
                        break;
                    }

                case SetupType.SETUP_V4_POS_NEG:
                    {
                        int[] v4PosNeg = { (int)SetupEnums.SetupPosNeg.SETUP_POS_NEG_ENUM_POSITIVE, (int)SetupEnums.SetupPosNeg.SETUP_POS_NEG_ENUM_NEGATIVE };
                        retArray = v4PosNeg;
                        break;
                    }

                case SetupType.SETUP_ENUM_AFG_TYPE:
                    {
                        // There are eleven waveform generator choices, and SetSettingEnum turns
                        // each into an instrument code from 0 to 10. The order here does not
                        // follow the stored codes: PERIODIC_W, listed second, is stored as 4.
                        int[] afgTypes = { (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_NONE, (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_PERIODIC_W,
                                           (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_FIXED_W, (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_TUNABLE_W,
                                           (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_FIXED_FREQ, (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_BOTH,
                                           (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_TUNABLE_FREQ, (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_FIXED_W_FIXED_FREQ,
                                           (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_FIXED_FREQ_HI_V,(int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_FIXED_W_FREQ_HI_V,
                                           (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_BOTH_HI_V };


                        retArray = afgTypes;
                        break;
                    }

                case SetupType.SETUP_ENUM_MAGNET:
                    {
                        // Magnet, xenon and xenon power have no list. The matching getter cases
                        // return -1 and the matching setter cases write nothing.
                        retArray = null;
                        break;
                    }

                case SetupType.SETUP_ENUM_XENON:
                    {
                        retArray = null;
                        break;
                    }

                case SetupType.SETUP_ENUM_XENON_POWER:
                    {
                        retArray = null;
                        break;
                    }

                case SetupType.SETUP_ENUM_IR_POWER:
                    {
                        // Infrared power offers PWR_0 to PWR_3, and the setter stores them
                        // unchanged.
                        int[] irPowers = { (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_0, (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_1,
                                           (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_2, (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_3 };

                        retArray = irPowers;
                        break;
                    }

                case SetupType.SETUP_ENUM_IR_DET_POWER:
                    {

                        // The detector list skips PWR_1 and adds PWR_4. In SetSettingEnum these
                        // four values map onto stored codes 0 to 3; for example PWR_4 is stored as
                        // 3.
                        int[] irDetPowers = { (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_0, (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_2,
                                              (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_3, (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_4 };

                        retArray = irDetPowers;
                        break;
                    }

                case SetupType.SETUP_ENUM_LEDPWR:
                    {
                        // HI and LOW are stored as their own enum values in m_nLedLoPower.
                        int[] ledPwr = { (int)SetupEnums.SetupLedpwr.SETUP_LEDPWR_ENUM_HI, (int)SetupEnums.SetupLedpwr.SETUP_LEDPWR_ENUM_LOW };
                        retArray = ledPwr;
                        break;
                    }

                // Any other type leaves retArray null.
                default:
                    break;
            }
            return retArray;
        }

        /// <summary>
        /// Marshals the bool result as a single byte for native callers.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool HasType(SetupType type)
        {
            // Returns true for eleven types: the UV and H switches plus nine enum types. Every
            // other type gives false.
            switch (type)
            {
                case SetupType.SETUP_UV_ON:
                case SetupType.SETUP_H_ON:
                case SetupType.SETUP_ENUM_MW_TYPE:
                case SetupType.SETUP_ENUM_MW_REL:
                case SetupType.SETUP_ENUM_RF_TYPE:
                case SetupType.SETUP_ENUM_RF_REL:
                case SetupType.SETUP_V3_POS_NEG:
                case SetupType.SETUP_V4_POS_NEG:
                case SetupType.SETUP_ENUM_AFG_TYPE:
                case SetupType.SETUP_ENUM_IR_POWER:
                case SetupType.SETUP_ENUM_IR_DET_POWER:
                    return true;

                default:
                    break;

            }

            return false;
        }

        // enums settings getter
        // takes in selection from enum list
        public unsafe override int GetSettingEnum(SetupType type)
        {
            // Returns -1 when the setups are not open, when no block is held, or for a type with
            // no case below. Otherwise each case turns the stored native value into a framework
            // value. Unknown stored values fall back to a listed value, except AFG codes 11 to 14,
            // which are returned raw.
            if (m_open)
            {
                if(m_pSettings != null)
                {
                    var settings = m_pSettings;
                    switch (type)
                    {
                        case SetupType.SETUP_V3_POS_NEG:
                            {
                                // V3 keeps the framework value in the native field. Only an exact
                                // NEGATIVE reads as negative, and any other number is reported as
                                // POSITIVE.
                                return settings->m_ccv3PositiveNegative == (int)SetupEnums.SetupPosNeg.SETUP_POS_NEG_ENUM_NEGATIVE ? (int)SetupEnums.SetupPosNeg.SETUP_POS_NEG_ENUM_NEGATIVE : (int)SetupEnums.SetupPosNeg.SETUP_POS_NEG_ENUM_POSITIVE;
                            }

                        // the instrument stores 1 for positive
                        case SetupType.SETUP_V4_POS_NEG:
                            {
                                // Any nonzero value reads as POSITIVE. The setter writes only 1 or
                                // 0, and a block freshly zeroed by Open reads NEGATIVE.
                                return settings->m_nV4PositiveNegative == 0 ? (int)SetupEnums.SetupPosNeg.SETUP_POS_NEG_ENUM_NEGATIVE : (int)SetupEnums.SetupPosNeg.SETUP_POS_NEG_ENUM_POSITIVE;
                            }

                        case SetupType.SETUP_ENUM_MW_TYPE:
                            {
                                // Only NONE reads as NONE, and every other stored code is reported
                                // as GUNN.
                                return settings->m_nMicrowaveType == (int)SetupEnums.SetupMicrowave.SETUP_MW_ENUM_NONE ? (int)SetupEnums.SetupMicrowave.SETUP_MW_ENUM_NONE : (int)SetupEnums.SetupMicrowave.SETUP_MW_ENUM_GUNN;
                            }

                        // the instrument stores 1 for internal
                        case SetupType.SETUP_ENUM_MW_REL:
                            {
                                // 0 is external and any nonzero value is internal, so a block
                                // freshly zeroed by Open reads EXTERNAL.
                                return settings->m_nMicrowaveInternalExt == 0 ? (int)SetupEnums.SetupMicrowaveRel.SETUP_MW_REL_ENUM_EXTERNAL : (int)SetupEnums.SetupMicrowaveRel.SETUP_MW_REL_ENUM_INTERNAL;
                            }

                        case SetupType.SETUP_ENUM_RF_TYPE:
                            {
                                // The stored RF code is the framework value itself. The six known
                                // models pass through, and any other number falls back to NONE.
                                if( settings->m_nRfType == (int)SetupEnums.SetupRf.SETUP_RF_ENUM_NONE ) 
                                    return (int)SetupEnums.SetupRf.SETUP_RF_ENUM_NONE;
                                else if (settings->m_nRfType == (int)SetupEnums.SetupRf.SETUP_RF_ENUM_MODEL_50_200_250)
                                    return (int)SetupEnums.SetupRf.SETUP_RF_ENUM_MODEL_50_200_250;
                                else if(settings->m_nRfType == (int)SetupEnums.SetupRf.SETUP_RF_ENUM_MODEL_50_500_600)
                                    return (int)SetupEnums.SetupRf.SETUP_RF_ENUM_MODEL_50_500_600;
                                else if(settings->m_nRfType == (int)SetupEnums.SetupRf.SETUP_RF_ENUM_MODEL_50_1000)
                                    return (int)SetupEnums.SetupRf.SETUP_RF_ENUM_MODEL_50_1000;
                                else if (settings->m_nRfType == (int)SetupEnums.SetupRf.SETUP_RF_ENUM_OVEN_OSCILLATOR)
                                    return (int)SetupEnums.SetupRf.SETUP_RF_ENUM_OVEN_OSCILLATOR;
                                else if (settings->m_nRfType == (int)SetupEnums.SetupRf.SETUP_RF_ENUM_50_250_ROHDE_SCHWARZ)
                                    return (int)SetupEnums.SetupRf.SETUP_RF_ENUM_50_250_ROHDE_SCHWARZ;
                                else
                                    return (int)SetupEnums.SetupRf.SETUP_RF_ENUM_NONE;

                            }

                        case SetupType.SETUP_ENUM_RF_REL:
                            {                               
                                // Only an exact EXTERNAL reads as external, and any other stored
                                // value is reported as INTERNAL.
                                return settings->m_nRfInternalExt == (int)SetupEnums.SetupRfRel.SETUP_RF_REL_ENUM_EXTERNAL ? (int)SetupEnums.SetupRfRel.SETUP_RF_REL_ENUM_EXTERNAL : (int)SetupEnums.SetupRfRel.SETUP_RF_REL_ENUM_INTERNAL;
                            }

                        // the instrument uses its own waveform generator codes
                        case SetupType.SETUP_ENUM_AFG_TYPE:
                            {
                                // Codes 1 to 10 translate back through the inverse of the table in
                                // SetSettingEnum: for example, stored 4 gives PERIODIC_W and
                                // stored 9 gives TUNABLE_FREQ. Code 0 and anything outside 1 to 14
                                // give NONE.
                                switch (settings->m_nAfg)
                                {
                                    case 1:
                                        return (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_FIXED_FREQ;
                                    case 2:
                                        return (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_FIXED_W;
                                    case 3:
                                        return (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_TUNABLE_W;
                                    case 4:
                                        return (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_PERIODIC_W;
                                    case 5:
                                        return (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_BOTH;
                                    case 6:
                                        return (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_FIXED_W_FIXED_FREQ;
                                    case 7:
                                        return (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_FIXED_FREQ_HI_V;
                                    case 8:
                                        return (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_FIXED_W_FREQ_HI_V;
                                    case 9:
                                        return (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_TUNABLE_FREQ;
                                    case 10:
                                        return (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_BOTH_HI_V;
                                    case 11:
                                    case 12:
                                    case 13:
                                    case 14:
                                        // Instrument codes 11 to 14 have no framework name and are
                                        // returned as the raw number, which may lie outside
                                        // GetEnumArray's list. The setter accepts the same raw
                                        // range, so these codes round-trip unchanged.
                                        return settings->m_nAfg;
                                    default:
                                        return (int)SetupEnums.SetupAfg.SETUP_AFG_ENUM_NONE;
                                }
                            }

                        // throw away
                        case SetupType.SETUP_ENUM_MAGNET:
                            {
                                // Magnet, xenon and xenon power are not read from the block, so
                                // each returns -1, the same result as an unknown type.
                                return -1;
                            }

                        // throw away
                        case SetupType.SETUP_ENUM_XENON:
                            {
                                return -1;
                            }

                        // throw away
                        case SetupType.SETUP_ENUM_XENON_POWER:
                            {
                                return -1;
                            }
                        // SETUP_ENUM_IR_POWER
                        case SetupType.SETUP_ENUM_IR_POWER:
                            {
                                // Stored infrared power is the framework value itself. PWR_0 to
                                // PWR_3 pass through, and any other number falls back to PWR_1,
                                // not PWR_0.
                                if (settings->m_nInfraredPower == (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_0)
                                {
                                    return (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_0;
                                }
                                else if (settings->m_nInfraredPower == (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_1)
                                {
                                    return (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_1;
                                }
                                else if (settings->m_nInfraredPower == (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_2)
                                {
                                    return (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_2;
                                }
                                else if (settings->m_nInfraredPower == (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_3)
                                {
                                    return (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_3;
                                }
                                else
                                {
                                    return (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_1;
                                }
                            }

                        // SETUP_ENUM_IR_DET_POWER, the instrument stores 0 to 3
                        case SetupType.SETUP_ENUM_IR_DET_POWER:
                            {
                                // This is the inverse of the setter's table: 0 gives PWR_0, 2
                                // gives PWR_3 and 3 gives PWR_4. A stored 1, which the setter
                                // writes for PWR_2, or any other value reads as PWR_2.
                                if (settings->m_nInfraredDetPower == 0)
                                {
                                    return (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_0;
                                }
                                else if (settings->m_nInfraredDetPower == 2)
                                {
                                    return (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_3;
                                }
                                else if (settings->m_nInfraredDetPower == 3)
                                {
                                    return (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_4;
                                }
                                else
                                {
                                    return (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_2;
                                }
                            }
                        // SETUP_ENUM_LEDPWR
                        case SetupType.SETUP_ENUM_LEDPWR:
                            {
                                // Only HI reads as HI, and any other stored value is reported as
                                // LOW.
                                return settings->m_nLedLoPower == (int)SetupEnums.SetupLedpwr.SETUP_LEDPWR_ENUM_HI ? (int)SetupEnums.SetupLedpwr.SETUP_LEDPWR_ENUM_HI : (int)SetupEnums.SetupLedpwr.SETUP_LEDPWR_ENUM_LOW;
                            }

                        default:
                            {
                                break;
                            }

                    }
                }
            }

            // Reached when not open, when no block is held, or for a type without a case.
            return -1;
        }

        // enums settings setter
        public unsafe override void SetSettingEnum(SetupType type, int enumValue)
        {
            // Does nothing unless the setups are open with a block held. Each case casts enumValue
            // to that type's enum and writes only for the named values it lists. Any other value
            // leaves the stored field as it was and reports no error; the one exception is the raw
            // AFG range 11 to 14.
            if (m_open)
            {
                if( m_pSettings != null )
                {
                    var settings = m_pSettings;
                    switch (type)
                    {
                        case SetupType.SETUP_V3_POS_NEG:
                            {
                                switch ((SetupEnums.SetupPosNeg)enumValue)
                                {
                                    case SetupEnums.SetupPosNeg.SETUP_POS_NEG_ENUM_POSITIVE:
                                        // V3 stores the framework value unchanged, which is why
                                        // the getter compares the field against NEGATIVE directly.
                                        settings->m_ccv3PositiveNegative = (int)SetupEnums.SetupPosNeg.SETUP_POS_NEG_ENUM_POSITIVE;
                                        break;

                                    case SetupEnums.SetupPosNeg.SETUP_POS_NEG_ENUM_NEGATIVE:
                                        settings->m_ccv3PositiveNegative = (int)SetupEnums.SetupPosNeg.SETUP_POS_NEG_ENUM_NEGATIVE;
                                        break;
                                }

                                break;
                            }

                        // the instrument stores 1 for positive
                        case SetupType.SETUP_V4_POS_NEG:
                            {
                                switch ((SetupEnums.SetupPosNeg)enumValue)
                                {
                                    case SetupEnums.SetupPosNeg.SETUP_POS_NEG_ENUM_POSITIVE:
                                        settings->m_nV4PositiveNegative = 1;
                                        break;

                                    case SetupEnums.SetupPosNeg.SETUP_POS_NEG_ENUM_NEGATIVE:
                                        // Negative is 0, the same value Open leaves in the field.
                                        settings->m_nV4PositiveNegative = 0;
                                        break;
                                }

                                break;
                            }

                        case SetupType.SETUP_ENUM_MW_TYPE:
                            {
                                switch ((SetupEnums.SetupMicrowave)enumValue)
                                {
                                    case SetupEnums.SetupMicrowave.SETUP_MW_ENUM_NONE:
                                        // Microwave type is stored as the framework value, and any
                                        // other value is ignored.
                                        settings->m_nMicrowaveType = (int)SetupEnums.SetupMicrowave.SETUP_MW_ENUM_NONE;
                                        break;

                                    case SetupEnums.SetupMicrowave.SETUP_MW_ENUM_GUNN:
                                        settings->m_nMicrowaveType = (int)SetupEnums.SetupMicrowave.SETUP_MW_ENUM_GUNN;
                                        break;
                                }

                                break;
                            }

                        // the instrument stores 1 for internal
                        case SetupType.SETUP_ENUM_MW_REL:
                            {
                                switch ((SetupEnums.SetupMicrowaveRel)enumValue)
                                {
                                    case SetupEnums.SetupMicrowaveRel.SETUP_MW_REL_ENUM_INTERNAL:
                                        settings->m_nMicrowaveInternalExt = 1;
                                        break;

                                    case SetupEnums.SetupMicrowaveRel.SETUP_MW_REL_ENUM_EXTERNAL:
                                        // External is 0, the same value Open leaves in the field.
                                        settings->m_nMicrowaveInternalExt = 0;
                                        break;

                                }

                                break;
                            }                      

                        case SetupType.SETUP_ENUM_RF_TYPE:
                            {
                                switch ((SetupEnums.SetupRf)enumValue)
                                {
                                    // RF model is stored as the framework value. The six cases
                                    // match GetEnumArray's RF list, and any other value leaves
                                    // m_nRfType unchanged.
                                    case SetupEnums.SetupRf.SETUP_RF_ENUM_NONE:
                                        settings->m_nRfType = (int)SetupEnums.SetupRf.SETUP_RF_ENUM_NONE;
                                        break;
                                    case SetupEnums.SetupRf.SETUP_RF_ENUM_MODEL_50_200_250:
                                        settings->m_nRfType = (int)SetupEnums.SetupRf.SETUP_RF_ENUM_MODEL_50_200_250;
                                        break;
                                    case SetupEnums.SetupRf.SETUP_RF_ENUM_MODEL_50_500_600:
                                        settings->m_nRfType = (int)SetupEnums.SetupRf.SETUP_RF_ENUM_MODEL_50_500_600;
                                        break;
                                    case SetupEnums.SetupRf.SETUP_RF_ENUM_MODEL_50_1000:
                                        settings->m_nRfType = (int)SetupEnums.SetupRf.SETUP_RF_ENUM_MODEL_50_1000;
                                        break;
                                    case SetupEnums.SetupRf.SETUP_RF_ENUM_OVEN_OSCILLATOR:
                                        settings->m_nRfType = (int)SetupEnums.SetupRf.SETUP_RF_ENUM_OVEN_OSCILLATOR;
                                        break;
                                    case SetupEnums.SetupRf.SETUP_RF_ENUM_50_250_ROHDE_SCHWARZ:
                                        settings->m_nRfType = (int)SetupEnums.SetupRf.SETUP_RF_ENUM_50_250_ROHDE_SCHWARZ;
                                        break;

                                }

                                break;
                            }

                        case SetupType.SETUP_ENUM_RF_REL:
                            {
                                switch ((SetupEnums.SetupRfRel)enumValue)
                                {
                                    case SetupEnums.SetupRfRel.SETUP_RF_REL_ENUM_INTERNAL:
                                        // RF internal or external is stored as the framework
                                        // value, unlike the microwave flag, which uses 1 and 0.
                                        settings->m_nRfInternalExt = (int)SetupEnums.SetupRfRel.SETUP_RF_REL_ENUM_INTERNAL;
                                        break;

                                    case SetupEnums.SetupRfRel.SETUP_RF_REL_ENUM_EXTERNAL:
                                        settings->m_nRfInternalExt = (int)SetupEnums.SetupRfRel.SETUP_RF_REL_ENUM_EXTERNAL;
                                        break;

                                }

                                break;
                            }

                        // the instrument uses its own waveform generator codes
                        case SetupType.SETUP_ENUM_AFG_TYPE:
                            {
                                // Translates each framework AFG value to the instrument's code
                                // from 0 to 10. GetSettingEnum holds the inverse table, so a
                                // change here must be mirrored there or values will not read back
                                // the same. Example: TUNABLE_FREQ is written as 9 and read back
                                // from 9 as TUNABLE_FREQ.
                                switch ((SetupEnums.SetupAfg)enumValue)
                                {
                                    case SetupEnums.SetupAfg.SETUP_AFG_ENUM_NONE:
                                        settings->m_nAfg = 0;
                                        break;
                                    case SetupEnums.SetupAfg.SETUP_AFG_ENUM_PERIODIC_W:
                                        settings->m_nAfg = 4;
                                        break;
                                    case SetupEnums.SetupAfg.SETUP_AFG_ENUM_FIXED_W:
                                        settings->m_nAfg = 2;
                                        break;
                                    case SetupEnums.SetupAfg.SETUP_AFG_ENUM_TUNABLE_W:
                                        settings->m_nAfg = 3;
                                        break;
                                    case SetupEnums.SetupAfg.SETUP_AFG_ENUM_FIXED_FREQ:
                                        settings->m_nAfg = 1;
                                        break;
                                    case SetupEnums.SetupAfg.SETUP_AFG_ENUM_BOTH:
                                        settings->m_nAfg = 5;
                                        break;
                                    case SetupEnums.SetupAfg.SETUP_AFG_ENUM_TUNABLE_FREQ:
                                        settings->m_nAfg = 9;
                                        break;
                                    case SetupEnums.SetupAfg.SETUP_AFG_ENUM_FIXED_W_FIXED_FREQ:
                                        settings->m_nAfg = 6;
                                        break;
                                    case SetupEnums.SetupAfg.SETUP_AFG_ENUM_FIXED_FREQ_HI_V:
                                        settings->m_nAfg = 7;
                                        break;
                                    case SetupEnums.SetupAfg.SETUP_AFG_ENUM_FIXED_W_FREQ_HI_V:
                                        settings->m_nAfg = 8;
                                        break;
                                    case SetupEnums.SetupAfg.SETUP_AFG_ENUM_BOTH_HI_V:
                                        settings->m_nAfg = 10;
                                        break;
                                    default:
                                        // A value that matches no named case is stored raw only
                                        // when it lies from 11 to 14. For example, 12 is stored as
                                        // 12, while 15 or -1 leave m_nAfg unchanged.
                                        if (enumValue >= 11 && enumValue <= 14)
                                        {
                                            settings->m_nAfg = enumValue;
                                        }
                                        break;
                                }

                                break;
                            }


                        // throw away
                        case SetupType.SETUP_ENUM_MAGNET:
                            {
                                // Magnet, xenon and xenon power are accepted, but nothing is
                                // written for them.
                                break;
                            }

                        // throw away
                        case SetupType.SETUP_ENUM_XENON:
                            {
                                break;
                            }

                        // throw away
                        case SetupType.SETUP_ENUM_XENON_POWER:
                            {
                                break;
                            }
                       
                        // SETUP_ENUM_IR_POWER
                        case SetupType.SETUP_ENUM_IR_POWER:
                            {
                                // Only PWR_0 to PWR_3 are written, unchanged. PWR_4 or any other
                                // value leaves the field as it was.
                                switch ((SetupEnums.SetupInfraredPwr)enumValue)
                                {
                                    case SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_0:
                                        settings->m_nInfraredPower = (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_0;
                                        break;
                                    case SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_1:
                                        settings->m_nInfraredPower = (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_1;
                                        break;
                                    case SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_2:
                                        settings->m_nInfraredPower = (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_2;
                                        break;
                                    case SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_3:
                                        settings->m_nInfraredPower = (int)SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_3;
                                        break;
                                }

                                break;
                            }

                        // SETUP_ENUM_IR_DET_POWER, the instrument stores 0 to 3
                        case SetupType.SETUP_ENUM_IR_DET_POWER:
                            {
                                // The framework steps are compressed onto codes 0 to 3: PWR_0 to
                                // 0, PWR_2 to 1, PWR_3 to 2 and PWR_4 to 3. PWR_1 has no code here
                                // and leaves the field unchanged.
                                switch ((SetupEnums.SetupInfraredPwr)enumValue)
                                {
                                    case SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_0:
                                        settings->m_nInfraredDetPower = 0;
                                        break;
                                    case SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_2:
                                        settings->m_nInfraredDetPower = 1;
                                        break;
                                    case SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_3:
                                        settings->m_nInfraredDetPower = 2;
                                        break;
                                    case SetupEnums.SetupInfraredPwr.SETUP_IR_PWR_4:
                                        settings->m_nInfraredDetPower = 3;
                                        break;
                                }

                                break;
                            }

                        // SETUP_ENUM_LEDPWR
                        case SetupType.SETUP_ENUM_LEDPWR:
                            {
                                // LED power is stored as the framework value in m_nLedLoPower, and
                                // the getter reads it back by comparing with HI.
                                switch ((SetupEnums.SetupLedpwr)enumValue)
                                {
                                    case SetupEnums.SetupLedpwr.SETUP_LEDPWR_ENUM_HI:
                                        settings->m_nLedLoPower = (int)SetupEnums.SetupLedpwr.SETUP_LEDPWR_ENUM_HI;
                                        break;
                                    case SetupEnums.SetupLedpwr.SETUP_LEDPWR_ENUM_LOW:
                                        settings->m_nLedLoPower = (int)SetupEnums.SetupLedpwr.SETUP_LEDPWR_ENUM_LOW;
                                        break;
                                }

                                break;
                            }

                        default:
                            {
                                break;
                            }

                    }
                }
            }
        }


        // string settings getter
        public unsafe override string GetSettingString(SetupType type, int instance)
        {
            // Copies one of the seven native strings into a new managed string. Returns null when
            // not open, when no block is held, or for any other type. The pointer is read before
            // the m_open test but is dereferenced only inside it.
            var settings = m_pSettings;

            if (m_open && settings != null)
            {
                switch (type)
                {
                    case SetupType.SETUP_COMMENT:
                        {
                            // The characters come from _Myptr unless _Myres is 16 or more, in
                            // which case _Getpval gives the buffer to read. All seven cases use
                            // this same check, so a change to how the native string is laid out
                            // has to be applied to each of them.
                            sbyte* csz = settings->m_cComment._Myptr();
                            if (settings->m_cComment._Myres() >= 16u)
                            {
                                csz = settings->m_cComment._Getpval();
                            }

                            // new string(sbyte*) reads up to the first zero byte and builds a
                            // managed copy, so the returned value no longer depends on the native
                            // buffer.
                            string result = new string(csz);
                            // Keeps this instance reachable until the copy is made, because before
                            // that point only a raw pointer into memory it owns is in use.
                            GC.KeepAlive(this);
                            return result;
                        }

                    case SetupType.SETUP_COMMENT2:
                        {
                            sbyte* csz = settings->m_cComment2._Myptr();
                            if (settings->m_cComment2._Myres() >= 16u)
                            {
                                csz = settings->m_cComment2._Getpval();
                            }

                            string result = new string(csz);
                            GC.KeepAlive(this);
                            return result;
                        }

                    case SetupType.SETUP_COMMENT3:
                        {
                            sbyte* csz = settings->m_cComment3._Myptr();
                            if (settings->m_cComment3._Myres() >= 16u)
                            {
                                csz = settings->m_cComment3._Getpval();
                            }

                            string result = new string(csz);
                            GC.KeepAlive(this);
                            return result;
                        }

                    case SetupType.SETUP_DEF_RES_NAME:
                        {
                            // The same lookup as the comment case, applied to the result template
                            // string.
                            sbyte* csz = settings->m_cTemplateResult._Myptr();
                            if (settings->m_cTemplateResult._Myres() >= 16u)
                            {
                                csz = settings->m_cTemplateResult._Getpval();
                            }


                            string result = new string(csz);
                            GC.KeepAlive(this);
                            return result;
                        }

                    case SetupType.SETUP_DEF_RES_EXP_NAME:
                        {
                            sbyte* csz = settings->m_cTemplateResultExperiment._Myptr();
                            if (settings->m_cTemplateResultExperiment._Myres() >= 16u)
                            {
                                csz = settings->m_cTemplateResultExperiment._Getpval();
                            }

                            string result = new string(csz);
                            GC.KeepAlive(this);
                            return result;
                        }

                    case SetupType.SETUP_DEV_NAME:
                        {
                            sbyte* csz = settings->m_cDevice._Myptr();
                            if (settings->m_cDevice._Myres() >= 16u)
                            {
                                csz = settings->m_cDevice._Getpval();
                            }

                            string result = new string(csz);
                            GC.KeepAlive(this);
                            return result;
                        }

                    case SetupType.SETUP_DUT_NAME:
                        {
                            sbyte* csz = settings->m_cDUT._Myptr();
                            if (settings->m_cDUT._Myres() >= 16u)
                            {
                                csz = settings->m_cDUT._Getpval();
                            }

                            string result = new string(csz);
                            GC.KeepAlive(this);
                            return result;
                        }

                    default:
                        {
                            break;
                        }
                     
                }
            }

            // Also reached for types without a case. Null tells the caller that the type holds no
            // string here.
            GC.KeepAlive(this);
            return null;
        }

        public override int GetSettingStringMax(SetupType type)
        {
            // Gives 0 for every type, while the project and ID list limits below are fixed
            // positive numbers.
            return 0;
        }

        public override string GetValidChars()
        {
            // A fixed set of accepted characters: ASCII letters and digits, the accented letters
            // shown, space and - / . : * _ ( ). Unlike GetProjectValidChars it has parentheses but
            // no comma, apostrophe or square brackets.
            return "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz1234567890çñßàáâãäèéêëìíîïòóôöùúûü -/.:*_()ÇÑÀÁÂÃÄÈÉÊËÌÍÎÏÒÓÔÖÙÚÛÜ";
        }

        // string settings setter
        public unsafe override void SetSettingString(SetupType type, int instance, string stringValue)
        {
            // Writes one of the seven native strings. Nothing happens for a null value, when not
            // open, or when no block is held. For any other type the ANSI buffer is allocated and
            // freed without writing anything.
            if( stringValue != null )
            {
                if( m_open )
                {
                    if( m_pSettings != null )
                    {
                        if( stringValue == "0.0.0.0" )
                        {
                            stringValue = "";
                        }

                        var settings = m_pSettings;

                        // convert to C string
                        IntPtr stringPtr = Marshal.StringToHGlobalAnsi(stringValue);
                        // StringToHGlobalAnsi produces a zero-terminated ANSI copy in unmanaged
                        // memory. This method owns that copy until the FreeHGlobal call after the
                        // switch.
                        var ansiValue = (sbyte*)stringPtr.ToPointer();

                        switch (type)
                        {
                            case SetupType.SETUP_COMMENT:
                            {
                                // grab member
                                var nativeString = &settings->m_cComment;
                                var pEnd = ansiValue;

                                // Counts bytes up to the terminator, like strlen. For "abc" pEnd
                                // moves three times and charSize is 3. For an empty string the
                                // first byte is already zero, so the loop is skipped and charSize
                                // is 0.
                                if (*ansiValue != '\0')
                                {
                                    do
                                    {
                                        pEnd += 1;
                                    } while (*pEnd != '\0');
                                }

                                var charSize = (int)(pEnd - ansiValue);

                                // NativeString.Assign receives the byte count without the
                                // terminator. The ANSI buffer is still alive here because it is
                                // freed only after the switch.
                                NativeString.Assign(nativeString, ansiValue, (uint)charSize);
                                break;
                            }

                            case SetupType.SETUP_COMMENT2:
                            {
                                // grab member
                                var nativeString = &settings->m_cComment2;
                                var pEnd = ansiValue;

                                if (*ansiValue != '\0')
                                {
                                    do
                                    {
                                        pEnd += 1;
                                    } while (*pEnd != '\0');
                                }

                                var charSize = (int)(pEnd - ansiValue);

                                NativeString.Assign(nativeString, ansiValue, (uint)charSize);
                                break;
                            }

                            case SetupType.SETUP_COMMENT3:
                            {
                                // grab member
                                var nativeString = &settings->m_cComment3;
                                var pEnd = ansiValue;

                                if (*ansiValue != '\0')
                                {
                                    do
                                    {
                                        pEnd += 1;
                                    } while (*pEnd != '\0');
                                }

                                var charSize = (int)(pEnd - ansiValue);

                                NativeString.Assign(nativeString, ansiValue, (uint)charSize);
                                break;
                            }

                            case SetupType.SETUP_DEF_RES_NAME:
                            {
                                // grab member
                                var nativeString = &settings->m_cTemplateResult;
                                var pEnd = ansiValue;

                                // The same count-and-assign steps as the comment case, writing the
                                // result template string.
                                if( *ansiValue != '\0' )
                                {
                                    do
                                    {
                                        pEnd += 1;
                                    } while (*pEnd != '\0');
                                }

                                var charSize = (int)(pEnd - ansiValue);

                                NativeString.Assign(nativeString, ansiValue, (uint)charSize);
                                break;
                            }           // end case 

                            case SetupType.SETUP_DEF_RES_EXP_NAME:
                            {
                                // grab member
                                var nativeString = &settings->m_cTemplateResultExperiment;
                                var pEnd = ansiValue;

                                if (*ansiValue != '\0')
                                {
                                    do
                                    {
                                        pEnd += 1;
                                    } while (*pEnd != '\0');
                                }

                                var charSize = (int)(pEnd - ansiValue);  

                                NativeString.Assign(nativeString, ansiValue, (uint)charSize);
                                break;

                            }       // end case

                            case SetupType.SETUP_DEV_NAME:
                            {
                                // grab member
                                var nativeString = &settings->m_cDevice;
                                var pEnd = ansiValue;

                                // The same count-and-assign steps, writing the device name.
                                if (*ansiValue != '\0')
                                {
                                    do
                                    {
                                        pEnd += 1;
                                    } while (*pEnd != '\0');
                                }

                                var charSize = (int)(pEnd - ansiValue); 

                                NativeString.Assign(nativeString, ansiValue, (uint)charSize);
                                break;
                            }

                            case SetupType.SETUP_DUT_NAME:
                            {
                                // grab member
                                var nativeString = &settings->m_cDUT;
                                var pEnd = ansiValue;

                                if (*ansiValue != '\0')
                                {
                                    do
                                    {
                                        pEnd += 1;
                                    } while (*pEnd != '\0');
                                }

                                var charSize = (int)(pEnd - ansiValue); 

                                NativeString.Assign(nativeString, ansiValue, (uint)charSize);
                                break;
                            }

                            default:
                            {
                                break;
                            }

                        }           // end switch

                        // Freed only after the switch has run, because every case reads ansiValue.
                        Marshal.FreeHGlobal(stringPtr);

                    } // end if( m_pSettings != null )

                } // end if(m_open)

            } // end if( stringValue != null)

          
            // Keeps this instance reachable until the native writes are finished, on every path
            // including the early exits.
            GC.KeepAlive(this);

        }

        // get setup info
        // passes back array and through param int count
        public override SetupTypeInfo[] GetSetupInfo()
        {
            // Builds the fixed list of 17 setups this tester offers: ten enum types first, then
            // seven strings, each with 1 as the third argument. The array size must match the
            // assignments below, because an index past 16 would throw and an unfilled slot would
            // stay null.
            SetupTypeInfo[] retArray = new SetupTypeInfo[17]; // count for Cicada options

            // The enum entries cover every type GetSettingEnum maps, except magnet, xenon and
            // xenon power, which only return -1.
            retArray[0] = new SetupTypeInfo(SetupType.SETUP_ENUM_MW_TYPE, SetupItemFormat.SETUP_FORMAT_ENUM, 1);

            retArray[1] = new SetupTypeInfo(SetupType.SETUP_ENUM_MW_REL, SetupItemFormat.SETUP_FORMAT_ENUM, 1);

            retArray[2] = new SetupTypeInfo(SetupType.SETUP_ENUM_RF_TYPE, SetupItemFormat.SETUP_FORMAT_ENUM, 1);

            retArray[3] = new SetupTypeInfo(SetupType.SETUP_ENUM_RF_REL, SetupItemFormat.SETUP_FORMAT_ENUM, 1);

            retArray[4] = new SetupTypeInfo(SetupType.SETUP_V3_POS_NEG, SetupItemFormat.SETUP_FORMAT_ENUM, 1);

            retArray[5] = new SetupTypeInfo(SetupType.SETUP_V4_POS_NEG, SetupItemFormat.SETUP_FORMAT_ENUM, 1);

            retArray[6] = new SetupTypeInfo(SetupType.SETUP_ENUM_AFG_TYPE, SetupItemFormat.SETUP_FORMAT_ENUM, 1);

            retArray[7] = new SetupTypeInfo(SetupType.SETUP_ENUM_IR_POWER, SetupItemFormat.SETUP_FORMAT_ENUM, 1);

            retArray[8] = new SetupTypeInfo(SetupType.SETUP_ENUM_IR_DET_POWER, SetupItemFormat.SETUP_FORMAT_ENUM, 1);

            retArray[9] = new SetupTypeInfo(SetupType.SETUP_ENUM_LEDPWR, SetupItemFormat.SETUP_FORMAT_ENUM, 1);

            // These seven string entries are the same seven fields that GetSettingString reads,
            // SetSettingString writes and Close frees.
            retArray[10] = new SetupTypeInfo(SetupType.SETUP_COMMENT, SetupItemFormat.SETUP_FORMAT_STRING, 1);

            retArray[11] = new SetupTypeInfo(SetupType.SETUP_COMMENT2, SetupItemFormat.SETUP_FORMAT_STRING, 1);

            retArray[12] = new SetupTypeInfo(SetupType.SETUP_COMMENT3, SetupItemFormat.SETUP_FORMAT_STRING, 1);

            retArray[13] = new SetupTypeInfo(SetupType.SETUP_DEF_RES_NAME, SetupItemFormat.SETUP_FORMAT_STRING, 1);

            retArray[14] = new SetupTypeInfo(SetupType.SETUP_DEF_RES_EXP_NAME, SetupItemFormat.SETUP_FORMAT_STRING, 1);

            retArray[15] = new SetupTypeInfo(SetupType.SETUP_DEV_NAME, SetupItemFormat.SETUP_FORMAT_STRING, 1);

            retArray[16] = new SetupTypeInfo(SetupType.SETUP_DUT_NAME, SetupItemFormat.SETUP_FORMAT_STRING, 1);

            return retArray;
        }

        /// <summary>
        /// Marshals the result as a one-byte bool. This query and the capability queries below it
        /// return true unconditionally.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        // check if can supports list download through Print to test config
        public override bool SupportsListDownload()
        {

            return true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool SupportsLowerCase()
        {
            // Lower-case letters are reported as supported, and both valid-character strings
            // include them.
            return true;
        }

        // max num
        public override int GetIdListMaxIds()
        {
            // An ID list may hold at most 5000 entries.
            return 5000;
        }

        // max characters
        public override int GetIdListMaxChars()
        {
            // Each ID may hold at most 60 characters.
            return 60;
        }

        // get list valid charecters
        // empty because it's all valid
        public override string GetIdListValidChars()
        {
            return "";
        }

        /// <summary>
        /// Also returns an empty string rather than null, the same as GetIdListValidChars.
        /// </summary>
        public override string GetIdListValidChars2()
        {
            // no need
            return "";
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool SupportsTesterDelete()
        {
            // Deleting from the tester is reported as supported.
            return true;
        }

        // max number of chars for project names
        // OutputDataNaming
        public override int GetProjectMaxChars()
        {
            // Project names are limited to 30 characters.
            return 30;
        }

        // returns valid characters for project name
        public override string GetProjectValidChars()
        {
            // Uses the same letters, digits and accented letters as GetValidChars, but has comma,
            // apostrophe and square brackets in place of parentheses.
            return "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz1234567890çñßàáâãäèéêëìíîïòóôöùúûü -/.,':*_[]ÇÑÀÁÂÃÄÈÉÊËÌÍÎÏÒÓÔÖÙÚÛÜ";
        }

        // displayed when user makes mistake picking a valid character
        public override string GetProjectValidCharsMessage()
        {
            // Lists the same characters as GetProjectValidChars, spaced out over three lines
            // joined with CRLF, so the two strings have to be edited together.
            return "a-Z 0-9 - / . , : * ' _ [ ] SPACE" + "\r\n" +
                    "ç ñ ß à á â ã ä è é ê ë ì í î ï ò ó ô ö ù ú û ü" + "\r\n" +
                    "Ç Ñ À Á Â Ã Ä È É Ê Ë Ì Í Î Ï Ò Ó Ô Ö Ù Ú Û Ü";
        }

        // dispose for unmanaged resources
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // if disposing then safely close
            if (disposing)
            {
                // Only the disposing path does any work, where Close frees the native block. With
                // disposing false nothing is released here.
                dispose();
            }
        }


        // managed resources
        public override sealed void Dispose()
        {
            // Runs the cleanup, then SuppressFinalize tells the runtime that no finalizer call is
            // needed for this object.
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

    }
}

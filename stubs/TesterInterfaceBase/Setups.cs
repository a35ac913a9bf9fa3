// Stand-in for the host program's interface assembly: the setup editor's option types and the
// TesterSetups base class, with the members that the plug-in overrides and the host calls.
namespace TesterInterfaceBase
{
    public enum SetupType
    {
        SETUP_UV_ON, SETUP_H_ON,
        SETUP_ENUM_MW_TYPE, SETUP_ENUM_MW_REL, SETUP_ENUM_RF_TYPE, SETUP_ENUM_RF_REL,
        SETUP_V3_POS_NEG, SETUP_V4_POS_NEG, SETUP_ENUM_AFG_TYPE,
        SETUP_ENUM_MAGNET, SETUP_ENUM_XENON, SETUP_ENUM_XENON_POWER,
        SETUP_ENUM_IR_POWER, SETUP_ENUM_IR_DET_POWER, SETUP_ENUM_LEDPWR,
        SETUP_COMMENT, SETUP_COMMENT2, SETUP_COMMENT3,
        SETUP_DEF_RES_NAME, SETUP_DEF_RES_EXP_NAME, SETUP_DEV_NAME, SETUP_DUT_NAME
    }

    public enum SetupItemFormat { SETUP_FORMAT_ENUM, SETUP_FORMAT_STRING }

    public class SetupTypeInfo
    {
        public SetupType Type;
        public SetupItemFormat Format;
        public int Instances;

        public SetupTypeInfo(SetupType type, SetupItemFormat format, int instances)
        {
            Type = type;
            Format = format;
            Instances = instances;
        }
    }

    public static class SetupEnums
    {
        public enum SetupMicrowave { SETUP_MW_ENUM_NONE, SETUP_MW_ENUM_GUNN }

        public enum SetupMicrowaveRel { SETUP_MW_REL_ENUM_INTERNAL, SETUP_MW_REL_ENUM_EXTERNAL }

        public enum SetupRf
        {
            SETUP_RF_ENUM_NONE, SETUP_RF_ENUM_MODEL_50_200_250, SETUP_RF_ENUM_MODEL_50_500_600,
            SETUP_RF_ENUM_MODEL_50_1000, SETUP_RF_ENUM_OVEN_OSCILLATOR, SETUP_RF_ENUM_50_250_ROHDE_SCHWARZ
        }

        public enum SetupRfRel { SETUP_RF_REL_ENUM_INTERNAL, SETUP_RF_REL_ENUM_EXTERNAL }

        public enum SetupPosNeg { SETUP_POS_NEG_ENUM_POSITIVE, SETUP_POS_NEG_ENUM_NEGATIVE }

        public enum SetupAfg
        {
            SETUP_AFG_ENUM_NONE, SETUP_AFG_ENUM_PERIODIC_W, SETUP_AFG_ENUM_FIXED_W, SETUP_AFG_ENUM_TUNABLE_W,
            SETUP_AFG_ENUM_FIXED_FREQ, SETUP_AFG_ENUM_BOTH, SETUP_AFG_ENUM_TUNABLE_FREQ,
            SETUP_AFG_ENUM_FIXED_W_FIXED_FREQ, SETUP_AFG_ENUM_FIXED_FREQ_HI_V, SETUP_AFG_ENUM_FIXED_W_FREQ_HI_V,
            SETUP_AFG_ENUM_BOTH_HI_V
        }

        public enum SetupInfraredPwr { SETUP_IR_PWR_0, SETUP_IR_PWR_1, SETUP_IR_PWR_2, SETUP_IR_PWR_3, SETUP_IR_PWR_4 }

        public enum SetupLedpwr { SETUP_LEDPWR_ENUM_HI, SETUP_LEDPWR_ENUM_LOW }
    }

    /// <summary>
    /// The setup editor opens a plug-in's setups, reads and writes them, then closes them.
    /// </summary>
    public abstract class TesterSetups
    {
        protected bool m_open;

        public virtual void Open()
        {
            m_open = true;
        }

        public virtual void Close()
        {
            m_open = false;
        }

        public abstract int[] GetEnumArray(SetupType sType);
        public abstract bool HasType(SetupType type);
        public abstract int GetSettingEnum(SetupType type);
        public abstract void SetSettingEnum(SetupType type, int enumValue);
        public abstract string GetSettingString(SetupType type, int instance);
        public abstract int GetSettingStringMax(SetupType type);
        public abstract string GetValidChars();
        public abstract void SetSettingString(SetupType type, int instance, string stringValue);
        public abstract SetupTypeInfo[] GetSetupInfo();
        public abstract bool SupportsListDownload();
        public abstract bool SupportsLowerCase();
        public abstract int GetIdListMaxIds();
        public abstract int GetIdListMaxChars();
        public abstract string GetIdListValidChars();
        public abstract string GetIdListValidChars2();
        public abstract bool SupportsTesterDelete();
        public abstract int GetProjectMaxChars();
        public abstract string GetProjectValidChars();
        public abstract string GetProjectValidCharsMessage();

        public virtual void Dispose()
        {
        }
    }
}

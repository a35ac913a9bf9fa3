/*
 * Builds native structures in unmanaged memory and checks the managed wrappers over them. Setup
 * options are read and written through CicadaSetups, a fiber limit's wavelengths through
 * MantisFiberLimit, and a project's name through MantisProject. Strings are filled through
 * NativeString.Assign, and each test releases what it made in a finally block or by Dispose.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using TesterInterfaceBase;
using Xunit;
using Afg = TesterInterfaceBase.SetupEnums.SetupAfg;
using IrPwr = TesterInterfaceBase.SetupEnums.SetupInfraredPwr;

namespace TesterCicada.Tests
{
    /// <summary>
    /// Jobs 11 to 13 over native data made as the native side makes it, in unmanaged memory.
    /// </summary>
    public unsafe class NativeTests
    {
        /// <summary>
        /// The UTF-8 bytes are pinned with fixed so the collector cannot move them during the call.
        /// The length passed is in bytes, not characters: "Café" is 4 characters but 5 bytes.
        /// </summary>
        private static void Assign(Cicada.NativeText* text, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            fixed (byte* p = bytes)
            {
                NativeString.Assign(text, (sbyte*)p, (uint)bytes.Length);
            }
        }

        /// <summary>
        /// AllocHGlobal does not clear memory, so the block is zeroed. Its strings, pointers and
        /// numbers then start empty, as the setups test expects of new native data.
        /// </summary>
        private static T* Native<T>() where T : unmanaged
        {
            T* p = (T*)Marshal.AllocHGlobal(sizeof(T));
            *p = default(T);
            return p;
        }

        [Fact]
        public void SetupsRoundTripEveryOptionThroughItsNativeCode()
        {
            using (CicadaSetups setups = new CicadaSetups())
            {
                setups.Open();
                Assert.Equal(17, setups.GetSetupInfo().Length);
                // New native settings are zeroed: 0 is negative for V4 and external for MW.
                Assert.Equal((int)SetupEnums.SetupPosNeg.SETUP_POS_NEG_ENUM_NEGATIVE, setups.GetSettingEnum(SetupType.SETUP_V4_POS_NEG));
                Assert.Equal((int)SetupEnums.SetupMicrowaveRel.SETUP_MW_REL_ENUM_EXTERNAL, setups.GetSettingEnum(SetupType.SETUP_ENUM_MW_REL));
                Assert.Equal((int)IrPwr.SETUP_IR_PWR_0, setups.GetSettingEnum(SetupType.SETUP_ENUM_IR_DET_POWER));

                foreach (Afg afg in Enum.GetValues(typeof(Afg)))
                {
                    setups.SetSettingEnum(SetupType.SETUP_ENUM_AFG_TYPE, (int)afg);
                    Assert.Equal((int)afg, setups.GetSettingEnum(SetupType.SETUP_ENUM_AFG_TYPE));
                }
                // 13 is accepted and kept, while 15 is refused and leaves 13 in place.
                setups.SetSettingEnum(SetupType.SETUP_ENUM_AFG_TYPE, 13);
                Assert.Equal(13, setups.GetSettingEnum(SetupType.SETUP_ENUM_AFG_TYPE));
                setups.SetSettingEnum(SetupType.SETUP_ENUM_AFG_TYPE, 15);
                Assert.Equal(13, setups.GetSettingEnum(SetupType.SETUP_ENUM_AFG_TYPE));

                // Every value that GetEnumArray lists for IR power must round-trip.
                foreach (int power in setups.GetEnumArray(SetupType.SETUP_ENUM_IR_DET_POWER))
                {
                    setups.SetSettingEnum(SetupType.SETUP_ENUM_IR_DET_POWER, power);
                    Assert.Equal(power, setups.GetSettingEnum(SetupType.SETUP_ENUM_IR_DET_POWER));
                }
                setups.SetSettingEnum(SetupType.SETUP_ENUM_IR_DET_POWER, (int)IrPwr.SETUP_IR_PWR_1);
                // Setting IR power 1 is expected to read back as power 4.
                Assert.Equal((int)IrPwr.SETUP_IR_PWR_4, setups.GetSettingEnum(SetupType.SETUP_ENUM_IR_DET_POWER));

                setups.SetSettingEnum(SetupType.SETUP_V4_POS_NEG, (int)SetupEnums.SetupPosNeg.SETUP_POS_NEG_ENUM_POSITIVE);
                setups.SetSettingEnum(SetupType.SETUP_ENUM_MW_REL, (int)SetupEnums.SetupMicrowaveRel.SETUP_MW_REL_ENUM_EXTERNAL);
                Assert.Equal((int)SetupEnums.SetupPosNeg.SETUP_POS_NEG_ENUM_POSITIVE, setups.GetSettingEnum(SetupType.SETUP_V4_POS_NEG));
                Assert.Equal((int)SetupEnums.SetupMicrowaveRel.SETUP_MW_REL_ENUM_EXTERNAL, setups.GetSettingEnum(SetupType.SETUP_ENUM_MW_REL));

                setups.SetSettingEnum(SetupType.SETUP_ENUM_RF_TYPE, (int)SetupEnums.SetupRf.SETUP_RF_ENUM_OVEN_OSCILLATOR);
                Assert.Equal((int)SetupEnums.SetupRf.SETUP_RF_ENUM_OVEN_OSCILLATOR, setups.GetSettingEnum(SetupType.SETUP_ENUM_RF_TYPE));
                // GetSettingEnum gives -1 for the magnet type.
                Assert.Equal(-1, setups.GetSettingEnum(SetupType.SETUP_ENUM_MAGNET));
            }
        }

        [Fact]
        public void SetupStringsRoundTripInlineAndInTheirOwnBuffer()
        {
            CicadaSetups setups = new CicadaSetups();
            setups.Open();
            // "Run 1" is short, while the device-under-test name is long enough to need its own
            // buffer. Writing a short name over it must still read back correctly.
            setups.SetSettingString(SetupType.SETUP_COMMENT, 0, "Run 1");
            setups.SetSettingString(SetupType.SETUP_DUT_NAME, 0, "A device under test named at length");
            setups.SetSettingString(SetupType.SETUP_DEV_NAME, 0, "0.0.0.0");
            Assert.Equal("Run 1", setups.GetSettingString(SetupType.SETUP_COMMENT, 0));
            Assert.Equal("A device under test named at length", setups.GetSettingString(SetupType.SETUP_DUT_NAME, 0));
            Assert.Equal("", setups.GetSettingString(SetupType.SETUP_DEV_NAME, 0));
            setups.SetSettingString(SetupType.SETUP_DUT_NAME, 0, "short again");
            Assert.Equal("short again", setups.GetSettingString(SetupType.SETUP_DUT_NAME, 0));
            Assert.Null(setups.GetSettingString(SetupType.SETUP_ENUM_AFG_TYPE, 0));

            setups.Dispose();
            // After Dispose, reads give null or -1 and writes are ignored.
            Assert.Null(setups.GetSettingString(SetupType.SETUP_COMMENT, 0));
            Assert.Equal(-1, setups.GetSettingEnum(SetupType.SETUP_ENUM_AFG_TYPE));
            setups.SetSettingEnum(SetupType.SETUP_ENUM_AFG_TYPE, 1);
            Assert.Equal(-1, setups.GetSettingEnum(SetupType.SETUP_ENUM_AFG_TYPE));
        }

        [Fact]
        public void FiberLimitWrapsEveryNativeWavelength()
        {
            Cicada.FiberLimit* limit = Native<Cicada.FiberLimit>();
            Assign(&limit->Name, "TIA-568.3 Multimode OM4");
            limit->Method = 2;
            // Values and ValuesEnd bound the wavelength array as a start pointer and a
            // one-past-end pointer, so two entries give a count of 2.
            limit->Values = (Cicada.FiberLimitValues*)Marshal.AllocHGlobal(2 * sizeof(Cicada.FiberLimitValues));
            limit->ValuesEnd = limit->Values + 2;
            limit->Values[0].Wavelength = 850;
            limit->Values[1].Wavelength = 1300;
            try
            {
                MantisFiberLimit wrapper = new MantisFiberLimit(limit);
                Assert.Equal("TIA-568.3 Multimode OM4", wrapper.GetName());
                // Method 2 is expected to read as loss-length.
                Assert.True(wrapper.IsLossLength());
                Assert.Equal(2, wrapper.GetWavelengthCount());
                Assert.Equal(1300, wrapper.GetWavelenghtLimit(1).Wavelength());
                Assert.Null(wrapper.GetWavelenghtLimit(2));
                // Looking up a wavelength returns the very object that its index gives, and an
                // absent wavelength gives null, as index 2, past the end, does.
                Assert.Same(wrapper.GetWavelenghtLimit(0), wrapper.GetOtdrWavelengthLimit(850));
                Assert.Null(wrapper.GetOtdrWavelengthLimit(1550));

                wrapper.Dispose();
                // After Dispose the wrapper reads as empty: no wavelengths, an empty name, and not
                // loss-length.
                Assert.Equal(0, wrapper.GetWavelengthCount());
                Assert.Equal("", wrapper.GetName());
                Assert.False(wrapper.IsLossLength());
            }
            finally
            {
                NativeModule.DestroyFiberLimit(limit);
                NativeModule.delete(limit, (uint)sizeof(Cicada.FiberLimit));
            }
        }

        [Fact]
        public void ProjectNameIsReadAsUtf8InlineOrFromItsBuffer()
        {
            Project.Core* core = Native<Project.Core>();
            try
            {
                Assign(&core->Name, "Café");
                // "Café" stays short, while the longer name needs its own buffer. A project built
                // without a core gives "".
                Assert.Equal("Café", new MantisProject(core).GetProjectName());
                Assign(&core->Name, "Établissement Nord, bâtiment 3");
                Assert.Equal("Établissement Nord, bâtiment 3", new MantisProject(core).GetProjectName());
                Assert.Equal("", new MantisProject().GetProjectName());
            }
            finally
            {
                NativeString.Free(&core->Name);
                NativeModule.delete(core, (uint)sizeof(Project.Core));
            }
        }
    }
}

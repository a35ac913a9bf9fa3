/*
 * Reads fields at fixed byte offsets in native test-result blocks and turns them into scaled
 * integers, and draws a wiremap diagram with GDI+ from layout values kept inside a native wiremap
 * block. The extern helpers supply per-wavelength sub-blocks, events, plot values, wire colours
 * and pin rows. InitFiberSr4731 must fill an sr block before the Get readers use it, because they
 * read the pointers it stores. UpdateLayout writes the flags, x extents and row positions that the
 * Draw methods read. SetLengthUnit stores the unit text and metric flag that FormatLength reads.
 * Other helpers check a PIN, time out an unlock, count MPO endface cells and map frequencies to
 * table indices.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Windows.Forms;
using CableEnd = Cicada.CableEnd;
using LiaId = Cicada.Meascop.LiaId;
using Pin = Cicada.Pin;

internal partial class Module1
{
    /// <summary>
    /// Native helpers with no managed body. SuppressUnmanagedCodeSecurity skips the runtime's
    /// permission stack walk on each call, and PreserveSig returns the native result as is.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe Cicada.FiberOtdrSettingsPerWl* GetOtdrSettingsPerWavelength(Cicada.FiberOtdrSettings* settings, int wavelength);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe float ScaledIntToFloat(Cicada.ScaledInt* value);

    /// <summary>
    /// The native bool is marshalled as a single byte, where nonzero means true.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool IsScaledIntValid(Cicada.ScaledInt* value);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe Cicada.FiberOtdrOverallResultsPerWl* GetOverallResultsPerWavelength(Cicada.FiberOtdrOverallResults* results, int wavelength);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe Cicada.FiberPerWl* GetFiberPerWavelength(Cicada.Fiber* fiber, int wavelength);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe Cicada.FiberOtdrEvent* GetOtdrEvent(Cicada.FiberOtdrEventTable* table, int wavelength, uint index);

    /// <summary>
    /// Searches the event table for the wavelength, starting at index start. The bool picks the
    /// search direction.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe Cicada.FiberOtdrEvent* FindOtdrEvent(Cicada.FiberOtdrEventTable* table, int wavelength, uint eventType, uint start, [MarshalAs(UnmanagedType.U1)] bool reverse);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe float GetPlotPointValue(Cicada.FiberOtdrPlot* plot, uint pointIndex);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe float GetPlotRangeValue(Cicada.FiberOtdrPlot* plot, uint firstIndex, uint lastIndex);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool WireMapIsRemoteMissing(Cicada.WireMapData* data);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool WireMapHasShield(Cicada.WireMapData* data);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool WireMapHasCrossover(Cicada.WireMapData* data);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool IsWireDashed(Cicada.WireMapData* data, Pin pin, CableEnd end);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe uint GetWireColor(Cicada.WireMapData* data, Pin pin, CableEnd end);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe Cicada.FiberOtdrPlot* GetOtdrPlot(Cicada.FiberOtdrPlots* plots, int wavelength);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int GetSr4731EventCount(Cicada.FiberSr4731* sr);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe Cicada.FiberOtdrEvent* GetSr4731Event(Cicada.FiberSr4731* sr, uint index);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern unsafe bool IsPinVisible(MantisWiremap* wiremap, Pin pin);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe float GetPinY(MantisWiremap* wiremap, Pin pin);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe Pin GetPairRingPin(MantisWiremap* wiremap, Cicada.WirePair pair);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe Pin GetPairTipPin(MantisWiremap* wiremap, Cicada.WirePair pair);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe Cicada.TrunkResultsPerFiber* GetEmptyTrunkResults();

    // Unlock state of the access dialog
    private static bool _unlocked;
    /// <summary>
    /// DateTime.Now ticks when the unlock began. IsUnlockStillValid measures its 60-second window
    /// from this value.
    /// </summary>
    private static long _unlockedAtTicks;
    /// <summary>
    /// Reset to 1 when the unlock expires.
    /// </summary>
    private static int _accessLevel = 1;
    private static bool _unlockRequested;
    /// <summary>
    /// PinForm_FormClosing keeps this true only if the dialog also closed with OK.
    /// </summary>
    private static bool _pinAccepted;

    /// <summary>
    /// Reads a pointer stored at a byte offset inside a native block. The offsets passed in follow
    /// the native layout of each block.
    /// </summary>
    private static unsafe void* ReadPointer(void* instance, int offset) => *(void**)((byte*)instance + offset);

    private static unsafe void WritePointer(void* instance, int offset, void* value) => *(void**)((byte*)instance + offset) = value;

    private static unsafe int ReadInt(void* instance, int offset) => *(int*)((byte*)instance + offset);

    private static unsafe float* FloatField(void* instance, int offset) => (float*)((byte*)instance + offset);

    private static unsafe bool* BoolField(void* instance, int offset) => (bool*)((byte*)instance + offset);

    /// <summary>
    /// Rounds halves away from zero, so 2.5 gives 3 and -2.5 gives -3, whereas Math.Round's default
    /// would give 2 and -2.
    /// </summary>
    private static int RoundToInt(double value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Fills the sr block that every Get reader below takes. Offset 0 holds the test, 4 the
    /// wavelength, and 8, 12, 16 and 24 hold the per-wavelength settings, fiber, plot and overall
    /// results. It returns sr itself so calls can be chained.
    /// </summary>
    internal static unsafe Cicada.FiberSr4731* InitFiberSr4731(Cicada.FiberSr4731* sr, Cicada.FiberOtdrTest* otdrTest, int wavelength)
    {
        byte* test = (byte*)otdrTest;
        WritePointer(sr, 0, otdrTest);
        *(int*)((byte*)sr + 4) = wavelength;
        WritePointer(sr, 8, GetOtdrSettingsPerWavelength((Cicada.FiberOtdrSettings*)(test + 656), wavelength));
        WritePointer(sr, 12, GetFiberPerWavelength((Cicada.Fiber*)(test + 328), wavelength));
        WritePointer(sr, 16, GetOtdrPlot((Cicada.FiberOtdrPlots*)(test + 1152), wavelength));
        // Stores the event table inside the test itself rather than a per-wavelength entry, so
        // readers pass the wavelength again when looking up events.
        WritePointer(sr, 20, test + 924);
        WritePointer(sr, 24, GetOverallResultsPerWavelength((Cicada.FiberOtdrOverallResults*)(test + 960), wavelength));
        return sr;
    }

    internal static unsafe int GetLaunchEventValue(Cicada.FiberSr4731* sr)
    {
        // Rebuilds the event table address from the stored test pointer. This gives the same
        // address that InitFiberSr4731 wrote at offset 20.
        Cicada.FiberOtdrEventTable* table = (Cicada.FiberOtdrEventTable*)((byte*)ReadPointer(sr, 0) + 924);
        Cicada.FiberOtdrEvent* firstEvent = GetOtdrEvent(table, ReadInt(sr, 4), 0u);
        if (firstEvent != null)
        {
            float value = *FloatField(firstEvent, 228);
            // Subtracts 0.5, truncates toward zero, then drops the sign. For example, 1.27 gives
            // 12.2, then 12; -1.27 gives -13.2, then -13, then 13.
            return Math.Abs((int)(value * 10d - 0.5));
        }
        return 0;
    }

    internal static unsafe int GetFiberCoefficient(Cicada.FiberSr4731* sr)
    {
        void* fiberPerWl = ReadPointer(sr, 12);
        if (fiberPerWl != null)
        {
            // Scales the ScaledInt at offset 28 by 10 and rounds away from zero, so 3.25 becomes
            // 33. With no fiber entry the result is 0.
            return RoundToInt(ScaledIntToFloat((Cicada.ScaledInt*)((byte*)fiberPerWl + 28)) * 10d);
        }
        return 0;
    }

    internal static unsafe int GetPulseSetting(Cicada.FiberSr4731* sr)
    {
        // Adding 0.5 before the cast rounds a non-negative product to nearest, so a product of
        // 1234.6 becomes 1235.
        return (int)(ScaledIntToFloat((Cicada.ScaledInt*)((byte*)ReadPointer(sr, 0) + 704)) * 1000d + 0.5);
    }

    internal static unsafe int GetDefaultRange(Cicada.FiberSr4731* sr)
    {
        // Ignores sr and always returns the same constant.
        return 40000;
    }

    internal static unsafe int GetSecondarySetting(Cicada.FiberSr4731* sr)
    {
        // Same scaling as GetPulseSetting, but for the ScaledInt at test offset 724.
        return (int)(ScaledIntToFloat((Cicada.ScaledInt*)((byte*)ReadPointer(sr, 0) + 724)) * 1000d + 0.5);
    }

    internal static unsafe int GetPlotEndValue(Cicada.FiberSr4731* sr)
    {
        Cicada.FiberOtdrPlot* plot = (Cicada.FiberOtdrPlot*)ReadPointer(sr, 16);
        if (plot != null)
        {
            // The pointers at 64 and 68 bound an array of 4-byte points, so their byte gap is
            // shifted right by 2. A gap of 4000 bytes gives 1000 points, and the range passed is 0
            // to 999.
            uint pointCount = (uint)(((byte*)ReadPointer(plot, 68) - (byte*)ReadPointer(plot, 64)) >> 2);
            return (int)(GetPlotRangeValue(plot, 0u, pointCount - 1u) * 1000d + 0.5);
        }
        return 0;
    }

    internal static unsafe int GetEndEventValue(Cicada.FiberSr4731* sr)
    {
        // Looks for event type 128, searching forward from index 0. If none is found, the last
        // event from the sr event list is used instead.
        Cicada.FiberOtdrEvent* endEvent = FindOtdrEvent((Cicada.FiberOtdrEventTable*)ReadPointer(sr, 20), ReadInt(sr, 4), 128u, 0u, false);
        if (endEvent == null)
        {
            uint lastIndex = (uint)(GetSr4731EventCount(sr) - 1);
            endEvent = GetSr4731Event(sr, lastIndex);
            if (endEvent == null)
            {
                return 0;
            }
        }
        float value = *FloatField(endEvent, 228);
        // Scales by 10 and truncates with no rounding, so 12.37 becomes 123.
        return (int)(value * 10d);
    }

    internal static unsafe int GetPlotPointValue(Cicada.FiberSr4731* sr, uint pointIndex)
    {
        Cicada.FiberOtdrPlot* plot = (Cicada.FiberOtdrPlot*)ReadPointer(sr, 16);
        if (plot != null)
        {
            // Overload of the extern with the same name. It scales the point value by 1000 and
            // truncates toward zero, and returns 0 when no plot is stored.
            return (int)(GetPlotPointValue(plot, pointIndex) * 1000d);
        }
        return 0;
    }

    /// <summary>
    /// Takes the text from just after the first 'V' up to the first '.' after it, plus any digits
    /// that follow the dot. For "FW V2.15b" this gives "2.15", so the result is 2.15. It returns 0
    /// if there is no V, no dot after it, or the dot comes right after V. The characters between V
    /// and the dot are not checked, so Parse throws FormatException unless they form a number.
    /// </summary>
    internal static double GetFirmwareVersion(string input)
    {
        int versionIndex = input.IndexOf('V');
        if (versionIndex != -1)
        {
            int dotIndex = input.IndexOf('.', versionIndex);
            if (dotIndex != -1)
            {
                int start = versionIndex + 1;
                if (dotIndex > start)
                {
                    int end = dotIndex + 1;
                    while (end < input.Length && char.IsDigit(input[end]))
                    {
                        end++;
                    }
                    return double.Parse(input.Substring(start, end - start), CultureInfo.InvariantCulture);
                }
            }
        }
        return 0d;
    }

    /// <summary>
    /// The flag at offset 121 selects metric output in FormatLength. The unit is copied only when
    /// it has 1 to 4 characters, into the bytes from offset 116 plus a terminator. A null, empty or
    /// longer unit leaves the stored unit unchanged.
    /// </summary>
    internal static unsafe void SetLengthUnit(MantisWiremap* wiremap, bool meters, string lengthUnit)
    {
        *BoolField(wiremap, 121) = meters;
        if (!string.IsNullOrEmpty(lengthUnit) && lengthUnit.Length < 5)
        {
            // Converts the string to ANSI bytes in unmanaged memory. That memory is freed once at
            // most four bytes have been copied.
            IntPtr ansiUnit = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(lengthUnit);
            sbyte* source = (sbyte*)ansiUnit.ToPointer();
            sbyte* target = (sbyte*)wiremap + 116;
            int index = 0;
            while (index < 4 && source[index] != 0)
            {
                target[index] = source[index];
                index++;
            }
            target[index] = 0;
            System.Runtime.InteropServices.Marshal.FreeHGlobal(ansiUnit);
        }
    }

    /// <summary>
    /// A null data pointer returns early and leaves any earlier layout in place. Otherwise the code
    /// sets flags 20 to 22 (shield, remote missing, crossover), fixed value 108 and side margin 112
    /// (40 with a shield, else 30). It then places nine rows from the height at offset 16.
    /// </summary>
    internal static unsafe void UpdateLayout(MantisWiremap* wiremap)
    {
        Cicada.WireMapData* data = (Cicada.WireMapData*)ReadPointer(wiremap, 0);
        if (data == null)
        {
            return;
        }
        *BoolField(wiremap, 20) = WireMapHasShield(data);
        *BoolField(wiremap, 21) = WireMapIsRemoteMissing(data);
        *BoolField(wiremap, 22) = WireMapHasCrossover(data);
        *FloatField(wiremap, 108) = 20f;
        *FloatField(wiremap, 112) = *BoolField(wiremap, 20) ? 40f : 30f;

        // With margin 40 the left edge is 35, and with 30 it is 25. The right edge at 100 mirrors
        // it from the width at offset 12.
        float left = *FloatField(wiremap, 112) - 5f;
        *FloatField(wiremap, 96) = left;
        *FloatField(wiremap, 100) = *FloatField(wiremap, 12) - left;
        // For a height of 300 this gives (300 - 90) / 6 = 35.
        float rowSpacing = (float)((*FloatField(wiremap, 16) - 90d) / 6d);

        // Writes the shared left x into each of the nine 8-byte x/y entries that start at offset
        // 24. The y halves at offsets 28 to 92 are set below.
        for (int pinIndex = 0; pinIndex < 9; pinIndex++)
        {
            *FloatField(wiremap, 24 + pinIndex * 8) = left;
        }

        // Rows come in pairs 15 apart, with pairGap between pairs. For row spacing 35 the gap is
        // about 49, giving y values of 15, 30, 79, 94, 143, 158, 207, 222 and 271.
        double pairGap = rowSpacing * (double)1.4f;
        *FloatField(wiremap, 28) = 15f;
        *FloatField(wiremap, 36) = 30f;
        float y = (float)(pairGap + 30d);
        *FloatField(wiremap, 44) = y;
        y = (float)(y + 15d);
        *FloatField(wiremap, 52) = y;
        y = (float)(y + pairGap);
        *FloatField(wiremap, 60) = y;
        y = (float)(y + 15d);
        *FloatField(wiremap, 68) = y;
        y = (float)(y + pairGap);
        *FloatField(wiremap, 76) = y;
        y = (float)(y + 15d);
        *FloatField(wiremap, 84) = y;
        *FloatField(wiremap, 92) = (float)(y + pairGap);
    }

    /// <summary>
    /// Works in two stages. The first if-chain picks a default mapped pin from which side uses
    /// Lia224, Lia213 or Lia212. The second stage returns fixed swaps whenever either side is
    /// Lia213, which can override that default. For example, main other and remote Lia213 gives
    /// Pin4 to Pin7 and keeps Pin6 as Pin6, even though the first stage mapped Pin6 to Pin4.
    /// </summary>
    internal static unsafe Pin MapRemotePin(MantisWiremap* wiremap, Pin pin, LiaId mainLia, LiaId remoteLia)
    {
        Pin mapped = pin;
        if (mainLia != LiaId.Lia224 && remoteLia == LiaId.Lia224)
        {
            switch (pin)
            {
                case Pin.Pin6: mapped = Pin.Pin4; break;
                case Pin.Pin4: mapped = Pin.Pin5; break;
                case Pin.Pin5: mapped = Pin.Pin6; break;
            }
        }
        else if (mainLia != LiaId.Lia213 && remoteLia == LiaId.Lia213)
        {
            switch (pin)
            {
                case Pin.Pin6: mapped = Pin.Pin4; break;
                case Pin.Pin4: mapped = Pin.Pin7; break;
                case Pin.Pin5: mapped = Pin.Pin8; break;
                case Pin.Pin7: mapped = Pin.Pin5; break;
                case Pin.Pin8: mapped = Pin.Pin6; break;
            }
        }
        else if ((mainLia == LiaId.Lia212 || remoteLia == LiaId.Lia212) && pin == Pin.Pin6)
        {
            mapped = Pin.Pin4;
        }

        if (mainLia == LiaId.Lia213)
        {
            if (remoteLia == LiaId.Lia213)
            {
                switch (pin)
                {
                    case Pin.Pin5: return Pin.Pin7;
                    case Pin.Pin6: return Pin.Pin8;
                    case Pin.Pin7: return Pin.Pin5;
                    case Pin.Pin8: return Pin.Pin6;
                }
                return mapped;
            }
            if (remoteLia == LiaId.Lia212)
            {
                // With main Lia213 and remote Lia212, Pin4 stays Pin4, and Pin6 keeps the Pin4
                // chosen by the first stage.
                return pin == Pin.Pin4 ? Pin.Pin4 : mapped;
            }
            switch (pin)
            {
                case Pin.Pin7: return Pin.Pin5;
                case Pin.Pin8: return Pin.Pin4;
                case Pin.Pin5: return Pin.Pin7;
                case Pin.Pin4: return Pin.Pin8;
            }
            return mapped;
        }
        if (remoteLia == LiaId.Lia213)
        {
            switch (pin)
            {
                case Pin.Pin4: return Pin.Pin7;
                case Pin.Pin5:
                case Pin.Pin6: return pin;
                case Pin.Pin7: return Pin.Pin8;
                case Pin.Pin8: return Pin.Pin4;
            }
            return mapped;
        }
        // Undoes the first stage's Pin6 to Pin4 mapping when only the main side is Lia212.
        if (mainLia == LiaId.Lia212 && remoteLia != LiaId.Lia212 && pin == Pin.Pin6)
        {
            return Pin.Pin6;
        }
        return mapped;
    }

    /// <summary>
    /// Pair numbers are read from offsets 8 and 12, and a value of zero or less means no split to
    /// draw. The lower-numbered pair's ring pin links to the higher pair's tip pin; otherwise tip
    /// links to ring.
    /// </summary>
    internal static unsafe void DrawSplitPair(MantisWiremap* wiremap, Cicada.WiremapArtifactSplitPair* splitPair, Graphics graphics)
    {
        if (graphics == null || ReadPointer(wiremap, 0) == null)
        {
            return;
        }
        int firstPair = ReadInt(splitPair, 8);
        if (firstPair <= 0)
        {
            return;
        }
        int secondPair = ReadInt(splitPair, 12);
        if (secondPair <= 0)
        {
            return;
        }

        Pin fromPin;
        Pin toPin;
        if (firstPair < secondPair)
        {
            fromPin = GetPairRingPin(wiremap, (Cicada.WirePair)firstPair);
            toPin = GetPairTipPin(wiremap, (Cicada.WirePair)secondPair);
        }
        else
        {
            fromPin = GetPairTipPin(wiremap, (Cicada.WirePair)firstPair);
            toPin = GetPairRingPin(wiremap, (Cicada.WirePair)secondPair);
        }

        float stub = *FloatField(wiremap, 104);
        // The crossing spans the gap between the main stub end and the right edge less a stub.
        // That gap is split into thirds.
        float start = stub + *FloatField(wiremap, 96);
        float third = (*FloatField(wiremap, 100) - stub - start) / 3f;
        DrawSplitWire(wiremap, fromPin, toPin, 2f, start, third, graphics);
        // The second wire is drawn with a shift of -2 so the two crossing lines sit 4 pixels apart
        // instead of overlapping.
        DrawSplitWire(wiremap, toPin, fromPin, -2f, start, third, graphics);
    }

    /// <summary>
    /// Draws one wire in three segments: a slope from its own row to the other pin's row, a level
    /// run across the middle third, and a slope back. Colour and dash come from the main end of
    /// wirePin.
    /// </summary>
    private static unsafe void DrawSplitWire(MantisWiremap* wiremap, Pin wirePin, Pin crossPin, float shift, float start, float third, Graphics graphics)
    {
        Cicada.WireMapData* data = (Cicada.WireMapData*)ReadPointer(wiremap, 0);
        float fromY = GetPinY(wiremap, wirePin);
        float crossY = GetPinY(wiremap, crossPin) + shift;
        bool dashed = IsWireDashed(data, wirePin, CableEnd.Main);
        int color = (int)GetWireColor(data, wirePin, CableEnd.Main);
        float firstX = start + third;
        float secondX = firstX + third;
        DrawSegment(wiremap, start, fromY, firstX, crossY, dashed, color, graphics);
        DrawSegment(wiremap, firstX, crossY, secondX, crossY, dashed, color, graphics);
        DrawSegment(wiremap, secondX, crossY, secondX + third, fromY, dashed, color, graphics);
    }

    internal static unsafe void DrawSegment(MantisWiremap* wiremap, float xOne, float yOne, float xTwo, float yTwo, bool dashed, int argbColor, Graphics graphics)
    {
        if (graphics == null)
        {
            return;
        }
        // ORing in 0xFF000000 makes the colour fully opaque whatever the top byte of the native
        // value. For example, 0x00FF0000 becomes opaque red.
        Pen pen = new Pen(Color.FromArgb(argbColor | unchecked((int)0xFF000000)));
        pen.Alignment = PenAlignment.Center;
        pen.Width = 4f;
        pen.DashStyle = DashStyle.Solid;
        graphics.DrawLine(pen, xOne, yOne, xTwo, yTwo);
        if (dashed)
        {
            pen.Color = Color.White;
            pen.Width = 2f;
            // GDI+ scales dash lengths by pen width, so at width 2 this gives 4-pixel white dashes
            // and 8-pixel gaps over the 4-pixel coloured line.
            pen.DashPattern = new float[] { 2f, 4f };
            pen.DashStyle = DashStyle.Custom;
            graphics.DrawLine(pen, xOne, yOne, xTwo, yTwo);
        }
        pen.Dispose();
    }

    /// <summary>
    /// Draws only the two end stubs of a pin's wire. The main stub has length 104 from the left
    /// edge. The remote stub is drawn only when flag 21 from UpdateLayout says the remote is
    /// present. Pins outside 1 to 9 are skipped.
    /// </summary>
    internal static unsafe void DrawPinWire(MantisWiremap* wiremap, Pin pinNumber, Graphics graphics)
    {
        int pinIndex = (int)pinNumber;
        if (!IsPinVisible(wiremap, pinNumber) || graphics == null || ReadPointer(wiremap, 0) == null || pinIndex < 1 || pinIndex > 9)
        {
            return;
        }
        Cicada.WireMapData* data = (Cicada.WireMapData*)ReadPointer(wiremap, 0);
        float y = GetPinY(wiremap, pinNumber);
        int mainColor = (int)GetWireColor(data, pinNumber, CableEnd.Main);
        bool mainDashed = IsWireDashed(data, pinNumber, CableEnd.Main);
        float left = *FloatField(wiremap, 96);
        DrawSegment(wiremap, left, y, *FloatField(wiremap, 104) + left, y, mainDashed, mainColor, graphics);
        if (!*BoolField(wiremap, 21))
        {
            int remoteColor = (int)GetWireColor(data, pinNumber, CableEnd.Remote);
            bool remoteDashed = IsWireDashed(data, pinNumber, CableEnd.Remote);
            float right = *FloatField(wiremap, 100);
            DrawSegment(wiremap, right - *FloatField(wiremap, 104), y, right, y, remoteDashed, remoteColor, graphics);
        }
    }

    /// <summary>
    /// The unit is read as NUL-terminated ANSI bytes from offset 116. Metric values keep one
    /// decimal. Otherwise metres are converted to feet and rounded half up, so 10 m gives 33.
    /// ToString uses the current culture, so the decimal mark can vary.
    /// </summary>
    private static unsafe string FormatLength(MantisWiremap* wiremap, float lengthM)
    {
        string unit = new string((sbyte*)wiremap + 116);
        string value;
        if (*BoolField(wiremap, 121))
        {
            value = lengthM.ToString("0.0");
        }
        else
        {
            value = ((int)(lengthM * (double)3.28084f + 0.5)).ToString("0");
        }
        return value + " " + unit;
    }

    /// <summary>
    /// Reads the cable end at offset 0, the pin at 4 and a ScaledInt length at 8. It skips the
    /// default cable end, pins outside 1 to 9, and negative lengths.
    /// </summary>
    internal static unsafe void DrawOpenLength(MantisWiremap* wiremap, Cicada.WiremapArtifactOpen* open, Graphics graphics)
    {
        int pinIndex = ReadInt(open, 4);
        if (!IsPinVisible(wiremap, (Pin)pinIndex) || graphics == null)
        {
            return;
        }
        CableEnd cableEnd = (CableEnd)ReadInt(open, 0);
        if (pinIndex <= 0 || pinIndex > 9 || cableEnd == default(CableEnd))
        {
            return;
        }
        float length = ScaledIntToFloat((Cicada.ScaledInt*)((byte*)open + 8));
        if (length < 0f)
        {
            return;
        }
        string label = FormatLength(wiremap, length);
        Font font = new Font("Arial", 8f);
        SizeF labelSize = graphics.MeasureString(label, font);
        float x = 0f;
        float y = GetPinY(wiremap, (Pin)pinIndex) - 10f;
        // On the main side the label starts 5 pixels right of the main stub. On the remote side
        // its measured width places its right edge 5 pixels left of the remote stub. Any other end
        // leaves x at 0.
        if (cableEnd == CableEnd.Main)
        {
            x = (float)(*FloatField(wiremap, 104) + (double)*FloatField(wiremap, 96) + 5d);
        }
        if (cableEnd == CableEnd.Remote)
        {
            x = (float)(*FloatField(wiremap, 100) - (double)*FloatField(wiremap, 104) - 5d - labelSize.Width);
        }
        graphics.DrawString(label, font, Brushes.Black, x, y);
        font.Dispose();
    }

    internal static unsafe void DrawLengthText(MantisWiremap* wiremap, float lenM, float x, float y, Graphics graphics)
    {
        // The negated comparison also rejects NaN, which would pass a plain lenM < 0 test.
        if (graphics == null || !(lenM >= 0f))
        {
            return;
        }
        string label = FormatLength(wiremap, lenM);
        Font font = new Font("Arial", 8f);
        StringFormat format = new StringFormat();
        // Far line alignment with centre alignment places the text centred on x with its bottom at
        // y, so it sits above the point.
        format.LineAlignment = StringAlignment.Far;
        format.Alignment = StringAlignment.Center;
        graphics.DrawString(label, font, Brushes.Black, x, y, format);
        font.Dispose();
        format.Dispose();
    }

    /// <summary>
    /// Accepts 4 to 6 characters, all digits. char.IsDigit also accepts Unicode decimal digits from
    /// other scripts.
    /// </summary>
    internal static bool IsValidPin(string pin)
    {
        if (string.IsNullOrEmpty(pin))
        {
            return false;
        }
        if (pin.Length < 4 || pin.Length > 6)
        {
            return false;
        }
        foreach (char digit in pin)
        {
            if (!char.IsDigit(digit))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// After 60 seconds from _unlockedAtTicks the unlock is cleared, the access level drops to 1,
    /// and the request flag resets. Each call after that returns false.
    /// </summary>
    internal static bool IsUnlockStillValid()
    {
        if (!_unlocked)
        {
            return false;
        }
        TimeSpan elapsed = new TimeSpan(DateTime.Now.Ticks - _unlockedAtTicks);
        if (elapsed.TotalSeconds >= 60d)
        {
            _unlocked = false;
            _accessLevel = 1;
            _unlockRequested = false;
            return false;
        }
        return true;
    }

    internal static void PinTextBox_TextChanged(object sender, EventArgs e)
    {
        TextBox pinBox = (TextBox)sender;
        ((Button)pinBox.Parent.Controls["okButton"]).Enabled = IsValidPin(pinBox.Text);
    }

    internal static void PinTextBox_KeyPress(object sender, KeyPressEventArgs e)
    {
        // Blocks typed non-digits but lets backspace through. Pasted text does not raise KeyPress,
        // so TextChanged's check still gates OK.
        if (!char.IsDigit(e.KeyChar) && e.KeyChar != '\b')
        {
            e.Handled = true;
        }
    }

    internal static void PinForm_FormClosing(object sender, FormClosingEventArgs e)
    {
        // Only a close started by the user changes _pinAccepted. Other close reasons leave it as
        // it was.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            _pinAccepted = ((Form)sender).DialogResult == DialogResult.OK && _pinAccepted;
        }
    }

    internal static void ShowPinCheckBox_CheckedChanged(object sender, EventArgs e)
    {
        CheckBox showPin = (CheckBox)sender;
        TextBox pinBox = (TextBox)showPin.Tag;
        // The Tag carries the PIN box. A NUL password char shows the text, while '*' masks it.
        pinBox.PasswordChar = showPin.Checked ? '\0' : '*';
    }

    /// <summary>
    /// The endface holds one byte per cell between the pointers at 12 and 16, with the column count
    /// at 24. Rows round up, so 13 cells in 12 columns gives 2 rows. A column count of zero or less
    /// gives 0.
    /// </summary>
    internal static unsafe int GetEndfaceRowCount(Cicada.MPOFiberEndface* endface)
    {
        int columns = ReadInt(endface, 24);
        if (columns <= 0)
        {
            return 0;
        }
        int cells = (int)((byte*)ReadPointer(endface, 16) - (byte*)ReadPointer(endface, 12));
        int rows = cells / columns;
        if (cells % columns != 0)
        {
            rows++;
        }
        return rows;
    }

    internal static unsafe int GetActiveFiberCount(Cicada.MPOFiberEndface* endface)
    {
        sbyte* cell = (sbyte*)ReadPointer(endface, 12);
        sbyte* end = (sbyte*)ReadPointer(endface, 16);
        int count = 0;
        for (; cell != end; cell++)
        {
            // Only cells holding exactly 1 are counted; any other value is skipped.
            if (*cell == 1)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Takes a 1-based index into 60-byte records between the pointers at 76 and 80. With 720 bytes
    /// there are 12 records, and index 12 starts at byte 660. Index 0 or past the end returns the
    /// native empty record.
    /// </summary>
    internal static unsafe Cicada.TrunkResultsPerFiber* GetTrunkResultsForFiber(Cicada.FiberLossLengthTestMPOTrunk* trunk, int index)
    {
        if (index >= 1)
        {
            byte* first = (byte*)ReadPointer(trunk, 76);
            byte* last = (byte*)ReadPointer(trunk, 80);
            if (index - 1 < (int)(last - first) / 60)
            {
                return (Cicada.TrunkResultsPerFiber*)(first + index * 60 - 60);
            }
        }
        return GetEmptyTrunkResults();
    }

    internal static unsafe bool IsSpanValid(FibDbus.OtdrSpan* span)
    {
        // Both ScaledInts, at offsets 8 and 24, must be valid.
        return IsScaledIntValid((Cicada.ScaledInt*)((byte*)span + 8)) && IsScaledIntValid((Cicada.ScaledInt*)((byte*)span + 24));
    }

    /// <summary>
    /// Uses bands with steps of 125, 250, 500, 1000 and 2000 kHz, which start at indices 0, 242,
    /// 517, 817 and 1767. Integer division snaps down, so 31249 gives 241 and 31250 gives 242.
    /// Anything below 1000 gives 0.
    /// </summary>
    internal static int FrequencyToIndex(int kHz)
    {
        if (kHz < 1000)
        {
            return 0;
        }
        if (kHz < 31250)
        {
            return (kHz - 1000) / 125;
        }
        if (kHz < 100000)
        {
            return (kHz - 31250) / 250 + 242;
        }
        if (kHz < 250000)
        {
            return (kHz - 100000) / 500 + 517;
        }
        if (kHz < 1200000)
        {
            return (kHz - 250000) / 1000 + 817;
        }
        return (kHz - 1200000) / 2000 + 1767;
    }

    /// <summary>
    /// Inverse of FrequencyToIndex, with the same band starts. Index 242 gives 125 × 250 = 31250,
    /// and 817 gives 500 × 500 = 250000. Negative indices give 1000, the same as index 0.
    /// </summary>
    internal static int IndexToFrequency(int index)
    {
        if (index < 0)
        {
            return 1000;
        }
        if (index < 242)
        {
            return (index + 8) * 125;
        }
        if (index < 517)
        {
            return (index - 117) * 250;
        }
        if (index < 817)
        {
            return (index - 317) * 500;
        }
        if (index < 1767)
        {
            return (index - 567) * 1000;
        }
        return (index - 1167) * 2000;
    }

    internal static unsafe string Utf8ToString(sbyte* pUtf8)
    {
        if (pUtf8 == null)
        {
            return null;
        }
        sbyte* end = pUtf8;
        while (*end != 0)
        {
            end++;
        }
        // This is the length in bytes, not characters, which is what the UTF-8 decoding
        // constructor expects.
        int length = (int)(end - pUtf8);
        return new string(pUtf8, 0, length, Encoding.UTF8);
    }

    internal static string ConnectorTypeToString(Cicada.FiberMPOMultifiberConnectorType type)
    {
        switch (type)
        {
            case Cicada.FiberMPOMultifiberConnectorType.NotSet:
                return "Not Set";
            case Cicada.FiberMPOMultifiberConnectorType.MPO:
                return "MPO";
            case Cicada.FiberMPOMultifiberConnectorType.MMC:
                return "MMC";
        }
        // Any connector type other than the three named ones returns null.
        return null;
    }
}

/*
 * Holds key event data and turns a key code into a character. KeyChar first remaps codes found in
 * KeyMapASCII, then, if the modifiers are exactly Shift, maps the result through ShiftKeyMap; a
 * code in neither table is used as it is. Setting KeyModifiers also refreshes the Alt, Control and
 * Shift flags.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;

namespace AlbeDor.Runtime;

public class KeyEventRuntime
{
    private static Dictionary<int, int> ShiftKeyMap = new Dictionary<int, int>
        {
            {49,33 },{ 50,64 },{ 51,35 },{ 52, 36 },{ 53, 37 },{ 54, 94 },{ 55, 38 },
            { 56, 42 },{ 57, 40 },{ 48, 41 },{ 59, 58 },{ 61, 43 },{ 45, 95 },{ 47, 63 },
            { 96, 126 },{ 91, 123 },{ 92, 124 },{ 93, 125 },{ 39, 34 },{ 44, 60 },{ 46, 62 }
        };

    private static Dictionary<int, int> KeyMapASCII = new Dictionary<int, int>
        {
            {186, 59},{ 187, 61 },{189, 45 },{ 191, 47 },{ 192, 96 },{ 219, 91 },{ 220, 92 },
            { 221, 93 },{ 222, 39 },{ 188, 44 },{ 190, 46 }
        };

    /// <summary>
    /// Adds letter pairs to ShiftKeyMap by an offset of 32 between the LcKey.A–Z and LcKey.a–z
    /// ranges, in both directions.
    /// </summary>
    static KeyEventRuntime()
    {
        for (int i = (int)LcKey.A; i <= (int)LcKey.Z; i++)
        {
            ShiftKeyMap.Add(i, i + 32);
        }
        for (int i = (int)LcKey.a; i <= (int)LcKey.z; i++)
        {
            ShiftKeyMap.Add(i, i - 32);
        }
    }

    private LcKeyModifiers lcKeyModifiers;
    /// <summary>
    /// 按键标识（对应ASCII码中的字符）
    /// </summary>
    public int KeyCode { get; set; }
    public LcKey Key => (LcKey)KeyCode;
    public char KeyChar
    {
        get
        {
            int keyCode = KeyMapASCII.ContainsKey(KeyCode) ? KeyMapASCII[KeyCode] : KeyCode;
            // Equality, not HasFlag: Shift held with Control or Alt gives the unshifted character.
            if (KeyModifiers == LcKeyModifiers.Shift)
            {
                // Convert.ToChar throws OverflowException for a code below 0 or above 65535.
                return Convert.ToChar(ShiftKeyMap.ContainsKey(keyCode) ? ShiftKeyMap[keyCode] : keyCode);
            }
            else
            {
                return Convert.ToChar(keyCode);
            }
        }
    }

    public bool Alt { get; private set; }
    public bool Control { get; private set; }
    public bool Shift { get; private set; }
    public bool Handled { get; set; }

    public LcKeyModifiers KeyModifiers
    {
        get
        {
            return lcKeyModifiers;
        }

        // Alt, Control and Shift have private setters, so this setter is the only place they
        // change and they always match the stored value.
        set
        {
            Alt = value.HasFlag(LcKeyModifiers.Alt);
            Control = value.HasFlag(LcKeyModifiers.Control);
            Shift = value.HasFlag(LcKeyModifiers.Shift);

            lcKeyModifiers = value;
        }
    }
}

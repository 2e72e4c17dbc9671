/*
 * Packs a bool array into an int: index i adds powBase raised to i when it is true. For example,
 * with base 2, {true, false, true} gives 1 + 4 = 5.
 */
using UnityEngine;

public class BoolToIntConverter
{
    private int _powBase;
    public BoolToIntConverter(int powBase)
    {
        _powBase = powBase;
    }

    public int ConvertBool(bool[] bools)
    {
        int value = 0;
        for (int i = 0; i < bools.Length; i++)
        {
            if (bools[i])
            {
                value += (int)CalculatePowValue(i);
            }
        }

        return value;
    }

    private float CalculatePowValue(int value)
    {
        return Mathf.Pow(_powBase,value);
    }
}

/*
 * Flag set of sides combined bitwise; for example, Left | Top = 9.
 */
using System;

[Flags]
public enum BackgroundBoundarySide
{
    None = 0,
    Left = 1,
    Right = 2,
    Bottom = 4,
    Top = 8,
}

/*
 * Bit-flag screen orientations; System supplies the Flags attribute used below.
 */
using System;

namespace Jallenix.Models.Games;

[Flags]
public enum GameOrientationMode
{
    None = 0,
    Portrait = 1 << 0,
    Landscape = 1 << 1,
    /// <summary>
    /// Both equals 3, so it includes Portrait and Landscape bit checks.
    /// </summary>
    Both = Portrait | Landscape
}

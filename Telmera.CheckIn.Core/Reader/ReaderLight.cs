namespace Telmera.CheckIn.Core.Reader;

/// <summary>
/// The uFR's light / indicator.
/// </summary>
public enum ReaderLight : byte
{
    /// <summary>Leave the light as it is.</summary>
    None = 0,

    /// <summary>Long green.</summary>
    LongGreen = 1,

    /// <summary>Long red.</summary>
    LongRed = 2,

    /// <summary>Alternating green/red.</summary>
    Alternation = 3,

    /// <summary>Flashing.</summary>
    Flash = 4,
}

/// <summary>
/// The uFR's buzzer.
/// </summary>
public enum ReaderBeep : byte
{
    /// <summary>
    /// Zero leaves the buzzer unchanged, like ReaderLight.None. Both enums are byte-sized with
    /// fixed explicit values, so renumbering changes what is passed.
    /// </summary>
    None = 0,

    /// <summary>One short beep.</summary>
    Short = 1,

    /// <summary>One long beep.</summary>
    Long = 2,

    /// <summary>Two short beeps.</summary>
    DoubleShort = 3,

    /// <summary>Three short beeps.</summary>
    TripleShort = 4,

    /// <summary>A three-note melody.</summary>
    TripletMelody = 5,
}

/*
 * Gives names to the uFR C API's numeric return codes in a uint-backed enum, so a raw status can
 * be cast to UfrStatus and then compared or printed by name; a value with no member here still
 * casts, but it prints as a bare number.
 */
namespace Telmera.CheckIn.Core.Reader;

/// <summary>
/// Return codes of the uFR C API (the <c>DL_STATUS</c> family).
/// Kept by hex value so a value can be matched against the header.
/// </summary>
public enum UfrStatus : uint
{
    /// <summary>
    /// Ok is zero, so default(UfrStatus) and any zero-initialised status read as success.
    /// </summary>
    Ok = 0x00,
    CommunicationError = 0x01,
    ChecksumError = 0x02,
    ReadingError = 0x03,
    WritingError = 0x04,
    BufferOverflow = 0x05,
    MaxAddressExceeded = 0x06,
    MaxKeyIndexExceeded = 0x07,
    NoCard = 0x08,
    CommandNotSupported = 0x09,
    ForbiddenDirectWriteInSectorTrailer = 0x0A,
    AddressedBlockIsNotSectorTrailer = 0x0B,
    WrongAddressMode = 0x0C,
    WrongAccessBitsValues = 0x0D,
    AuthError = 0x0E,
    ParametersError = 0x0F,
    MaxSizeExceeded = 0x10,
    UnsupportedCardType = 0x11,
    /// <summary>
    /// Numbering jumps from 0x11 to 0x50, and 0x70 to 0x7F and 0xA0 to 0xA8 are further separate
    /// runs, so a value from a gap has no name and Enum.IsDefined returns false for it.
    /// </summary>
    CommunicationBreak = 0x50,
    NoMemoryError = 0x51,
    CanNotOpenReader = 0x52,
    ReaderNotSupported = 0x53,
    ReaderOpeningError = 0x54,
    ReaderPortNotOpened = 0x55,
    CantCloseReaderPort = 0x56,
    WriteVerificationError = 0x70,
    BufferSizeExceeded = 0x71,
    ValueBlockInvalid = 0x72,
    ValueBlockAddrInvalid = 0x73,
    ValueBlockManipulationError = 0x74,
    WrongUiMode = 0x75,
    KeysLocked = 0x76,
    KeysUnlocked = 0x77,
    WrongPassword = 0x78,
    CanNotLockDevice = 0x79,
    CanNotUnlockDevice = 0x7A,
    DeviceEepromBusy = 0x7B,
    RtcSetError = 0x7C,
    AnticollisionDisabled = 0x7D,
    NoCardsEnumerated = 0x7E,
    CardAlreadySelected = 0x7F,
    FtStatusError1 = 0xA0,
    FtStatusError2 = 0xA1,
    FtStatusError3 = 0xA2,
    FtStatusError4 = 0xA3,
    FtStatusError5 = 0xA4,
    FtStatusError6 = 0xA5,
    FtStatusError7 = 0xA6,
    FtStatusError8 = 0xA7,
    FtStatusError9 = 0xA8,
}

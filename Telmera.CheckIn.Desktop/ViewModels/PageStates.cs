/*
 * Declares the desk's states and its setup steps as enums.
 */
namespace Telmera.CheckIn.Desktop.ViewModels;

public enum DeskState { Idle, Scanning, Result }

public enum SetupStep { Configure, Associate, ChooseLocation }

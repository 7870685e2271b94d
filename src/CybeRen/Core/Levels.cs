/*
 * Declares two enums with explicit integer values starting at zero.
 */
namespace CybeRen.Core;

public enum Level { Ok=0, Note=1, Warn=2, Bad=3 }
/// <summary>
/// Ok is 1 here but 0 in Level.
/// </summary>
public enum LogLevel { Info=0, Ok=1, Warn=2, Error=3, Raw=4 }

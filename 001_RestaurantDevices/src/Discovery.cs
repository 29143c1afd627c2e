namespace Restaurant.Devices;

/// <summary>
/// One bank-software installation found on the machine: the folder, the
/// version, the architecture, the .ini file with its settings, the port
/// the software is configured for and its network address.
/// </summary>
public sealed record BankSoftware(string Kind,           // "double" | "gazelle"
                                  string Label,          // "Bank.double 15.07.2021"
                                  string Folder,
                                  string? Version,       // "15.07.2021"
                                  string? Architecture,  // "nt32" | "nt64"
                                  string? IniFile,
                                  IReadOnlyDictionary<string, string> Settings,
                                  string? ConfiguredPort,// the port IT runs on, straight from the ini
                                  string? NetworkAddress);// host:port, for tcp:gazelle:<port>@<host>

/// <summary>A COM port of the till; Family and FamilyLabel come from TerminalDiscoveryRules.Recognize, null when not recognised.</summary>
public sealed record SerialPortInfo(string Port, string Name, string? Vid, string? Family, string? FamilyLabel);

/// <summary>
/// One finding of the check. Level is a plain string, so nothing limits it to the four listed
/// values. FixFolder and FixPort stay null when the finding suggests no folder or port.
/// </summary>
public sealed record DiscoveryFinding(string Level, // "ok" | "error" | "warning" | "info"
                                      string Text,
                                      string? FixFolder = null,
                                      string? FixPort = null);

/// <summary>
/// Record equality compares the three arrays by reference, so two results with equal contents still
/// compare unequal.
/// </summary>
public sealed record TerminalDiscoveryResult(bool Windows,
                                             SerialPortInfo[] Ports,
                                             BankSoftware[] Software,
                                             DiscoveryFinding[] Findings,
                                             long CheckedUnix);

namespace BravoTra.Diagnostics;

/// <summary>Which message the crash prompt shows.</summary>
public enum CrashPromptMode { Crash, Pending, SendLogs, CrashAlreadySent }

/// <summary>How a send of logs out of settings ended.</summary>
public enum SendLogsOutcome { Canceled, Sent, Failed }

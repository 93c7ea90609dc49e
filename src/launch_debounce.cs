/*
 * Turns the game install location into a start command and guards against launches fired too close
 * together. ResolveStartSpec picks the executable, and BuildStartInfo turns that spec into a
 * ProcessStartInfo carrying environment values and a ticket. LaunchDebouncer is a separate
 * lock-protected time gate the caller can check before starting.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace IxdeVio {

public sealed class LaunchSpec {
    public string FileName = "";
    public string Arguments = "";
    public string WorkingDirectory = "";
}

// Launch debounce: rejects a launch that comes within MinIntervalMs of the
// previous accepted one.
public sealed class LaunchDebouncer {
    /// <summary>
    /// Negative values become 0, which accepts every call.
    /// </summary>
    public readonly int MinIntervalMs;
    private DateTime lastUtc = DateTime.MinValue;
    private readonly object gate = new object();

    public LaunchDebouncer(int minIntervalMs) {
        MinIntervalMs = minIntervalMs < 0 ? 0 : minIntervalMs;
    }

    /// <summary>
    /// The first call always succeeds. Rejected calls do not move lastUtc, so spacing is measured
    /// from the last accepted launch. Example: with 1000 ms, calls at 0, 600 and 1000 are accepted,
    /// rejected and accepted.
    /// </summary>
    public bool TryAcquire(DateTime nowUtc) {
        lock (gate) {
            if (lastUtc != DateTime.MinValue && (nowUtc - lastUtc).TotalMilliseconds < MinIntervalMs) {
                return false;
            }
            lastUtc = nowUtc;
            return true;
        }
    }
}

public static class GameLaunchHelper {
    // gamedir/system/Game.exe first, then gameExeDir/Game.exe as fallback.
    public static LaunchSpec ResolveStartSpec(string installDir, string gameExeDir) {
        // Either path runs with "startgame" and the install directory as working directory, even
        // for the fallback. Null means installDir is empty or neither file exists.
        if (string.IsNullOrEmpty(installDir)) {
            return null;
        }
        string sys = Path.Combine(installDir, Path.Combine("system", "Game.exe"));
        if (File.Exists(sys)) {
            return new LaunchSpec {
                FileName = sys,
                Arguments = "startgame",
                WorkingDirectory = installDir,
            };
        }
        if (!string.IsNullOrEmpty(gameExeDir)) {
            string fb = Path.Combine(gameExeDir, "Game.exe");
            if (File.Exists(fb)) {
                return new LaunchSpec {
                    FileName = fb,
                    Arguments = "startgame",
                    WorkingDirectory = installDir,
                };
            }
        }
        return null;
    }

    public static ProcessStartInfo BuildStartInfo(LaunchSpec spec) {
        ProcessStartInfo psi = new ProcessStartInfo(spec.FileName, spec.Arguments);
        psi.WorkingDirectory = spec.WorkingDirectory;
        // Process.Start only applies EnvironmentVariables when UseShellExecute is false.
        psi.UseShellExecute = false;
        // The value depends on L10n.IsEn.
        psi.EnvironmentVariables["MIDEVAN_GATE_PORT"] = L10n.IsEn ? "1976" : "1978";
        // Hand Game.exe the launcher's own ticket via its start info.
        LaunchTicket.ApplyToStartInfo(psi, DateTime.UtcNow);
        return psi;
    }
}
}

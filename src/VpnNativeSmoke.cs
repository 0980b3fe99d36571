/*
 * Runs an end-to-end check of the built-in VPN and records the outcome as JSON in the evidence
 * folder. It turns the VPN setting on, connects with a four-minute timeout and confirms that all
 * three tunnel services are set to manual start. It always disconnects and restores the previous
 * setting before writing the report.
 */
using System.Linq;

namespace LordeLio;

public static class VpnNativeSmoke
{
    public static async System.Threading.Tasks.Task<int> RunAsync(string evidence)
    {
        System.IO.Directory.CreateDirectory(evidence);
        // Exit code 2 means a process named AMo is running and nothing was attempted; 1 means the
        // check ran but failed, 0 that it passed.
        if (System.Diagnostics.Process.GetProcessesByName("AMo").Length > 0) return 2;
        using var vpn = new TorvaroVpn(null);
        string? failure = null;
        string? failureMessage = null;
        string? stage = null;
        var original = vpn.Enabled;
        bool success = false;
        bool manual = false;
        try
        {
            vpn.SetEnabled(true);
            using var timeout = new System.Threading.CancellationTokenSource(System.TimeSpan.FromMinutes(4));
            await vpn.ConnectAsync(LauncherSettings.Load(System.AppContext.BaseDirectory), null, timeout.Token);
            success = vpn.Connected;
            // Variants 0, 1 and 2 are the only ones VpnPlatform.Service accepts.
            manual = System.Linq.Enumerable.Range(0, 3)
                .All(i => VpnPlatform.IsManual(VpnPlatform.Name(VpnPlatform.OwnerSid, i)));
        }
        catch (System.Exception error)
        {
            // Failures are captured rather than rethrown so the report is still written; the stage
            // comes from the exception's Data entry VpnStage when present.
            failure = error.GetType().Name;
            failureMessage = LauncherDisplayText.HideServerIp(error.Message, null);
            stage = error.Data["VpnStage"]?.ToString();
        }
        finally
        {
            vpn.Disconnect();
            vpn.SetEnabled(original);
        }
        // Gives the tunnel time to go down before Connected is read again for the disconnected
        // flag.
        await System.Threading.Tasks.Task.Delay(1500);
        bool disconnected = !vpn.Connected;
        var verified = success && manual && disconnected;
        var proof = new {
            verified,
            requiresElevation = true,
            connected = success,
            manual,
            disconnected,
            settingRestored = vpn.Enabled == original,
            failure,
            failureMessage,
            stage,
            applicationExited = false,
            userExecutableSha256 = HashExecutable()
        };
        var file = System.IO.Path.Combine(evidence, "native-windows-verification.json");
        var json = System.Text.Json.JsonSerializer.Serialize(proof, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        await System.IO.File.WriteAllTextAsync(file, json);
        return verified ? 0 : 1;
    }

    private static string HashExecutable()
    {
        using var stream = System.IO.File.OpenRead(System.Windows.Forms.Application.ExecutablePath);
        return System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }
}

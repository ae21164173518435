/*
 * Builds a rescue folder under a chosen root. Passport.Create first writes the passport and saved
 * drivers, and only on success are the running executable, a PowerShell check script, a batch
 * restore script and a README added. Progress goes to the status callback. Every outcome returns
 * the folder path so the caller can find partial output.
 */
using BridaZo.App.Tools;

namespace BridaZo.App.Tools;

/// <summary>Builds a self-restoring USB/backup bundle: the program, the saved drivers, the Passport and a restore script that works without internet.</summary>
public static class RescueBundle
{
    /// <param name="root">Parent folder (a memory stick or a backup drive). The bundle is created inside it.</param>
    public static (bool ok, string message, string path) Create(string root, Action<string> status)
    {
        // The name has minute resolution, so two runs in the same minute target one folder and the
        // files written below overwrite the earlier ones.
        var folder = System.IO.Path.Combine(root, "BridaZo-Rescue-" + DateTime.Now.ToString("yyyyMMdd-HHmm"));
        var (ok, msg, _) = Passport.Create(folder, status);
        // On passport failure its message is returned and nothing else is written.
        if (!ok) return (false, msg, folder);
        try
        {
            status("Adding the portable program and the restore script…");
            var self = Environment.ProcessPath;
            // The copy is skipped when the process file is not named BridaZo*, for example a
            // dotnet.exe host. It is always saved as BridaZo.exe, the name the README uses.
            if (self != null && System.IO.File.Exists(self) &&
                System.IO.Path.GetFileName(self).StartsWith("BridaZo", StringComparison.OrdinalIgnoreCase))
                System.IO.File.Copy(self, System.IO.Path.Combine(folder, "BridaZo.exe"), overwrite: true);

            // The script hashes each file listed in passport.json with SHA-256 and compares the
            // hex digest, dashes removed, to its Sha256 entry, printing MISSING or CHANGED. It
            // prints EXTRA for any file under drivers that is not listed, and it exits 1 on any
            // finding, which the restore script relies on.
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "Verify-Passport.ps1"),
                "$ErrorActionPreference='Stop'\r\n$root=Split-Path -Parent $MyInvocation.MyCommand.Path\r\n" +
                "Add-Type -AssemblyName System.Web.Extensions\r\n" +
                "$m=(New-Object System.Web.Script.Serialization.JavaScriptSerializer).DeserializeObject([IO.File]::ReadAllText((Join-Path $root 'passport.json')))\r\n" +
                "$sha=[Security.Cryptography.SHA256]::Create(); $listed=@{}; $bad=0\r\n" +
                "foreach($f in $m['Files']){ $p=Join-Path $root $f['Path']; $listed[(Get-Item -LiteralPath $p -ErrorAction SilentlyContinue).FullName]=1; if(-not (Test-Path -LiteralPath $p)){ Write-Host ('MISSING ' + $f['Path']); $bad++; continue }; $h=([BitConverter]::ToString($sha.ComputeHash([IO.File]::ReadAllBytes($p)))).Replace('-',''); if($h -ne $f['Sha256']){ Write-Host ('CHANGED ' + $f['Path']); $bad++ } }\r\n" +
                "Get-ChildItem -LiteralPath (Join-Path $root 'drivers') -Recurse | Where-Object { -not $_.PSIsContainer } | ForEach-Object { if(-not $listed.ContainsKey($_.FullName)){ Write-Host ('EXTRA ' + $_.FullName); $bad++ } }\r\n" +
                "if($bad -gt 0){ exit 1 } else { Write-Host 'All files match the passport.'; exit 0 }\r\n");

            // Verification must succeed before the administrator check and installs run. INFs
            // whose names look like network drivers are installed first from each subfolder, then
            // every INF under drivers. Each pnputil call has a fallback to the other command
            // syntax.
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "Restore-Drivers.cmd"),
                "@echo off\r\n" +
                "rem BridaZo rescue: checks every file against passport.json, then installs the saved drivers with Windows' own tool. Run as administrator.\r\n" +
                "powershell -NoProfile -ExecutionPolicy Bypass -File \"%~dp0Verify-Passport.ps1\" || (echo The drivers do not match the passport - nothing was installed. & pause & exit /b 1)\r\n" +
                "net session >nul 2>&1 || (echo Please right-click this file and choose Run as administrator. & pause & exit /b 1)\r\n" +
                "echo Installing saved drivers (network and storage first)...\r\n" +
                "for /d %%d in (\"%~dp0drivers\\*\") do for %%f in (\"%%d\\net*.inf\" \"%%d\\*lan*.inf\" \"%%d\\*wifi*.inf\" \"%%d\\*wlan*.inf\" \"%%d\\*wireless*.inf\" \"%%d\\*ethernet*.inf\") do if exist \"%%~f\" pnputil -i -a \"%%~f\" >nul 2>&1 || pnputil /add-driver \"%%~f\" /install >nul 2>&1\r\n" +
                "pnputil /add-driver \"%~dp0drivers\\*.inf\" /subdirs /install || for /r \"%~dp0drivers\" %%f in (*.inf) do pnputil -i -a \"%%f\"\r\n" +
                "echo Done. Windows keeps the best matching driver for every device. Restart the PC.\r\n" +
                "pause\r\n");

            // Describes both restore routes, with and without the program.
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "README.txt"),
                "BridaZo rescue bundle\r\n\r\n1. After reinstalling Windows, copy this folder to the PC (or plug in the USB stick).\r\n" +
                "2. Easiest: run BridaZo.exe, open Passport and choose Restore (Pro).\r\n" +
                "3. Without BridaZo: right-click Restore-Drivers.cmd and choose Run as administrator. It installs network drivers first.\r\n" +
                "Restore-Drivers.cmd first runs Verify-Passport.ps1, which compares every file with the SHA-256 checksums in passport.json and refuses to install if anything was changed, removed or added. Windows still decides which matching driver is best. Vendor applications and control panels are not included.\r\n");
            // The passport's own message is kept and extended.
            return (true, msg + " Rescue bundle ready.", folder);
        }
        catch (Exception ex) { return (false, "The bundle was created but could not be completed: " + ex.Message, folder); }
    }
}
